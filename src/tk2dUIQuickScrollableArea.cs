using UnityEngine;

/// <summary>
/// Recycling list over a tk2dUIScrollableArea: ScrollListDisplayCount copies of the template show
/// any number of rows. Row r always sits in instance r % ScrollListDisplayCount, placed r spacings
/// along the scroll axis; as the scroll value moves, freed instances take the new rows and
/// OnUpdateScrollItem is raised for them. The handler fills the row and hides it when the row lies
/// beyond its data.
/// </summary>
public class tk2dUIQuickScrollableArea : MonoBehaviour
{
	public delegate void OnUpdateScrollItemHandler(int rowIdx, SolvaraMonoBehaviour item);

	public event OnUpdateScrollItemHandler OnUpdateScrollItem;

	public tk2dUIScrollableArea ScrollableArea;
	public SolvaraMonoBehaviour ScrollItemTemplate;
	public int ScrollListDisplayCount = 8;
	public float SpacingBetwElements = 100f;

	[SerializeField]
	private bool _isHorizontal = false;
	[SerializeField]
	private int _contentLength = 0;

	private SolvaraMonoBehaviour[] _instances = new SolvaraMonoBehaviour[0];
	private int[] _instanceRows;
	private Vector3 _templatePos;
	private string _itemName;

	public SolvaraMonoBehaviour[] ScrollListItemInstances { get { return _instances; } }
	public int CurDisplayedFirstElemIndex { get; private set; }
	public bool IsInitialised { get; private set; }

	/// <summary>
	/// The template becomes instance 0 and the copies are made beside it.
	/// </summary>
	public void Initialise()
	{
		if (IsInitialised)
		{
			return;
		}
		IsInitialised = true;

		_templatePos = ScrollItemTemplate.transform.localPosition;
		_itemName = ScrollItemTemplate.name;
		_instances = new SolvaraMonoBehaviour[ScrollListDisplayCount];
		_instanceRows = new int[ScrollListDisplayCount];
		for (int i = 0; i < _instances.Length; i++)
		{
			_instances[i] = (i == 0) ? ScrollItemTemplate : Instantiate(ScrollItemTemplate) as SolvaraMonoBehaviour;
			_instances[i].transform.parent = ScrollItemTemplate.transform.parent;
			_instanceRows[i] = -1;
		}
		SetContentLength(_contentLength);
		RefreshContent(true);
	}

	public void SetContentLength(int length)
	{
		_contentLength = Mathf.Max(0, length);
		ScrollableArea.ContentLength = _contentLength * SpacingBetwElements;
	}

	/// <summary>
	/// Raises OnUpdateScrollItem in row order from the first shown row: for every instance when
	/// bruteForce, else only for instances whose row changed.
	/// </summary>
	public void RefreshContent(bool bruteForce = true)
	{
		CurDisplayedFirstElemIndex = FirstShownRow();
		for (int row = CurDisplayedFirstElemIndex; row < CurDisplayedFirstElemIndex + _instances.Length; row++)
		{
			int idx = row % _instances.Length;
			if (!bruteForce && _instanceRows[idx] == row)
			{
				continue;
			}
			_instanceRows[idx] = row;
			SolvaraMonoBehaviour item = _instances[idx];
			item.name = _itemName + "[" + row + "]";
			item.transform.localPosition = _templatePos + (_isHorizontal ? new Vector3(row * SpacingBetwElements, 0, 0) : new Vector3(0, -row * SpacingBetwElements, 0));
			if (OnUpdateScrollItem != null)
			{
				OnUpdateScrollItem(row, item);
			}
		}
	}

	private int FirstShownRow()
	{
		float scrollRange = Mathf.Max(0, _contentLength * SpacingBetwElements - ScrollableArea.VisibleAreaLength);
		int first = Mathf.FloorToInt(Mathf.Clamp01(ScrollableArea.Value) * scrollRange / SpacingBetwElements);
		return Mathf.Clamp(first, 0, Mathf.Max(0, _contentLength - _instances.Length));
	}

	private void Update()
	{
		if (IsInitialised && FirstShownRow() != CurDisplayedFirstElemIndex)
		{
			RefreshContent(false);
		}
	}
}

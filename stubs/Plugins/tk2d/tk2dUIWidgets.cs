// Stands in for 2D Toolkit's UI widgets: tk2dUIToggleButton (with the game's IsOnNoEvt), tk2dUIToggleButtonGroup,
// tk2dUITextInput, tk2dUIProgressBar and tk2dUIScrollableArea (with the game's SwipeScrollingVelocity). Written from
// the game's calls. They keep their values; a toggle flips when the tk2dUIItem on its object is clicked.
using System;
using UnityEngine;

public class tk2dUIToggleButton : MonoBehaviour
{
	public event Action<tk2dUIToggleButton> OnToggle;
	bool _isOn;

	public bool IsOn
	{
		get { return _isOn; }
		set
		{
			if (_isOn == value) return;
			_isOn = value;
			if (OnToggle != null) OnToggle(this);
		}
	}

	// Sets the state without raising OnToggle.
	public bool IsOnNoEvt { get { return _isOn; } set { _isOn = value; } }

	void Awake()
	{
		tk2dUIItem item = GetComponent<tk2dUIItem>() ?? gameObject.AddComponent<tk2dUIItem>();
		item.OnClick += () => IsOn = !IsOn;
	}
}

// Radio buttons: turning one on turns the others off, and the one that is on stays on when clicked.
public class tk2dUIToggleButtonGroup : MonoBehaviour
{
	public tk2dUIToggleButton[] toggleBtns;
	int _selected = -1;

	public int SelectedIndex { get { return _selected; } }

	void Awake()
	{
		if (toggleBtns == null) return;
		for (int i = 0; i < toggleBtns.Length; i++)
		{
			if (!toggleBtns[i]) continue;
			int idx = i;
			if (_selected < 0 && toggleBtns[i].IsOn) _selected = i;
			toggleBtns[i].OnToggle += btn => select(idx, btn.IsOn);
		}
	}

	void select(int idx, bool on)
	{
		if (!on)
		{
			if (idx == _selected) toggleBtns[idx].IsOnNoEvt = true;
			return;
		}
		_selected = idx;
		for (int i = 0; i < toggleBtns.Length; i++)
			if (i != idx && toggleBtns[i]) toggleBtns[i].IsOnNoEvt = false;
	}
}

public class tk2dUITextInput : MonoBehaviour
{
	public event Action<tk2dUITextInput> OnTextChange;
	string _text = "";

	public string Text
	{
		get { return _text; }
		set
		{
			value = value ?? "";
			if (_text == value) return;
			_text = value;
			if (OnTextChange != null) OnTextChange(this);
		}
	}
}

public class tk2dUIProgressBar : MonoBehaviour
{
	float _value;
	public float Value { get { return _value; } set { _value = Mathf.Clamp01(value); } }
}

// A scrolled list: Value is the scroll position (0 top .. 1 bottom) over ContentLength, of which VisibleAreaLength
// shows at once. The game's lists read Value each frame, so no scroll event is raised.
public class tk2dUIScrollableArea : MonoBehaviour
{
	public tk2dUIItem backgroundUIItem;
	public GameObject contentContainer;
	float _value;

	public float ContentLength { get; set; }
	public float VisibleAreaLength { get; set; }
	public float SwipeScrollingVelocity { get; set; }

	public float Value { get { return _value; } set { _value = Mathf.Clamp01(value); } }

	public void SetScrollPercentWithoutEvent(float percent) { Value = percent; }

	// The height that the sprites and text under the content container span.
	public float MeasureContentLength()
	{
		if (!contentContainer) return 0f;
		float top = float.MinValue, bottom = float.MaxValue;
		Vector3 origin = contentContainer.transform.position;
		foreach (tk2dBaseSprite s in contentContainer.GetComponentsInChildren<tk2dBaseSprite>())
			span(s.transform.position.y - origin.y, s.GetBounds(), ref top, ref bottom);
		foreach (tk2dTextMesh t in contentContainer.GetComponentsInChildren<tk2dTextMesh>())
			span(t.transform.position.y - origin.y, t.GetEstimatedMeshBoundsForString(t.text), ref top, ref bottom);
		return top < bottom ? 0f : top - bottom;
	}

	static void span(float y, Bounds b, ref float top, ref float bottom)
	{
		top = Math.Max(top, y + b.max.y);
		bottom = Math.Min(bottom, y + b.min.y);
	}
}

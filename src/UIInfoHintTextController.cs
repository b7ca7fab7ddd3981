using UnityEngine;

/// <summary>
/// The "keep holding" hint shown while a unit is pressed: it fades in with RevealPercent and hides
/// itself once the press is released.
/// </summary>
public class UIInfoHintTextController : SolvaraMonoSingleton<UIInfoHintTextController>
{
	[SerializeField]
	private tk2dTextMesh _hintTextMesh;

	private float _revealPercent;

	public float RevealPercent
	{
		get { return _revealPercent; }
		set
		{
			_revealPercent = Mathf.Clamp01(value);
			Color c = _hintTextMesh.color;
			c.a = _revealPercent;
			_hintTextMesh.color = c;
		}
	}

	public void ShowHintText()
	{
		_hintTextMesh.text = "Keep holding to see details";
		RevealPercent = 0f;
		_hintTextMesh.gameObject.SetActive(true);
	}

	public void HideHintText()
	{
		_hintTextMesh.gameObject.SetActive(false);
	}

	private void Update()
	{
		if (_hintTextMesh.gameObject.activeSelf && !Input.GetMouseButton(0))
		{
			HideHintText();
		}
	}
}

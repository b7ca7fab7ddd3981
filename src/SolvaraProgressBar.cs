using UnityEngine;

/// <summary>
/// Horizontal bar made of a sliced sprite whose width is the full width times Value (0 to 1). The
/// full width is the bar's authored width unless SetWidth or SetWidthFill gives another.
/// </summary>
public class SolvaraProgressBar : SolvaraMonoBehaviour
{
	public tk2dSlicedSprite slicedSpriteBar;

	[SerializeField]
	private tk2dSlicedSprite _frameSlicedSprite;

	private float _fullWidth = -1f;
	private float _value = 1f;

	public float Value
	{
		get { return _value; }
		set
		{
			_value = Mathf.Clamp01(value);
			if (_fullWidth < 0)
			{
				_fullWidth = slicedSpriteBar.dimensions.x;
			}
			Vector2 dim = slicedSpriteBar.dimensions;
			dim.x = _fullWidth * _value;
			slicedSpriteBar.dimensions = dim;
		}
	}

	/// <summary>
	/// Resizes the frame and the fill together.
	/// </summary>
	public void SetWidth(float width)
	{
		Vector2 dim = _frameSlicedSprite.dimensions;
		dim.x = width;
		_frameSlicedSprite.dimensions = dim;
		SetWidthFill(width);
	}

	public void SetWidthFill(float width)
	{
		_fullWidth = width;
		Value = _value;
	}
}

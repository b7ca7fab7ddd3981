using UnityEngine;

/// <summary>
/// GoKit property that tweens a tk2d text mesh's colour to the given one, and its gradient
/// colour (color2) too when a second end colour is given.
/// </summary>
public class SolvaraGoKitTk2dTextMeshColorTweenProperty : AbstractTweenProperty
{
	private readonly Color _endValue;
	private readonly Color? _endValue2;
	private Color _start, _end, _start2, _end2;

	public SolvaraGoKitTk2dTextMeshColorTweenProperty(Color endValue, Color? endValue2 = null)
	{
		_endValue = endValue;
		_endValue2 = endValue2;
	}

	public override bool validateTarget(object target)
	{
		return target is tk2dTextMesh;
	}

	public override void prepareForUse()
	{
		tk2dTextMesh textMesh = (tk2dTextMesh)_ownerTween.target;
		_start = textMesh.color;
		_end = _endValue;
		swapForFrom(ref _start, ref _end);
		_start2 = textMesh.color2;
		_end2 = _endValue2 ?? _start2;
		swapForFrom(ref _start2, ref _end2);
	}

	public override void tick(float totalElapsedTime)
	{
		tk2dTextMesh textMesh = (tk2dTextMesh)_ownerTween.target;
		float fraction = easedFraction(totalElapsedTime);
		textMesh.color = _start + (_end - _start) * fraction;
		if (_endValue2.HasValue)
			textMesh.color2 = _start2 + (_end2 - _start2) * fraction;
	}
}

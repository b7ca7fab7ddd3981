using UnityEngine;

/// <summary>
/// GoKit property that tweens a tk2d sprite's colour (alpha included) to the given colour.
/// </summary>
public class SolvaraGoKitTk2dBaseSpriteColorTweenProperty : AbstractTweenProperty
{
	private readonly Color _endValue;
	private Color _start, _end;

	public SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color endValue)
	{
		_endValue = endValue;
	}

	public override bool validateTarget(object target)
	{
		return target is tk2dBaseSprite;
	}

	public override void prepareForUse()
	{
		_start = ((tk2dBaseSprite)_ownerTween.target).color;
		_end = _endValue;
		swapForFrom(ref _start, ref _end);
	}

	public override void tick(float totalElapsedTime)
	{
		((tk2dBaseSprite)_ownerTween.target).color = _start + (_end - _start) * easedFraction(totalElapsedTime);
	}
}

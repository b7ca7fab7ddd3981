using UnityEngine;

/// <summary>
/// GoKit property that tweens a tk2d sprite's own scale (not its transform's) to the given
/// scale, or by it when relative.
/// </summary>
public class SolvaraGoKitTk2dBaseSpriteScaleTweenProperty : AbstractTweenProperty
{
	private readonly Vector3 _endValue;
	private Vector3 _start, _end;

	public SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(Vector3 endValue, bool isRelative = false) : base(isRelative)
	{
		_endValue = endValue;
	}

	public override bool validateTarget(object target)
	{
		return target is tk2dBaseSprite;
	}

	public override void prepareForUse()
	{
		_start = ((tk2dBaseSprite)_ownerTween.target).scale;
		_end = _isRelative ? _start + _endValue : _endValue;
		swapForFrom(ref _start, ref _end);
	}

	public override void tick(float totalElapsedTime)
	{
		((tk2dBaseSprite)_ownerTween.target).scale = _start + (_end - _start) * easedFraction(totalElapsedTime);
	}
}

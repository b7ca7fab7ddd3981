using UnityEngine;

/// <summary>
/// GoKit property that tweens a tk2d text mesh's own scale to the given scale, or by it when
/// relative.
/// </summary>
public class SolvaraGoKitTk2dTextMeshScaleTweenProperty : AbstractTweenProperty
{
	private readonly Vector3 _endValue;
	private Vector3 _start, _end;

	public SolvaraGoKitTk2dTextMeshScaleTweenProperty(Vector3 endValue, bool isRelative = false) : base(isRelative)
	{
		_endValue = endValue;
	}

	public override bool validateTarget(object target)
	{
		return target is tk2dTextMesh;
	}

	public override void prepareForUse()
	{
		_start = ((tk2dTextMesh)_ownerTween.target).scale;
		_end = _isRelative ? _start + _endValue : _endValue;
		swapForFrom(ref _start, ref _end);
	}

	public override void tick(float totalElapsedTime)
	{
		((tk2dTextMesh)_ownerTween.target).scale = _start + (_end - _start) * easedFraction(totalElapsedTime);
	}
}

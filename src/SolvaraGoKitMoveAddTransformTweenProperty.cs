using UnityEngine;

/// <summary>
/// GoKit property that moves a transform by an offset, adding each step's share to its local
/// position, so it adds up with other moves of the same transform at the same time.
/// </summary>
public class SolvaraGoKitMoveAddTransformTweenProperty : AbstractTweenProperty
{
	private readonly Vector3 _offset;
	private float _from, _to, _applied;

	public SolvaraGoKitMoveAddTransformTweenProperty(Vector3 offset)
	{
		_offset = offset;
	}

	public override bool validateTarget(object target)
	{
		return target is Component || target is GameObject;
	}

	public override void prepareForUse()
	{
		_from = 0f;
		_to = 1f;
		swapForFrom(ref _from, ref _to);
		_applied = 0f;
		MoveTo(_from);
	}

	public override void tick(float totalElapsedTime)
	{
		MoveTo(_from + (_to - _from) * easedFraction(totalElapsedTime));
	}

	// Moves to the given share of the offset from where the tween began.
	private void MoveTo(float share)
	{
		object target = _ownerTween.target;
		Transform transform = target is GameObject ? ((GameObject)target).transform : ((Component)target).transform;
		transform.localPosition += _offset * (share - _applied);
		_applied = share;
	}
}

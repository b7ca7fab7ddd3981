/*
 * Rewards a user unit that hits a wall before touching any enemy. It restores the unit's launch
 * velocity and grants a one-turn ATK boost, up to ReboundTimes times per turn. Three handlers
 * share state: the attack move stores the launch power, enemy contact disables further rebounds,
 * and the turn end resets both counters.
 */
using UnityEngine;

/// <summary>
/// Allow rebounding and restore of velocity.
/// </summary>
public class RenewedMomentumPS : PassiveSkillBase {
	/// <summary>
	/// Power recorded at launch and reapplied on each rebound.
	/// </summary>
	private float _initialPower;
	private int _collidedWithWall;
	private bool _collidedWithEnemyUnit;
	public float BasePercentBonus = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	public int ReboundTimes = 2;

	public override string GetDescription(int skillLvl) {
		return "If the boundary is struck before hitting an enemy, this unit's initial velocity is restored and its ATK is boosted by "+ (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for 1 turn. (Can only occur " + ReboundTimes + " times per turn.) ";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_collidedWithWall = 0;
		_collidedWithEnemyUnit = false;
		UserUnit userUnit = unitEntity as UserUnit;
		// Only user units get any of the handlers.
		if (userUnit == null) return;
		userUnit.OnUnitAttackMove += initPower => {
			_initialPower = initPower;
		};
		userUnit.CollidedWithEnemyUnit += a => {
			_collidedWithEnemyUnit = true;
		};
		userUnit.CollidedWithWall += a => {
			// Stops after ReboundTimes rebounds or once an enemy was hit. With the default of 2,
			// the third wall hit in a turn does nothing.
			if (_collidedWithWall < ReboundTimes && !_collidedWithEnemyUnit) {
				_collidedWithWall++;
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position, "RENEWED MOMENTUM", SolvaraColor.ElementColor1[(int) unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.7f);
				AttackBoostStatus status = new AttackBoostStatus();
				status.Name = name;
				// The bonus is a fraction of UnitAtk. With UnitAtk 200 at level 1 that is 200 *
				// 0.1 = 20 before conversion to int.
				status.AddedATK = Utility.FloatToInt(_unitEntity.UnitAtk * (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)));
				status.Duration = 1;
				unitEntity.StatusControl.Add(status, _unitEntity);
				// Puts the unit's speed back to match the power stored at launch.
				userUnit.SetVelocityMultBasedOnMax(_initialPower);
			}
		};
		// Per-turn counters are reset when the unit's turn ends.
		unitEntity.AfterTurnEnds += a => {
			_collidedWithWall = 0;
			_collidedWithEnemyUnit = false;
		};
	}
}

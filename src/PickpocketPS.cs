/*
 * Lets a unit take coins from creeps it collides with, on a roll whose chance grows with skill
 * level and with the unit's total speed. _amtSoFar is never reset here, so MaxAmt caps the total
 * over every collision after Init.
 */
using UnityEngine;

/// <summary>
/// On collision, enemies may drop flat amounts of coins, up to a maximum.
/// </summary>
public class PickpocketPS : PassiveSkillBase {
	private UnityRandom _random;
	/// <summary>
	/// Running total of coins paid out, compared against MaxAmt before each roll.
	/// </summary>
	private int _amtSoFar;
	public float PercentageChance = 0.02f;
	public float ChanceGain = 0.002f;
	public int MaxAmt = 1000;

	public override string GetDescription(int skillLvl) {
		return (PercentageChance + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to cause enemy to drop coins. Chance is increased in proportion to this unit's SPD.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.CollidedWithEnemyUnit += (obj) => {
			CreepUnit creepUnitEnt = obj as CreepUnit;
			// Speed adds TotalSpd/20000 to the chance. A speed of 400 adds 0.02, so at level 1
			// with the defaults the roll is against 0.04. Non-creep units never pay out.
			if (_amtSoFar < MaxAmt && creepUnitEnt != null && _random.Range(0f, 1f) < PercentageChance + ChanceGain * (skillLvl - 1) + unitEntity.TotalSpd / 20000f) {
				// The payout is the creep's kill bonus clipped to what is left under the cap. With
				// 950 already taken and a bonus of 100, only 50 is paid.
				int bonus = Mathf.Min(creepUnitEnt.AssignedCreepUnitData.KillBonusCoin, MaxAmt - _amtSoFar);
				SolvaraMonoSingleton<CoreGameManager>.Instance.AddCoins(bonus);
				_amtSoFar += bonus;
				creepUnitEnt.DropCurrencyEffect(bonus, CurrencyDropEffect.CurrencyType.Coin);
				// The toast is placed at the point on this unit's collider nearest the enemy.
				Vector2 pos = unitEntity.collider.ClosestPointOnBounds(obj.transform.position);
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(pos, "PICKPOCKET", SolvaraColor.ElementColor1[(int) unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.7f);
			}
		};
	}
}

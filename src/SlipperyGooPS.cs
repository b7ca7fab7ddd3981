/*
 * Gives a unit a level-scaled chance to shrug off negative statuses. It hooks
 * StatusControl.BeforeAddingStatus and zeroes the incoming status's duration when the roll
 * succeeds. Bosses announce this with a different toast.
 */
using UnityEngine;

/// <summary>
/// Chancce of not being affected by Negative status
/// </summary>
public class SlipperyGooPS : PassiveSkillBase {
	public float ChanceToAvoid;
	public float ChanceGain;
	private UnityRandom _random;

	public override string GetDescription(int skillLvl) {
		return (ChanceToAvoid + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to avoid negative status effects.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.StatusControl.BeforeAddingStatus += obj => {
			// The roll is drawn before the buff type is checked, so every incoming status,
			// positive or not, uses up a random value.
			if (_random.Range(0f, 1f) < ChanceToAvoid + ChanceGain * (skillLvl - 1) && obj.BuffType == StatusData.BuffTypeEnum.Negative) {
				// The status is cancelled by setting its duration to 0 before it is added.
				obj.Duration = 0;
				CreepUnit creepUnit = unitEntity as CreepUnit;
				// Boss creeps show "RESISTANT"; all other units show the skill's own name.
				if (creepUnit != null && creepUnit.IsBoss) {
					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position, "RESISTANT", SolvaraColor.ElementColor1[(int) unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.7f);
				} else {
					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position, "SLIPPERY GOO", SolvaraColor.ElementColor1[(int) unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.7f);
				}
			}
		};
	}
}

/*
 * Heals the unit after each hit it deals, by a level-scaled share of that hit's original plus
 * additional damage.
 */
using UnityEngine;

public class BloodthirstyPS : PassiveSkillBase {
	public float PercentToRecover;
	public float PercentGain;

	public override string GetDescription(int skillLvl) {
		return "Regenerates HP equal to " + (this.PercentToRecover + this.PercentGain * (skillLvl - 1)).ToString("#0.#%") + " of all damage inflicted by this unit.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		unitEntity.AfterDamageTarget += obj => {
            // For example, 200 total damage at 0.05 heals 10. Any Fester stack cancels the heal,
            // though the toast still appears showing 0.
            int recoverVal = Utility.FloatToInt((obj.OriginalDmg + obj.AdditionalDmg) * (this.PercentToRecover + this.PercentGain * (skillLvl - 1)));
            if (unitEntity.StatusControl.Parameters.FesterStack > 0) {
                recoverVal = 0;
            }
            SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(unitEntity.transform.position, recoverVal.ToString());
            unitEntity.CurHp += recoverVal;
		};
	}
}

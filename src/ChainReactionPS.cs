/*
 * Boosts the unit's outgoing damage during its own turn once the combo hit counter passes a
 * threshold, and shows a toast once per turn.
 */
using UnityEngine;

public class ChainReactionPS : PassiveSkillBase {
	public float BasePercentBonus = 0.3f;
	public float PercentGainPerLvl = 0.01f;
	public int HitCountNeededForActivation = 10;

    private bool _toastShown;

    public override string GetDescription(int skillLvl) {
        return "When the combo counter reaches " + this.HitCountNeededForActivation + " during its turn, all damage from this unit is boosted by " + (this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for the rest of the turn.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._toastShown = false;
        unitEntity.BeforeDamageTarget += obj => {
            // Applies only while this unit is the active player unit and HitCount is strictly
            // greater than the threshold; with a threshold of 10, the boost starts at count 11.
            if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnitIdx != unitEntity.UnitIdx || SolvaraMonoSingleton<UIToastController>.Instance.HitCount <= this.HitCountNeededForActivation)
				return;
			if (!this._toastShown) {
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, "CHAIN REACTION", SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem], 0.7f);
				this._toastShown = true;
			}
			// At level 1, a bonus of 0.3 on 100 original damage adds 30 to AdditionalDmg.
			obj.AdditionalDmg += Utility.FloatToInt((float)obj.OriginalDmg * (this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1)));
		};
        // Re-arms the toast for the next turn.
        unitEntity.AfterTurnEnds += a => this._toastShown = false;
	}
}


/// <summary>
/// Before each hit lands, if the attacker is weak to this unit's element, cuts both the original
/// and the additional damage by the level-scaled share; a share of 0.2 turns 100 plus 20 into 80
/// plus 16.
/// </summary>
public class ElementalAdvantagePS : PassiveSkillBase {
	public float PercentageDmgReduction;
	public float PercentGain;

	public override string GetDescription(int skillLvl) {
		return "Further reduces damage by attacks from the element this unit is strong against by " + (this.PercentageDmgReduction + this.PercentGain * (skillLvl - 1)).ToString("#0.#%") + ".";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		unitEntity.BeforeTakingDamage += obj => {
			if (obj.Originator.IsWeakToElement(unitEntity.AssignedUnitData.Elem)) {
				obj.OriginalDmg -= Utility.FloatToInt((float)obj.OriginalDmg * (this.PercentageDmgReduction + this.PercentGain * (skillLvl - 1)));
				obj.AdditionalDmg -= Utility.FloatToInt((float)obj.AdditionalDmg * (this.PercentageDmgReduction + this.PercentGain * (skillLvl - 1)));
			}
		};
	}
}

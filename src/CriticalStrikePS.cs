
/// <summary>
/// At Init, adds the level-scaled chance to the unit's CriticalPctChance parameter, so it sums with
/// any other additions; the 50% figure appears only in the description text.
/// </summary>
public class CriticalStrikePS : PassiveSkillBase {
    public float PercentageChance;
    public float ChanceGain;

    public override string GetDescription(int skillLvl) {
        return "This unit's attacks have a " + (this.PercentageChance + this.ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to deal a critical hit, increasing that attack's damage by 50%.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        unitEntity.StatusControl.Parameters.CriticalPctChance += this.PercentageChance + this.ChanceGain * (skillLvl - 1);
    }

}


/// <summary>
/// At Init, puts a defense status with Duration -1 on its own unit that cuts damage taken by base
/// plus per-level gain; 0.1 and 0.01 give 0.2 at level 11.
/// </summary>
public class BossGuardianPS : PassiveSkillBase {
    public float BasePercentBonus = 0.1f;
    public float PercentGainPerLvl = 0.01f;

    public override string GetDescription(int skillLvl) {
        return "Creates a status on self that reduces " + (this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of damage taken.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        var defBuffStatus = new DefenseBoostStatus() {
            Name = this.name,
            AddedDmgReductionMult = this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1),
            Duration = -1
        };
        unitEntity.StatusControl.Add(defBuffStatus, this._unitEntity);
    }
}


/// <summary>
/// On user units, gives each strike hit a level-scaled chance to fire the unit's support skill
/// again. On a successful roll it sets IsFriendshipSkillActivated to false, then calls
/// ActivateFriendSkill and shows a toast in the unit's element colours. Non-user units get no
/// handler. Rolls come from a UnityRandom seeded with the unit index plus the setup seed.
/// </summary>
public class CriticalMassPS : PassiveSkillBase {
    public float PercentageChance;
    public float ChanceGain;

    private UnityRandom _random;

    public override string GetDescription(int skillLvl) {
        return "This unit's support skill has a " + (this.PercentageChance + this.ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance of activating after a strike attack.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        var userUnit = unitEntity as UserUnit;
        if (userUnit == null)
            return;
        userUnit.AfterStrikeHit += a => {
            if (this._random.Range(0f, 1f) < (this.PercentageChance + this.ChanceGain * (skillLvl - 1))) {
                userUnit.IsFriendshipSkillActivated = false;
                userUnit.ActivateFriendSkill();
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position, "CRITICAL MASS", SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem], 0.7f);
            }
        };
    }
}

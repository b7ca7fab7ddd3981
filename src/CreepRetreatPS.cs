/*
 * Lets a creep escape once its HP ratio falls below a level-scaled threshold, and nullifies the
 * hit that finds it there.
 */
using System.Collections;

public class CreepRetreatPS : PassiveSkillBase {

    /// <summary>
    /// Set when the retreat triggers and not cleared afterwards, so IsActive stays true from then
    /// on; for non-creep units it stays false.
    /// </summary>
    private bool _active;

    public override bool IsActive {
        get { return this._active; }
    }

    public override string GetDescription(int skillLvl) {
        return "Retreats when HP is low.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        if (unitEntity as CreepUnit == null)
            return;

        // The threshold drops by 0.05 per level: 0.5 at level 1 and 0.4 at level 3.
        float percentToRetreat = 0.5f - (this._skillLvl - 1) * 0.05f;
        unitEntity.BeforeTakingDamage += obj => {
            if ((float)unitEntity.CurHp / (float)unitEntity.TotalHp < percentToRetreat) {
                // Both damage parts are zeroed before Escape is called, so the triggering hit
                // deals nothing.
                obj.OriginalDmg = 0;
                obj.AdditionalDmg = 0;
                this._active = true;
                var creepUnit = unitEntity as CreepUnit;
                creepUnit.Escape();
            }
        };
    }

    private IEnumerator WaitForEscapeFixedCoroutine() {
        var creep = this._unitEntity as CreepUnit;
        bool isReady = false;
        while (!isReady) {
            yield return null;
            for (int i = 0; i < creep.FSSkills.Length; i++) {
                if (creep.FSSkills[i] == this)
                    continue;
                if (creep.FSSkills[i].IsActive)
                    break;
                if (i == creep.FSSkills.Length - 1) {
                    isReady = true;
                }
            }
        }
        creep.Escape();
    }
}

/*
 * For user units, remembers the target of the latest strike hit. When a turn ends while this unit
 * is the active player unit, it deals one extra PS-type hit to that target, scaled by a
 * level-based percentage, then forgets the target.
 */
using UnityEngine;

public class LastTouchPS : PassiveSkillBase
{
    public float PercentDamage;
    public float PercentDmgGainPerLvl;

    private UnitEntity _lastUnitHit;

    public override string GetDescription(int skillLvl)
    {
        return "The last enemy you strike during the turn will take an additional damage equal to " + (PercentDamage + PercentDmgGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _lastUnitHit = null;

        UserUnit uu = unitEntity as UserUnit;
        if(uu == null)
        {
            Debug.LogError("LastTouchPS is User unit only skill");
            return;
        }

        uu.AfterStrikeHit += (dmgObj) =>
        {
            // Overwritten on every hit, so only the last target of the turn gets the bonus.
            _lastUnitHit = dmgObj.Target;
        };

        unitEntity.AfterTurnEnds += (a) =>
        {
            // Acts only when this unit is the game's current active player unit; otherwise the
            // stored target is kept for later.
            if(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit != unitEntity)
            {
                return;
            }

            if (_lastUnitHit != null)
            {
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                        (Vector2)_lastUnitHit.transform.position, "TOUCH",
                        SolvaraColor.GetElementColor1(unitEntity.AssignedUnitData.Elem),
                        SolvaraColor.GetElementColor2(unitEntity.AssignedUnitData.Elem),
                        0.8f);

                // The percentage goes to CreateDamageObj as its multiplier, for example 0.5 +
                // 0.1*(3-1) = 0.7.
                DamageObject dmgObj = unitEntity.CreateDamageObj(_lastUnitHit, (Vector2)_lastUnitHit.transform.position, PercentDamage + PercentDmgGainPerLvl * (skillLvl - 1), DamageType.PS);
                unitEntity.DealDamageToTargetInDmgObj(dmgObj);

                _lastUnitHit = null;
            }
        };
    }
}

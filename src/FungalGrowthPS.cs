/*
 * On every turn change the unit makes one roll against a fixed chance that does not scale with
 * level. On success it removes the first negative status on itself and heals for a level-scaled
 * share of its REC, unless a fester stack blocks healing. Init subscribes to the game's turn event
 * and the unit's death, and the death handler removes both subscriptions so a dead unit stops
 * reacting.
 */
using UnityEngine;

public class FungalGrowthPS : PassiveSkillBase
{
    public float PercentChanceToAbsorb;
    public float PercentToHeal;
    public float PercentGainInHeal;
    
    private UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return PercentChanceToAbsorb.ToString("#0.#%") + " chance for this unit to absorb a negative status effect on itself and heal for "
            + (PercentToHeal + (PercentGainInHeal * (skillLvl - 1))).ToString("#0.#%") + " of its REC.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
        unitEntity.OnDeath += HandleOnDeath;
    }

    void HandleOnTurnChanged()
    {
        if (_random.Range(0f, 1f) < PercentChanceToAbsorb)
        {
            // Scans in list order and breaks after the first negative status, so at most one is
            // removed per turn and the loop never continues over a list that Remove has just
            // changed.
            for (int i = 0; i < _unitEntity.StatusControl.Statuses.Count; i++)
            {
                if (_unitEntity.StatusControl.Statuses[i].BuffType == StatusData.BuffTypeEnum.Negative)
                {
                    _unitEntity.StatusControl.Remove(_unitEntity.StatusControl.Statuses[i]);
                    // With REC 200 at level 3, a 0.1 base and 0.05 gain heal round(200 * 0.2) =
                    // 40.
                    int healValue = Mathf.RoundToInt(_unitEntity.TotalRec * (PercentToHeal + (PercentGainInHeal * (_skillLvl - 1))));

                    if (_unitEntity.StatusControl.Parameters.FesterStack > 0)
                        healValue = 0;

                    _unitEntity.CurHp += healValue;

                    SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(
                        (Vector2)_unitEntity.transform.position,
                        healValue.ToString()
                    );
                    break;
                }
            }
        }
    }

    void HandleOnDeath(UnitEntity unit)
    {
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
        _unitEntity.OnDeath -= HandleOnDeath;
    }
}

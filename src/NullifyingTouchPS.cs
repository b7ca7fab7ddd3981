/*
 * For user units, each strike hit rolls a level-scaled chance to strip one randomly chosen
 * positive status from the target and show a "TOUCH" toast. Other unit types log an error and get
 * no handler. _positiveStatuses is a reused buffer, cleared before and after each use.
 */
using System.Collections.Generic;
using UnityEngine;

public class NullifyingTouchPS : PassiveSkillBase
{
    public float PercentageChance;
    public float ChanceGain;

    private UnityRandom _random;
    private List<StatusData> _positiveStatuses = new List<StatusData>();

    public override string GetDescription(int skillLvl)
    {
        return (PercentageChance + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to remove a random positive status on an enemy upon striking.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        UserUnit uu = unitEntity as UserUnit;
        if (uu == null)
        {
            Debug.LogError("NullifyingTouchPS is User unit only skill");
            return;
        }

        uu.AfterStrikeHit += (dmgObj) =>
        {
            if(dmgObj.Target == null)
            {
                return;
            }

            if (_random.Range(0f, 1f) < PercentageChance + ChanceGain * (skillLvl - 1))
            {
                _positiveStatuses.Clear();

                for (int i = 0; i < dmgObj.Target.StatusControl.Statuses.Count; i++)
                {
                    // Statuses whose Duration is -1 are never candidates.
                    if (dmgObj.Target.StatusControl.Statuses[i].BuffType == StatusData.BuffTypeEnum.Positive
                        && dmgObj.Target.StatusControl.Statuses[i].Duration != -1)
                    {
                        _positiveStatuses.Add(dmgObj.Target.StatusControl.Statuses[i]);
                    }
                }

                if (_positiveStatuses.Count > 0)
                {
                    // Picks one candidate at random from the buffer and removes it directly from
                    // the target's Statuses list.
                    dmgObj.Target.StatusControl.Statuses.Remove(_positiveStatuses[_random.Range(0, _positiveStatuses.Count)]);
                }

                _positiveStatuses.Clear();

                // The toast appears whenever the roll succeeds, even when the target had no
                // removable status.
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "TOUCH",
                        SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem],
                        SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem],
                        0.7f);
            }
        };
    }
}

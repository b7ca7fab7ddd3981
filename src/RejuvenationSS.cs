/*
 * Gives every non-null unit on the caster's team a status that heals a percentage of its REC each
 * turn for a fixed number of turns. A coroutine run by the fixed-update controller disables input,
 * plays an aura effect attached to the caster and waits for it to stop before it applies or
 * refreshes the status on each teammate. It then calls Deactivate and restores input.
 */
using System.Collections;
using UnityEngine;

public class RejuvenationSS
    : SpecialSkillBase
{
    public float BasePercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public int Duration = 3;
    public RejuvenationEffect RejuvenationAuraPrefab;

    public override string GetDescription(int skillLvl)
    {
        // The description's rate is a share of each unit's own REC, not of the caster's.
        return "Heal all teammates for " + (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of each unit's REC each turn, for " + Duration + (Duration > 1 ? " turns." : " turn.");
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivationCoroutine());
    }

    IEnumerator ActivationCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        // Creates the aura pool on every activation before spawning from it.
        ObjectPoolManager.CreatePool(RejuvenationAuraPrefab.gameObject, 1, false);

        GameObject go = ObjectPoolManager.InstantiateGO(RejuvenationAuraPrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);
        go.transform.parent = _unitEntity.transform;

        RejuvenationEffect rejuvAuraEffect = go.GetComponent<RejuvenationEffect>();
        rejuvAuraEffect.Play(_unitEntity);

        // Statuses are applied only after the aura animation stops running, so healing starts
        // after the visual.
        while (rejuvAuraEffect.IsRunning)
        {
            yield return null;
        }

        UnitEntity[] userUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);

        for (int i = 0; i < userUnits.Length; ++i)
        {
            if (userUnits[i] != null)
            {
                // Searches by skill name and caster, so each caster keeps at most one of these
                // statuses per unit.
                RejuvenationStatus status = userUnits[i].StatusControl.Find<RejuvenationStatus>(name, _unitEntity);

                // A unit with no matching status gets a new one, for example 0.2 of REC per turn
                // at level 2 with base 0.1 and gain 0.1.
                if (status == null)
                {
                    status = new RejuvenationStatus();
                    status.Name = name;
                    status.RejuvenationPercent = BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1);
                    status.Duration = Duration;
                    userUnits[i].StatusControl.Add(status, _unitEntity);
                }
                else
                {
                    // Recasting does not stack: the rate is set to the current level's value and
                    // the countdown restarts at the full Duration.
                    status.RejuvenationPercent = BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1);
                    status.Duration = Duration;
                    status.Remaining = status.Duration;
                }
            }
        }

        Deactivate();
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }
}

/*
 * Heals every teammate and strips their negative statuses. Activate spawns a healing wave on each
 * teammate, adds the heal to CurHp and schedules input to return after the wave animation. It then
 * removes the negative statuses, showing a toast for each, and deactivates at once without waiting
 * for the animation.
 */
using System;
using UnityEngine;

public class NaturesCureSS : SpecialSkillBase
{
	public HealingWaveEntity HealingWavePrefab;
    public float BasePercentage;
    public float PercentGainPerLvl = 0.1f;

    public override string GetDescription(int skillLvl)
    {
        return "Heal all teammates for " + (BasePercentage + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of each unit's REC and cure all negative ailments.";
    }

    public override void Activate()
	{
        base.Activate();
		CoreGameInputController.Instance.EnableUserInput = false;

		UnitEntity[] friends = CoreGameManager.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
		for (int i = 0; i < friends.Length; i++)
		{
			if (friends[i] != null)
			{
				GameObject go = ObjectPoolManager.InstantiateGO(HealingWavePrefab.gameObject, friends[i].transform.position, Quaternion.identity);
				go.transform.parent = friends[i].transform;
				HealingWaveEntity hw = go.GetComponent<HealingWaveEntity>();
				// Unlike HealingWaveSS, each teammate heals from its own TotalRec. For example,
				// 400 REC with base 0.3 and a gain of 0.1 at level 3 heals 200.
				int healAmt = Utility.FloatToInt(friends[i].TotalRec * (BasePercentage + PercentGainPerLvl * (_skillLvl - 1)));
				// Fester on the caster or on this teammate sets the heal to 0.
				if (_unitEntity.StatusControl.Parameters.FesterStack > 0 || friends[i].StatusControl.Parameters.FesterStack > 0)
				{
					healAmt = 0;
				}
				hw.Init(friends[i], healAmt);
				friends[i].CurHp += healAmt;
			}
		}

		CoreGameFixedUpdateController.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(HealingWaveEntity.AnimationDuration,
			() =>
			{
                CoreGameInputController.Instance.EnableUserInput = true;
			}));

        for (int i = 0; i < friends.Length; i++)
        {
            if (friends[i] != null)
            {
                // The loop walks the list backwards, so RemoveAt does not shift entries that are
                // still to be checked.
                for (int j = friends[i].StatusControl.Statuses.Count - 1; j >= 0; j--)
                {
                    // Only entries that have a name and a Negative buff type are removed; all
                    // others stay.
                    if (friends[i].StatusControl.Statuses[j] != null && friends[i].StatusControl.Statuses[j].Name != null && friends[i].StatusControl.Statuses[j].BuffType == StatusData.BuffTypeEnum.Negative)
                    {
                        Vector3 pos = friends[i].transform.position;
                        // The toast is scattered within 60 units each way using the global Random,
                        // not the seeded generator.
                        pos.x += UnityEngine.Random.Range(-60f, 60f);
                        pos.y += UnityEngine.Random.Range(-60f, 60f);
                        SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(pos, "-" + friends[i].StatusControl.Statuses[j].ShortForm, SolvaraColor.Green, SolvaraColor.Green, 0.8f);
                        friends[i].StatusControl.Statuses.RemoveAt(j);
                    }
                }
            }
        }
        Deactivate();
	}
}

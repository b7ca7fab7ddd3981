/*
 * Heals every teammate at once from the skill owner's REC and shows a healing wave on each. Input
 * stays off until the wave animation finishes, and then the skill deactivates.
 */
using UnityEngine;

public class HealingWaveSS : SpecialSkillBase
{
	public HealingWaveEntity HealingWavePrefab;
    public float BasePercentage;
    public float PercentGainPerLvl = 0.1f;

    public override string GetDescription(int skillLvl)
    {
        return "Heal each teammate for " + (BasePercentage + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's REC.";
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
				// Every teammate gets the same amount, taken from the owner's TotalRec. For
				// example, 500 REC with base 0.5 and a gain of 0.1 at level 2 heals 300.
				int healAmt = Utility.FloatToInt(_unitEntity.TotalRec * (BasePercentage + PercentGainPerLvl * (_skillLvl - 1)));
				// Fester on either the caster or this teammate cancels that teammate's heal, and
				// the wave still plays with 0.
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
				Deactivate();
			}));
	}
}

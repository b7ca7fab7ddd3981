using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Token: 0x020009A4 RID: 2468
public class MassHealingFS : FriendshipSkillBase
{
	// Token: 0x06005D49 RID: 23881 RVA: 0x004342BD File Offset: 0x004324BD
	public override string GetDescription(int skillLvl)
	{
		// e.g. 0.3 base, 0.1 per level at level 3 gives "50%".
		return "Heal each teammate for " + (this.BasePercentage + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's REC.";
	}

	// Token: 0x17000F21 RID: 3873
	// (get) Token: 0x06005D4A RID: 23882 RVA: 0x0011CF43 File Offset: 0x0011B143
	public override bool IsActive
	{
		get
		{
			return this._isActive;
		}
	}

	// Token: 0x06005D4B RID: 23883 RVA: 0x00432F10 File Offset: 0x00431110
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.HealingWavePrefab.gameObject, 10, false);
	}

	// Token: 0x06005D4C RID: 23884 RVA: 0x00432DD6 File Offset: 0x00430FD6
	public override void Activate()
	{
		// _isActive is set only once the enumerator's first step runs, so IsActive can read false
		// just after Activate.
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	// Token: 0x06005D4D RID: 23885 RVA: 0x004342E4 File Offset: 0x004324E4
	private IEnumerator ActivateEnumerator()
	{
		this._isActive = true;
		UnitEntity[] teamUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(this._unitEntity.TeamIndex);
		for (int i = 0; i < teamUnits.Length; i++)
		{
			if (teamUnits[i] != null)
			{
				GameObject go = ObjectPoolManager.InstantiateGO(this.HealingWavePrefab.gameObject, teamUnits[i].transform.position, Quaternion.identity);
				// Parented so the wave follows the teammate as it moves.
				go.transform.parent = teamUnits[i].transform;
				HealingWaveEntity healingWaveEffect = go.GetComponent<HealingWaveEntity>();
				// Unlike HealFS, there is no FS multiplier, and the amount is worked out again for
				// each teammate.
				int recoveryAmt = Utility.FloatToInt((float)this._unitEntity.TotalRec * (this.BasePercentage + this.PercentGainPerLvl * (float)(this._skillLvl - 1)), true);
				// Fester on the healer or a given teammate sets that teammate's heal to 0.
				if (this._unitEntity.StatusControl.Parameters.FesterStack > 0 || teamUnits[i].StatusControl.Parameters.FesterStack > 0)
				{
					recoveryAmt = 0;
				}
				healingWaveEffect.Init(teamUnits[i], recoveryAmt, null);
				// HP rises at once; the wait below only keeps the skill active while the animation
				// plays.
				teamUnits[i].CurHp += recoveryAmt;
			}
		}
		float t = 0f;
		while (t <= HealingWaveEntity.AnimationDuration)
		{
			yield return null;
			t += Time.fixedDeltaTime;
		}
		this._isActive = false;
		yield break;
	}

	// Token: 0x04005064 RID: 20580
	public float BasePercentage;

	// Token: 0x04005065 RID: 20581
	public float PercentGainPerLvl = 0.1f;

	// Token: 0x04005066 RID: 20582
	public HealingWaveEntity HealingWavePrefab;

	// Token: 0x04005067 RID: 20583
	private bool _isActive;
}

using UnityEngine;

// Token: 0x0200099B RID: 2459
public class HealingTouchFS : FriendshipSkillBase
{
	// Token: 0x06005D1B RID: 23835 RVA: 0x00432DA7 File Offset: 0x00430FA7
	public override string GetDescription(int skillLvl)
	{
		return "Recover HP equal to " + (this.PercentageHeal + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's REC.";
	}

	// Token: 0x06005D1C RID: 23836 RVA: 0x0011CF43 File Offset: 0x0011B143
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
	}

	// Token: 0x06005D1D RID: 23837 RVA: 0x00432DD8 File Offset: 0x00430FD8
	public override void Activate()
	{
		base.Activate();
		if (this.ActivateSkillSfx != null)
		{
			tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
		}
		UserUnit user = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		// Uses the active player's REC, not the caster's, scaled by the caster's FS multiplier.
		int recoveryAmt = Utility.FloatToInt((float)user.TotalRec * (this.PercentageHeal + this.PercentGainPerLvl * (float)(this._skillLvl - 1)) * this._unitEntity.StatusControl.Parameters.FSMultiplier, true);
		// Fester on either side reduces the heal to 0; the toast still shows "0".
		if (user.StatusControl.Parameters.FesterStack > 0 || this._unitEntity.StatusControl.Parameters.FesterStack > 0)
		{
			recoveryAmt = 0;
		}
		SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(user.transform.position, recoveryAmt.ToString());
		// Applied at once with no animation, which is why IsActive is never overridden here.
		user.CurHp += recoveryAmt;
	}

	// Token: 0x0400504E RID: 20558
	public float PercentageHeal;

	// Token: 0x0400504F RID: 20559
	public float PercentGainPerLvl;
}

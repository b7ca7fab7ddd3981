/*
 * Runs a creep-only skill that makes each other unit on the caster's team fire its attack skill
 * with the shortest cooldown. Activate checks the caster is a creep, sets _isActive and schedules
 * ActivateEnumerator on the fixed-update controller. The enumerator blocks user input, waits one
 * second, then waits until no teammate other than the caster is active. It then triggers the
 * attacks, shows a toast, restores input and clears _isActive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Token: 0x020009A2 RID: 2466
public class MassAssaultFS : FriendshipSkillBase
{
	// Token: 0x06005D3E RID: 23870 RVA: 0x0043419D File Offset: 0x0043239D
	public override string GetDescription(int skillLvl)
	{
		return "All teammates (excluding self) will activate their next attack.";
	}

	// Token: 0x17000F20 RID: 3872
	// (get) Token: 0x06005D3F RID: 23871 RVA: 0x004341A4 File Offset: 0x004323A4
	public override bool IsActive
	{
		get
		{
			return this._isActive;
		}
	}

	// Token: 0x06005D40 RID: 23872 RVA: 0x0011CF43 File Offset: 0x0011B143
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
	}

	// Token: 0x06005D41 RID: 23873 RVA: 0x004341AC File Offset: 0x004323AC
	public override void Activate()
	{
		CreepUnit creepUnit = this._unitEntity as CreepUnit;
		// A non-creep caster logs an error and returns without setting _isActive, so the skill
		// never reads as active.
		if (!creepUnit)
		{
			Debug.LogError("Mass Assault is a creep only skill");
			return;
		}
		creepUnit.OverrideSpeechBubbleSpriteName = "SpeechBubbleSword";
		this._isActive = true;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	// Token: 0x06005D42 RID: 23874 RVA: 0x004341F8 File Offset: 0x004323F8
	private IEnumerator ActivateEnumerator()
	{
		// Input stays disabled until the end of the enumerator.
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		UnitEntity[] teamUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(this._unitEntity.TeamIndex);
		float t = 0f;
		while (t <= 1f)
		{
			yield return null;
			t += Time.fixedDeltaTime;
		}
		bool active = true;
		// Yields at least once even when no teammate is busy, and repeats each fixed step until
		// all others are idle.
		while (active)
		{
			active = false;
			for (int i = 0; i < teamUnits.Length; i++)
			{
				if (!(teamUnits[i] == null) && !(teamUnits[i] == this._unitEntity) && teamUnits[i].IsActive)
				{
					active = true;
					break;
				}
			}
			yield return null;
		}
		for (int j = 0; j < teamUnits.Length; j++)
		{
			if (!(teamUnits[j] == null) && !(teamUnits[j] == this._unitEntity))
			{
				CreepUnit creepUnit = teamUnits[j] as CreepUnit;
				// Starts from index 0, so each teammate needs at least one attack skill; a strict
				// less-than keeps the lowest index on ties, e.g. cooldowns [3, 1, 1] choose index
				// 1.
				int skillToActivate = 0;
				int shortestCd = creepUnit.AttackSkillsCooldown[skillToActivate];
				for (int i = 1; i < creepUnit.AttackSkillsCooldown.Length; i++)
				{
					if (creepUnit.AttackSkillsCooldown[i] < shortestCd)
					{
						skillToActivate = i;
						shortestCd = creepUnit.AttackSkillsCooldown[i];
					}
				}
				creepUnit.ExecuteCreepAtksIfAny(true, skillToActivate);
			}
		}
		// Toast colours are looked up by the caster's element index.
		SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast((Vector2)this._unitEntity.transform.position, "MASS ASSAULT", SolvaraColor.ElementColor1[(int)this._unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)this._unitEntity.AssignedUnitData.Elem], 0.7f);
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
		this._isActive = false;
		yield break;
	}

	// Token: 0x04005062 RID: 20578
	private bool _isActive;
}

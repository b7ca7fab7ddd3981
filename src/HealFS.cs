using System.Collections.Generic;
using UnityEngine;

// Token: 0x02000991 RID: 2449
public class HealFS : FriendshipSkillBase
{
	// Token: 0x06005CE1 RID: 23777 RVA: 0x00431CA6 File Offset: 0x0042FEA6
	public override string GetDescription(int skillLvl)
	{
		// e.g. 0.5 base, 0.1 per level at level 2 gives "60%" of REC.
		return "Recovers health equal to " + (this.PercentageHeal + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's REC.";
	}

	// Token: 0x17000F1C RID: 3868
	// (get) Token: 0x06005CE2 RID: 23778 RVA: 0x00431CDC File Offset: 0x0042FEDC
	public override bool IsActive
	{
		get
		{
			return this._isActive;
		}
	}

	// Token: 0x06005CE3 RID: 23779 RVA: 0x00431CE4 File Offset: 0x0042FEE4
	public override void Activate()
	{
		base.Activate();
		this._isActive = true;
		UnitEntity target = null;
		UserUnit userUnit = this._unitEntity as UserUnit;
		if (userUnit)
		{
			// A player caster always heals the active player unit, not itself or the weakest.
			target = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		}
		else
		{
			// Creep casters heal the creep with the lowest HP fraction; the first live creep is
			// always taken as the starting pick.
			float lowestPercentHP = 1f;
			List<CreepUnit> creeps = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits;
			for (int i = 0; i < creeps.Count; i++)
			{
				if (creeps[i])
				{
					float currentHpPercent = (float)creeps[i].CurHp / (float)creeps[i].TotalHp;
					if (target == null || currentHpPercent < lowestPercentHP)
					{
						target = creeps[i];
						lowestPercentHP = currentHpPercent;
					}
				}
			}
		}
		if (target == null)
		{
			// No target means no effect, so the skill finishes at once.
			this._isActive = false;
		}
		else
		{
			// Amount = REC * level percent * the caster's FS multiplier, rounded by FloatToInt.
			int recoveryAmt = Utility.FloatToInt((float)this._unitEntity.TotalRec * (this.PercentageHeal + this.PercentGainPerLvl * (float)(this._skillLvl - 1)) * this._unitEntity.StatusControl.Parameters.FSMultiplier, true);
			// Fester on either healer or target cancels the heal, but the effect still plays with
			// 0.
			if (target.StatusControl.Parameters.FesterStack > 0 || this._unitEntity.StatusControl.Parameters.FesterStack > 0)
			{
				recoveryAmt = 0;
			}
			if (this.ActivateSkillSfx != null)
			{
				tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			}
			GameObject go = ObjectPoolManager.InstantiateGO(this.HealEffectPrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
			HealTargetEffect healingWaveEffect = go.GetComponent<HealTargetEffect>();
			healingWaveEffect.transform.parent = this._unitEntity.transform.parent;
			// HP is added and the skill ends only when the effect's callback runs.
			healingWaveEffect.Play(this._unitEntity, target, recoveryAmt, delegate()
			{
				target.CurHp += recoveryAmt;
				this._isActive = false;
			});
		}
	}

	// Token: 0x06005CE4 RID: 23780 RVA: 0x0011CF43 File Offset: 0x0011B143
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
	}

	// Token: 0x04005033 RID: 20531
	public float PercentageHeal;

	// Token: 0x04005034 RID: 20532
	public float PercentGainPerLvl;

	// Token: 0x04005035 RID: 20533
	public HealTargetEffect HealEffectPrefab;

	// Token: 0x04005036 RID: 20534
	private bool _isActive;
}

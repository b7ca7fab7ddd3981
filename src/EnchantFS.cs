/*
 * Runs a support skill that applies a timed modifier boost to one ally or, with MassCast, to every
 * unit on the caster's team. Activate marks the skill busy and hands ActivateEnumerator to the
 * fixed-update controller, which steps it one fixed frame per yield. The enumerator picks a
 * target, plays a pooled aura effect, applies the status and clears _isActive when done.
 * Single-target picks use a generator seeded from the unit index and the game seed, so a given
 * setup repeats its choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Token: 0x0200098A RID: 2442
public class EnchantFS : FriendshipSkillBase
{
	// Token: 0x06005CBD RID: 23741 RVA: 0x0042E000 File Offset: 0x0042C200
	public override string GetDescription(int skillLvl)
	{
		// Strength grows linearly with level, e.g. PercentageBoost 0.2, PercentGainPerLvl 0.05,
		// skillLvl 3 gives 0.2 + 0.05 * 2 = 0.3, formatted as "30%".
		return string.Concat(new object[]
		{
			"Strengthen ",
			(!this.MassCast) ? "an ally's " : "all allies ",
			ModifierTypeHelper.ToString(this.EnchantType),
			" by ",
			(this.PercentageBoost + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
			" for ",
			this.TurnDuration,
			(this.TurnDuration <= 1) ? " turn." : " turns."
		});
	}

	// Token: 0x17000F18 RID: 3864
	// (get) Token: 0x06005CBE RID: 23742 RVA: 0x0042E001 File Offset: 0x0042C201
	public override bool IsActive
	{
		get
		{
			// Set in Activate and cleared only at the end of ActivateEnumerator, so callers see
			// the skill as busy for its whole animation.
			return this._isActive;
		}
	}

	// Token: 0x06005CBF RID: 23743 RVA: 0x0042E0F3 File Offset: 0x0042C2F3
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		// Seeding from UnitIdx plus the shared seed gives each unit its own repeatable sequence of
		// target picks.
		this._random = new UnityRandom((long)(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed));
	}

	// Token: 0x06005CC0 RID: 23744 RVA: 0x00430A0F File Offset: 0x0042EC0F
	public override void Activate()
	{
		this._isActive = true;
		// The enumerator does not run here; it advances one step per fixed update.
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	// Token: 0x06005CC1 RID: 23745 RVA: 0x00430A34 File Offset: 0x0042EC34
	private IEnumerator ActivateEnumerator()
	{
		UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(this._unitEntity.TeamIndex);
		UnitEntity enchantTarget = null;
		if (!this.MassCast)
		{
			// CastOnSelf skips all target selection and always enchants the caster.
			if (this.CastOnSelf)
			{
				enchantTarget = this._unitEntity;
			}
			else
			{
				CreepUnit isCreep = this._unitEntity as CreepUnit;
				// Creep casters choose by rule; the other branch picks one of userUnits with the
				// seeded generator.
				if (isCreep)
				{
					List<UnitEntity> nonNullTargets = new List<UnitEntity>();
					// Once a boss is found, only bosses are kept as candidates.
					bool containsBoss = false;
					for (int i = 0; i < targets.Length; i++)
					{
						if (!(targets[i] == null))
						{
							CreepUnit creep = targets[i] as CreepUnit;
							if (creep.IsBoss)
							{
								if (!containsBoss)
								{
									// The first boss clears any non-boss creeps gathered before
									// it, and later non-bosses are skipped by the branch below.
									nonNullTargets.Clear();
								}
								containsBoss = true;
								nonNullTargets.Add(creep);
							}
							else if (!containsBoss)
							{
								// For a speed boost, only creeps with at least one attack cooldown
								// above 1 qualify.
								if (ModifierTypeHelper.Contains(this.EnchantType, new ModifierTypeEnum[]
								{
									ModifierTypeEnum.SPD
								}))
								{
									for (int k = 0; k < creep.AttackSkillsCooldown.Length; k++)
									{
										if (creep.AttackSkillsCooldown[k] > 1)
										{
											nonNullTargets.Add(creep);
											break;
										}
									}
								}
								else
								{
									// Otherwise a creep whose single friendship skill is EnchantFS
									// or CrippleFS is skipped.
									if (creep.FSSkills.Length == 1 && (creep.FSSkills[0] as EnchantFS != null || creep.FSSkills[0] as CrippleFS != null))
									{
										continue;
									}
									nonNullTargets.Add(creep);
								}
							}
						}
					}
					// With no candidate, enchantTarget stays null and only _isActive is cleared at
					// the end.
					if (nonNullTargets.Count > 0)
					{
						enchantTarget = nonNullTargets[this._random.Range(0, nonNullTargets.Count)];
					}
				}
				else
				{
					List<UnitEntity> userUnits = new List<UnitEntity>(5);
					for (int j = 0; j < targets.Length; j++)
					{
						if (targets[j] != null)
						{
							if (targets[j] == this._unitEntity)
							{
								// The caster is a candidate only when CanCastOnSelf is set.
								if (this.CanCastOnSelf)
								{
									userUnits.Add(targets[j]);
								}
							}
							else
							{
								userUnits.Add(targets[j]);
							}
						}
					}
					if (userUnits.Count > 0)
					{
						enchantTarget = userUnits[this._random.Range(0, userUnits.Count)];
					}
				}
			}
		}
		if (this.MassCast)
		{
			UnitEntitySSAuraAnimationEffect effect = ObjectPoolManager.InstantiateGO(this.EnchantEffect.gameObject, null).GetComponent<UnitEntitySSAuraAnimationEffect>();
			effect.CasterUnit = this._unitEntity;
			effect.Activate();
			float time = 0f;
			// Effect plays for about half a second before moving to the team.
			while (time <= 0.5f)
			{
				yield return null;
				time += Time.fixedDeltaTime;
			}
			effect.TransferToAllAllyTween();
			time = 0f;
			while (time <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f)
			{
				yield return null;
				time += Time.fixedDeltaTime;
			}
			// Null team slots are skipped; each remaining unit gets the same level-scaled boost.
			for (int i = 0; i < targets.Length; i++)
			{
				if (!(targets[i] == null))
				{
					ModifierTypeHelper.SetStatusOnTarget(targets[i], this.EnchantType, this._unitEntity, base.name, this.PercentageBoost + this.PercentGainPerLvl * (float)(this._skillLvl - 1), this.TurnDuration);
				}
			}
			// time is not reset after the transfer wait, so this wait only adds frames if that
			// wait ended before 0.5 s.
			while (time <= 0.5f)
			{
				yield return null;
				time += Time.fixedDeltaTime;
			}
			effect.Deactivate();
		}
		else if (enchantTarget)
		{
			UnitEntitySSAuraAnimationEffect effect = ObjectPoolManager.InstantiateGO(this.EnchantEffect.gameObject, null).GetComponent<UnitEntitySSAuraAnimationEffect>();
			effect.CasterUnit = this._unitEntity;
			effect.Activate();
			float time = 0f;
			while (time <= 0.5f)
			{
				yield return null;
				time += Time.fixedDeltaTime;
			}
			// When the caster enchants itself, there is no transfer tween, no sound and no second
			// wait.
			if (enchantTarget != this._unitEntity && enchantTarget != null)
			{
				effect.TransferToUnitTween(enchantTarget);
				if (this.ActivateSkillSfx != null)
				{
					tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
				}
				time = 0f;
				while (time <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f)
				{
					yield return null;
					time += Time.fixedDeltaTime;
				}
			}
			ModifierTypeHelper.SetStatusOnTarget(enchantTarget, this.EnchantType, this._unitEntity, base.name, this.PercentageBoost + this.PercentGainPerLvl * (float)(this._skillLvl - 1), this.TurnDuration);
			// On the self path time is already past 0.5 from the first wait, so this loop ends at
			// once.
			while (time <= 0.5f)
			{
				yield return null;
				time += Time.fixedDeltaTime;
			}
			effect.Deactivate();
		}
		this._isActive = false;
		yield break;
	}

	// Token: 0x0400500B RID: 20491
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum EnchantType;

	// Token: 0x0400500C RID: 20492
	public float PercentageBoost;

	// Token: 0x0400500D RID: 20493
	public float PercentGainPerLvl;

	// Token: 0x0400500E RID: 20494
	public int TurnDuration;

	// Token: 0x0400500F RID: 20495
	public bool MassCast;

	// Token: 0x04005010 RID: 20496
	public bool CastOnSelf;

	// Token: 0x04005011 RID: 20497
	public bool CanCastOnSelf;

	// Token: 0x04005012 RID: 20498
	public UnitEntitySSAuraAnimationEffect EnchantEffect;

	// Token: 0x04005013 RID: 20499
	private UnityRandom _random;

	// Token: 0x04005014 RID: 20500
	private bool _isActive;
}

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Token: 0x0200099E RID: 2462
public class HomingFS : FriendshipSkillBase
{
	// Token: 0x06005D2D RID: 23853 RVA: 0x00433298 File Offset: 0x00431498
	private List<HomingProjectileEntity> _activeProjectiles = new List<HomingProjectileEntity>();

	// Token: 0x06005D2E RID: 23854 RVA: 0x004332A0 File Offset: 0x004314A0
	public override string GetDescription(int skillLvl)
	{
		return string.Concat(new object[]
		{
			"Shoots ",
			this.NumberOfShots,
			" guided projectiles which home to an enemy, each dealing ",
			(this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
			" of this unit's ATK in damage."
		});
	}

	// Token: 0x17000F1F RID: 3871
	// (get) Token: 0x06005D2F RID: 23855 RVA: 0x00433313 File Offset: 0x00431513
	public override bool IsActive
	{
		get
		{
			// Half-second floor covers the first shot's spawn; after that, any still-live
			// projectile keeps the skill active.
			if (Time.time < this._activeTillTime)
			{
				return true;
			}
			for (int i = 0; i < this._activeProjectiles.Count; i++)
			{
				if (this._activeProjectiles[i].gameObject.activeSelf)
				{
					return true;
				}
			}
			this._activeProjectiles.Clear();
			return false;
		}
	}

	// Token: 0x06005D30 RID: 23856 RVA: 0x0043334F File Offset: 0x0043154F
	public override void Activate()
	{
		base.Activate();
		this._activeTillTime = Time.time + 0.5f;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	// Token: 0x06005D31 RID: 23857 RVA: 0x00433378 File Offset: 0x00431578
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.ProjectilePrefab.gameObject, 20, false);
		this._activeProjectiles.Clear();
		// Per-unit seeding keeps target picks and fallback angles repeatable for the same setup.
		this._random = new UnityRandom((long)(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed));
	}

	// Token: 0x06005D32 RID: 23858 RVA: 0x004333C8 File Offset: 0x004315C8
	private IEnumerator ActivateEnumerator()
	{
		if (this.ActivateSkillSfx != null)
		{
			tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
		}
		int bulletNum = 0;
		while (bulletNum < this.NumberOfShots)
		{
			// The delay comes before every shot but the first, so the sound and first shot fire at
			// once.
			if (bulletNum > 0)
			{
				float t = 0f;
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			// Stops the volley if the caster was destroyed between shots.
			if (this._unitEntity == null)
			{
				break;
			}
			int opposingTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex);
			// Enemies are re-read per shot, so later shots avoid units that died meanwhile.
			UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeam);
			UnitEntity target = null;
			if (targets.Length > 0)
			{
				target = targets[this._random.Range(0, targets.Length)];
			}
			int i = 0;
			// Up to 50 extra random draws to skip null slots; an empty array never enters, so
			// Range(0, 0) is not reached.
			while (i < 50 && target == null && targets.Length > 0)
			{
				target = targets[this._random.Range(0, targets.Length)];
				i++;
			}
			Vector2 facing = Vector2.zero;
			// With no enemy found, the shot is launched at a random angle and homes with a null
			// target.
			if (target == null)
			{
				float angle = this._random.Range(0f, 360f);
				facing = Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up;
			}
			else
			{
				// Shots launch 135 degrees off the line to the target, alternating sides, so even
				// shots curve one way and odd the other.
				facing = Quaternion.AngleAxis((bulletNum % 2 == 0) ? 135f : -135f, Vector3.forward) * (target.transform.position - this._unitEntity.transform.position).normalized;
			}
			GameObject go = ObjectPoolManager.InstantiateGO(this.ProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
			HomingProjectileEntity projectile = go.GetComponent<HomingProjectileEntity>();
			projectile.VisualSize = this.VisualSize;
			if (this.OnInitialiseFSProjectile != null)
			{
				this.OnInitialiseFSProjectile(projectile);
			}
			projectile.ActivateOthersFS = this.ActivateOthersFS;
			projectile.Init(this._unitEntity, target, facing, this.Speed, this.PercentageOfUnitAttack + (float)(this._skillLvl - 1) * this.PercentGainPerLvl, this.TorqueGain, this.MaxTorque, this.RotateToFacing, this.SplashRadius);
			this._activeProjectiles.Add(projectile);
			bulletNum++;
		}
		yield break;
	}

	// Token: 0x04005054 RID: 20564
	public float Speed;

	// Token: 0x04005055 RID: 20565
	public float TorqueGain;

	// Token: 0x04005056 RID: 20566
	public float MaxTorque;

	// Token: 0x04005057 RID: 20567
	public bool RotateToFacing;

	// Token: 0x04005058 RID: 20568
	public int NumberOfShots = 1;

	// Token: 0x04005059 RID: 20569
	public float DelayBetweenShots = 0.5f;

	// Token: 0x0400505A RID: 20570
	public float PercentageOfUnitAttack;

	// Token: 0x0400505B RID: 20571
	public float PercentGainPerLvl;

	// Token: 0x0400505C RID: 20572
	public float SplashRadius;

	// Token: 0x0400505D RID: 20573
	public float VisualSize;

	// Token: 0x0400505E RID: 20574
	public bool ActivateOthersFS;

	// Token: 0x0400505F RID: 20575
	public HomingProjectileEntity ProjectilePrefab;

	// Token: 0x04005060 RID: 20576
	private UnityRandom _random;

	// Token: 0x04005061 RID: 20577
	private float _activeTillTime;
}

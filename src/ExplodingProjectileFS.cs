using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Token: 0x0200098F RID: 2447
public class ExplodingProjectileFS : FriendshipSkillBase
{
	// Token: 0x06005CD5 RID: 23765 RVA: 0x0043106C File Offset: 0x0042F26C
	private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();

	// Token: 0x06005CD6 RID: 23766 RVA: 0x00431074 File Offset: 0x0042F274
	public override string GetDescription(int skillLvl)
	{
		return "Shoots " + this.NumberOfShots + " projectiles that explodes after a delay";
	}

	// Token: 0x17000F1A RID: 3866
	// (get) Token: 0x06005CD7 RID: 23767 RVA: 0x0043108C File Offset: 0x0042F28C
	public override bool IsActive
	{
		get
		{
			// A minimum half-second window covers the gap before the first projectile has spawned.
			if (Time.time < this._activeTillTime)
			{
				return true;
			}
			// Stays active while any spawned projectile or explosion is still enabled in the pool.
			for (int i = 0; i < this._curEntities.Count; i++)
			{
				if (this._curEntities[i].gameObject.activeSelf)
				{
					return true;
				}
			}
			// Cleared only when everything has finished, so the next cast starts with an empty
			// list.
			this._curEntities.Clear();
			return false;
		}
	}

	// Token: 0x06005CD8 RID: 23768 RVA: 0x004310E8 File Offset: 0x0042F2E8
	public override void Activate()
	{
		base.Activate();
		this._activeTillTime = Time.time + 0.5f;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	// Token: 0x06005CD9 RID: 23769 RVA: 0x00431111 File Offset: 0x0042F311
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.ProjectilePrefab.gameObject, 2, false);
		ObjectPoolManager.CreatePool(this.ExplosionPrefab.gameObject, 2, false);
	}

	// Token: 0x06005CDA RID: 23770 RVA: 0x00431140 File Offset: 0x0042F340
	private IEnumerator ActivateEnumerator()
	{
		int opposingTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex);
		UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeam);
		UnitEntity nearest = null;
		float lastNearestSqrMagnitude = float.MaxValue;
		// Linear nearest search; while nearest is null each slot is taken as-is, so leading null
		// slots are passed over until a real unit is found.
		for (int i = 0; i < targets.Length; i++)
		{
			if (!(nearest == null))
			{
				if (!(targets[i] != null))
				{
					continue;
				}
				if (!((targets[i].transform.position - this._unitEntity.transform.position).sqrMagnitude < lastNearestSqrMagnitude))
				{
					continue;
				}
			}
			nearest = targets[i];
			if (nearest != null)
			{
				lastNearestSqrMagnitude = (nearest.transform.position - this._unitEntity.transform.position).sqrMagnitude;
			}
		}
		if (nearest == null)
		{
			// No enemy alive means no shots, and the skill goes inactive after the half-second
			// window.
			yield break;
		}
		// Every shot goes in the same direction, fixed when the volley starts, even if the target
		// moves.
		Vector2 targetDir = nearest.transform.position - this._unitEntity.transform.position;
		int bulletNum = 0;
		while (bulletNum < this.NumberOfShots)
		{
			if (this.ActivateSkillSfx != null)
			{
				tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			}
			GameObject go = ObjectPoolManager.InstantiateGO(this.ProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
			ProjectileEntity projectile = go.GetComponent<ProjectileEntity>();
			projectile.Init(this._unitEntity, targetDir, this.Speed, this.PercentageOfUnitAttack + (float)(this._skillLvl - 1) * this.PercentGainPerLvl, this.RotateToFacing, 0f, false, this.Radius);
			if (this.OnInitialiseFSProjectile != null)
			{
				this.OnInitialiseFSProjectile(projectile);
			}
			this._curEntities.Add(projectile);
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.DelayedExplosionProjectile(projectile, this.DelayBetweenShots));
			// With a delay of 0 or below, all shots spawn in the same fixed step.
			if (this.DelayBetweenShots > 0f)
			{
				float t = 0f;
				// The <= test waits one more step than the delay; e.g. 0.7s at 0.02s steps is 36
				// steps.
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			bulletNum++;
		}
		yield break;
	}

	// Token: 0x06005CDB RID: 23771 RVA: 0x00431158 File Offset: 0x0042F358
	private IEnumerator DelayedExplosionProjectile(ProjectileEntity projectile, float duration)
	{
		float time = 0f;
		// Ends early if the projectile was recycled before the delay ran out; the explosion still
		// spawns where it is.
		while (time < duration && projectile.gameObject.activeSelf)
		{
			time += Time.fixedDeltaTime;
			yield return null;
		}
		GameObject go = ObjectPoolManager.InstantiateGO(this.ExplosionPrefab.gameObject, projectile.transform.position, Quaternion.identity);
		ExplosionEntity explosion = go.GetComponent<ExplosionEntity>();
		if (this.OnInitialiseFSProjectile != null)
		{
			this.OnInitialiseFSProjectile(explosion);
		}
		explosion.PercentOfUnitAtk = this.ExplosionPercentageOfAttack + (float)(this._skillLvl - 1) * this.ExplosionPercentGainPerLvl;
		explosion.NumberOfHits = this.ExplosionNumberOfHitsPerShot;
		explosion.DelayBetwHits = this.ExplosionDelayBetweenHits;
		explosion.ActivateOthersFS = this.ExplosionActivateOtherFS;
		// Blast radius adds the caster's own radius to Radius; ExplosionRadius is not used here.
		explosion.Init(this._unitEntity, this.Radius + this._unitEntity.Radius);
		this._curEntities.Add(explosion);
		// Recycles the projectile only if it is still live, so an object already back in the pool
		// is not released twice.
		if (projectile.gameObject.activeSelf)
		{
			projectile.Destroy();
		}
		yield break;
	}

	// Token: 0x0400501E RID: 20510
	public float Speed;

	// Token: 0x0400501F RID: 20511
	public float Radius = 1f;

	// Token: 0x04005020 RID: 20512
	public bool RotateToFacing;

	// Token: 0x04005021 RID: 20513
	public int NumberOfShots = 8;

	// Token: 0x04005022 RID: 20514
	public float PercentageOfUnitAttack;

	// Token: 0x04005023 RID: 20515
	public float PercentGainPerLvl;

	// Token: 0x04005024 RID: 20516
	public float DelayBetweenShots = 0.7f;

	// Token: 0x04005025 RID: 20517
	public float ExplosionPercentageOfAttack;

	// Token: 0x04005026 RID: 20518
	public float ExplosionPercentGainPerLvl;

	// Token: 0x04005027 RID: 20519
	public float ExplosionRadius = 300f;

	// Token: 0x04005028 RID: 20520
	public int ExplosionNumberOfHitsPerShot;

	// Token: 0x04005029 RID: 20521
	public float ExplosionDelayBetweenHits;

	// Token: 0x0400502A RID: 20522
	public bool ExplosionActivateOtherFS;

	// Token: 0x0400502B RID: 20523
	public ProjectileEntity ProjectilePrefab;

	// Token: 0x0400502C RID: 20524
	public ProjectileEntity ExplosionPrefab;

	// Token: 0x0400502D RID: 20525
	private float _activeTillTime;
}

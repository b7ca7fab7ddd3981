/*
 * Fires NumberOfShots growing projectiles one after another, each aimed at whichever enemy is
 * farthest away when it fires. Activate gives a half-second busy window. Spawned projectiles stay
 * in _curProjectiles until all are inactive, so IsActive covers their whole flight. Firing stops
 * early if the owner is destroyed between shots or no target remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SnipeShotFS : FriendshipSkillBase
{
	public float Radius = 1f;

	public float RadiusMax = 1f;

	public int NumberOfShots = 2;

	public float DelayBetweenShots = 0.7f;

	public float Speed;

	public bool RotateToFacing;

	public bool ProjectilePersistThroughCollision;

	public float PercentageOfUnitAttack;

	public float PercentGainPerLvl;

	public ProjectileEntity ProjectilePrefab;

	private float _activeTillTime;

	private List<GrowingProjectileEntity> _curProjectiles = new List<GrowingProjectileEntity>();

	public override string GetDescription(int skillLvl)
	{
		return string.Concat(new object[]
		{
			"Shoots ",
			this.NumberOfShots,
			" projectiles at the furthest enemy, each dealing ",
			(this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
			" of this unit's ATK as damage. Damage increases the further the projectile travels."
		});
	}

	public override bool IsActive
	{
		get
		{
			return Time.time < this._activeTillTime || this._curProjectiles.Count > 0;
		}
	}

	public override void Activate()
	{
		base.Activate();
		this._activeTillTime = Time.time + 0.5f;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.ProjectilePrefab.gameObject, 50, false);
	}

	private IEnumerator ActivateEnumerator()
	{
		int shotNum = 0;
		while (shotNum < this.NumberOfShots)
		{
			if (shotNum > 0)
			{
				float t = 0f;
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			if (!this._unitEntity)
			{
				yield break;
			}
			UnitEntity enemyTarget = null;
			// Starting at -1 picks any live enemy whose adjusted distance exceeds -1; if none
			// qualifies, enemyTarget stays null and no further shots are fired.
			float enemyTargetDistSqr = -1f;
			UnitEntity[] enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex));
			for (int i = 0; i < enemyUnits.Length; i++)
			{
				if (enemyUnits[i] != null)
				{
					// This uses the same score as a nearest-target search, squared distance minus
					// squared radius, but keeps the highest score so the farthest enemy is chosen.
					float distSqr = (this._unitEntity.transform.position - enemyUnits[i].transform.position).sqrMagnitude - enemyUnits[i].Radius * enemyUnits[i].Radius;
					if (distSqr > enemyTargetDistSqr)
					{
						enemyTarget = enemyUnits[i];
						enemyTargetDistSqr = distSqr;
					}
				}
			}
			// With no target the enumerator ends at once if nothing was fired; otherwise it moves
			// on to waiting for the shots already in flight.
			if (enemyTarget == null)
			{
				if (this._curProjectiles.Count == 0)
				{
					yield break;
				}
				break;
			}
			if (this.ActivateSkillSfx != null)
			{
				tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			}
			// The aim comes from the local positions and is normalised, so only its direction
			// matters and Speed sets the pace.
			Vector2 facing = enemyTarget.transform.localPosition - this._unitEntity.transform.localPosition;
			facing = facing.normalized;
			GameObject go = ObjectPoolManager.InstantiateGO(this.ProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
			// The component read is GrowingProjectileEntity, the type that _curProjectiles holds.
			GrowingProjectileEntity projectile = go.GetComponent<GrowingProjectileEntity>();
			// The splash radius argument is fixed at 0 here.
			projectile.Init(this._unitEntity, facing, this.Speed, this.PercentageOfUnitAttack + (float)(this._skillLvl - 1) * this.PercentGainPerLvl, this.RotateToFacing, 0f, this.ProjectilePersistThroughCollision, this.Radius);
			if (this.OnInitialiseFSProjectile != null)
			{
				this.OnInitialiseFSProjectile(projectile);
			}
			this._curProjectiles.Add(projectile);
			// This wait follows every shot, including the last, and the wait at the top of the
			// loop comes before every later shot. Consecutive shots are therefore about twice
			// DelayBetweenShots apart, 1.4 s with the default 0.7.
			if (this.DelayBetweenShots > 0f)
			{
				float t = 0f;
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			shotNum++;
		}
		bool _hasActiveProjectile = true;
		while (_hasActiveProjectile)
		{
			int j = 0;
			while (j < this._curProjectiles.Count)
			{
				if (this._curProjectiles[j].gameObject.activeSelf)
				{
					_hasActiveProjectile = true;
					break;
				}
				if (j == this._curProjectiles.Count - 1)
				{
					_hasActiveProjectile = false;
				}
				j++;
			}
			yield return null;
		}
		this._curProjectiles.Clear();
		yield break;
	}
}

/*
 * Fires one or more waves of pooled projectiles spread evenly over an arc around the owning unit.
 * Activate sets a half-second busy window and queues ActivateEnumerator on the fixed-update
 * controller. The enumerator spawns each wave and records every projectile in _curProjectiles.
 * IsActive stays true while that list is non-empty, and the list is cleared only after every
 * recorded projectile has gone inactive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RadialFS : FriendshipSkillBase
{
	public float Radius = 1f;

	public float AngleSpread = 360f;

	public int NumberOfShots = 8;

	public int NumberOfWaves = 1;

	public float DelayBetweenWaves = 10f;

	public float Speed;

	public bool RotateToFacing;

	public bool ProjectilePersistThroughCollision;

	public float PercentageOfUnitAttack;

	public float PercentGainPerLvl;

	public float AngleOffset;

	public float SplashRadius;

	public float DelayBetweenShots;

	public bool ActivateOthersFS;

	public ProjectileEntity ProjectilePrefab;

	private float _activeTillTime;

	private List<ProjectileEntity> _curProjectiles = new List<ProjectileEntity>();

	/// <summary>
	/// The percent is the base plus PercentGainPerLvl for each level above 1: 0.5, 0.1 and level 3
	/// give 0.7, which "#0.#%" prints as "70%". With one shot per wave the text switches to missile
	/// wording and gives the total across waves.
	/// </summary>
	public override string GetDescription(int skillLvl)
	{
		if (this.NumberOfShots == 1)
		{
			return string.Concat(new object[]
			{
				"Fires ",
				this.NumberOfWaves * this.NumberOfShots,
				" large missiles, each dealing ",
				(this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
				" of this unit's ATK as damage."
			});
		}
		return string.Concat(new object[]
		{
			"Shoots ",
			this.NumberOfWaves,
			" wave(s) of ",
			this.NumberOfShots,
			" projectiles at fixed directions around this unit, each dealing ",
			(this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
			" of this unit's ATK as damage."
		});
	}

	public override bool IsActive
	{
		get
		{
			if (Time.time < this._activeTillTime)
			{
				return true;
			}
			if (this._curProjectiles.Count > 0)
			{
				return true;
			}
			return false;
		}
	}

	public override void Activate()
	{
		base.Activate();
		// This window keeps IsActive true before any projectile is in the list, because the
		// enumerator's first step waits for a fixed update.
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
		yield return Utility.WaitForFixedUpdate;
		// With 360 degrees and 8 shots the step is 45, so the angles are AngleOffset, +45, and so
		// on up to +315.
		float angleIncrements = this.AngleSpread / (float)this.NumberOfShots;
		int waveNum = 0;
		while (waveNum < this.NumberOfWaves)
		{
			if (waveNum > 0)
			{
				float t = 0f;
				// Time is counted as fixedDeltaTime per resumption, and the <= test makes it run
				// one step past the delay.
				while (t <= this.DelayBetweenWaves)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			// Unity's destroyed-object check means no further waves are fired once the owner is
			// gone.
			if (!this._unitEntity)
			{
				yield break;
			}
			float angle = this.AngleOffset;
			if (this.ActivateSkillSfx != null)
			{
				tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			}
			int bulletNum = 0;
			while (bulletNum < this.NumberOfShots)
			{
				// Rotating the up vector about Z makes angle 0 aim straight up and 90 aim along
				// negative X.
				Vector2 facing = Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up;
				GameObject go = ObjectPoolManager.InstantiateGO(this.ProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
				ProjectileEntity projectile = go.GetComponent<ProjectileEntity>();
				projectile.ActivateOthersFS = this.ActivateOthersFS;
				projectile.Init(this._unitEntity, facing, this.Speed, this.PercentageOfUnitAttack + (float)(this._skillLvl - 1) * this.PercentGainPerLvl, this.RotateToFacing, this.SplashRadius, this.ProjectilePersistThroughCollision, this.Radius);
				if (this.OnInitialiseFSProjectile != null)
				{
					this.OnInitialiseFSProjectile(projectile);
				}
				this._curProjectiles.Add(projectile);
				if (this.DelayBetweenShots > 0f)
				{
					float t = 0f;
					while (t <= this.DelayBetweenShots)
					{
						yield return null;
						t += Time.fixedDeltaTime;
					}
				}
				angle += angleIncrements;
				bulletNum++;
			}
			waveNum++;
		}
		// The scan stops at the first active projectile, and the flag clears only when the last
		// index is reached with every earlier projectile inactive.
		bool _hasActiveProjectile = true;
		while (_hasActiveProjectile)
		{
			int i = 0;
			while (i < this._curProjectiles.Count)
			{
				if (this._curProjectiles[i].gameObject.activeSelf)
				{
					_hasActiveProjectile = true;
					break;
				}
				if (i == this._curProjectiles.Count - 1)
				{
					_hasActiveProjectile = false;
				}
				i++;
			}
			yield return null;
		}
		// Emptying the list lets IsActive report false once the time window has also passed.
		this._curProjectiles.Clear();
		yield break;
	}
}

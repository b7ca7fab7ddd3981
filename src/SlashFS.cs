/*
 * Strikes the nearest enemy with a rapid series of pooled slash entities. ActivateEnumerator picks
 * the target and works out a landing point no farther than Range plus the unit's own radius. Creep
 * units dash there and back. It then spawns NumberOfShots slashes at that point at alternating
 * random angles, and player units re-pick the nearest enemy before each later slash. _curSlashes
 * holds the slashes until all are inactive, which keeps IsActive true until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SlashFS : FriendshipSkillBase
{
	public float PercentageOfUnitAttack = 1f;

	public float PercentGainPerLvl = 0.1f;

	public bool ActivateOthersFS;

	public int NumberOfShots = 7;

	public float DelayBetweenShots = 0.1f;

	public SlashEntity SlashPrefab;

	public int Range = 250;

	public int HalfLength = 250;

	public int Width = 35;

	private UnityRandom _random;

	private bool _isActive;

	private float _activeTillTime;

	private List<SlashEntity> _curSlashes = new List<SlashEntity>();

	public override bool IsActive
	{
		get
		{
			return Time.time < this._activeTillTime || this._curSlashes.Count > 0;
		}
	}

	public override float CreepNextAttackInSameTurnTimeDelay
	{
		get
		{
			// This matches the window set in Activate; the defaults give 0.7 + 0.1 × 7 = 1.4 s.
			return 0.7f + this.DelayBetweenShots * (float)this.NumberOfShots;
		}
	}

	public override string GetDescription(int skillLvl)
	{
		return string.Concat(new object[]
		{
			"Inflicts ",
			this.NumberOfShots,
			" slashing attacks targeted at the nearest enemy, damaging all enemies caught in the backlash for ",
			(this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%"),
			" of this unit's ATK."
		});
	}

	public override void Activate()
	{
		base.Activate();
		// This span keeps IsActive true before the first slash is added to _curSlashes.
		this._activeTillTime = Time.time + 0.7f + this.DelayBetweenShots * (float)this.NumberOfShots;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.SlashPrefab.gameObject, this.NumberOfShots, false);
		// The seed combines the unit index with the match seed, so the slash angles repeat for the
		// same unit and seed.
		this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
	}

	private IEnumerator ActivateEnumerator()
	{
		UnitEntity enemyTarget = null;
		float enemyTargetDistSqr = float.PositiveInfinity;
		UnitEntity[] enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex));
		int i = 0;
		while (i < enemyUnits.Length)
		{
			if (enemyUnits[i] != null && enemyUnits[i].transform != null)
			{
				// The score is squared centre distance minus the enemy's squared radius, not a
				// true edge distance. An enemy 300 away with radius 50 scores 90000 − 2500 =
				// 87500, and the lowest score wins.
				float distSqr = (this._unitEntity.transform.position - enemyUnits[i].transform.position).sqrMagnitude - enemyUnits[i].Radius * enemyUnits[i].Radius;
				if (distSqr < enemyTargetDistSqr)
				{
					enemyTarget = enemyUnits[i];
					enemyTargetDistSqr = distSqr;
				}
			}
			i++;
		}
		// With no live enemy nothing is spawned, and IsActive relies on the time window alone.
		if (enemyTarget == null || enemyTarget.transform == null)
		{
			yield break;
		}
		float rangeWRadius = (float)this.Range + this._unitEntity.Radius;
		Vector3 destination = enemyTarget.transform.position;
		Vector3 reachableDestination;
		// The score is compared with the squared reach. With Range 250 and own radius 30 the reach
		// is 280, or 78400 squared, so the 87500 enemy above is out of reach and the point is
		// clamped to 280 units toward it.
		if (rangeWRadius * rangeWRadius >= enemyTargetDistSqr)
		{
			reachableDestination = destination;
		}
		else
		{
			reachableDestination = this._unitEntity.transform.position + Vector3.ClampMagnitude(destination - this._unitEntity.transform.position, rangeWRadius);
		}
		CreepUnit creep = this._unitEntity as CreepUnit;
		// Only creep units dash. The sprite and shadow tween to the landing point in 0.15 s and
		// tween back 0.3 s plus all shot delays after the start. The enumerator waits out the
		// outbound 0.15 s before slashing.
		if (creep != null)
		{
			Transform unitSprite = this._unitEntity.SpriteParentTransform;
			Transform unitShadow = this._unitEntity.ShadowTransform;
			Vector3 initPos = unitSprite.transform.position;
			Vector3 initShadowPos = unitShadow.transform.position;
			TweenFlow flow = new TweenFlow();
			flow.insert(0f, Go.to(unitSprite, 0.15f, new TweenConfig().position(reachableDestination + unitSprite.transform.localPosition, false).setEaseType(EaseType.QuadIn)));
			flow.insert(0.3f + this.DelayBetweenShots * (float)this.NumberOfShots, Go.to(unitSprite, 0.15f, new TweenConfig().position(initPos, false).setEaseType(EaseType.QuadIn)));
			flow.insert(0f, Go.to(unitShadow, 0.15f, new TweenConfig().position(reachableDestination + unitShadow.transform.localPosition, false).setEaseType(EaseType.QuadIn)));
			flow.insert(0.3f + this.DelayBetweenShots * (float)this.NumberOfShots, Go.to(unitShadow, 0.15f, new TweenConfig().position(initShadowPos, false).setEaseType(EaseType.QuadIn)));
			flow.play();
			float t = 0f;
			while (t <= 0.15f)
			{
				yield return null;
				t += Time.fixedDeltaTime;
			}
		}
		int j = 0;
		while (j < this.NumberOfShots)
		{
			if (this.DelayBetweenShots > 0f)
			{
				float t = 0f;
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			// From the second slash on, player units rescan for a target. Only the score is reset,
			// so if the rescan finds no enemy the previous target and destination are kept.
			if (j > 0 && this._unitEntity as UserUnit != null)
			{
				enemyTargetDistSqr = float.PositiveInfinity;
				enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex));
				for (int enemyIdx = 0; enemyIdx < enemyUnits.Length; enemyIdx++)
				{
					if (enemyUnits[enemyIdx] != null)
					{
						float distSqr = (this._unitEntity.transform.position - enemyUnits[enemyIdx].transform.position).sqrMagnitude - enemyUnits[enemyIdx].Radius * enemyUnits[enemyIdx].Radius;
						if (distSqr < enemyTargetDistSqr)
						{
							enemyTarget = enemyUnits[enemyIdx];
							enemyTargetDistSqr = distSqr;
						}
					}
				}
				if (enemyTarget != null)
				{
					rangeWRadius = (float)this.Range + this._unitEntity.Radius;
					destination = enemyTarget.transform.position;
					if (rangeWRadius * rangeWRadius >= enemyTargetDistSqr)
					{
						reachableDestination = destination;
					}
					else
					{
						reachableDestination = this._unitEntity.transform.position + Vector3.ClampMagnitude(destination - this._unitEntity.transform.position, rangeWRadius);
					}
				}
			}
			// The landing point is recomputed for every slash, so a clamped point follows the
			// attacker's current position.
			if (rangeWRadius * rangeWRadius >= enemyTargetDistSqr)
			{
				reachableDestination = destination;
			}
			else
			{
				reachableDestination = this._unitEntity.transform.position + Vector3.ClampMagnitude(destination - this._unitEntity.transform.position, rangeWRadius);
			}
			tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			GameObject go = ObjectPoolManager.InstantiateGO(this.SlashPrefab.gameObject, reachableDestination, Quaternion.identity);
			// Even-numbered slashes get an angle in 0–90 degrees and odd ones 90–180, so
			// consecutive slashes cross.
			go.transform.localEulerAngles = new Vector3(0f, 0f, (j % 2 != 0) ? this._random.Range(90f, 180f) : this._random.Range(0f, 90f));
			SlashEntity slash = go.GetComponent<SlashEntity>();
			if (this.OnInitialiseFSProjectile != null)
			{
				this.OnInitialiseFSProjectile(slash);
			}
			slash.PercentOfUnitAtk = this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(this._skillLvl - 1);
			slash.HalfLength = this.HalfLength;
			slash.Width = this.Width;
			slash.ActivateOthersFS = this.ActivateOthersFS;
			slash.Init(this._unitEntity);
			this._curSlashes.Add(slash);
			j++;
		}
		// The loop polls each frame until a pass finds every slash inactive, then empties the list
		// so IsActive can fall back to the time window.
		bool hasActiveEntities = true;
		while (hasActiveEntities)
		{
			int k = 0;
			while (k < this._curSlashes.Count)
			{
				if (this._curSlashes[k].gameObject.activeSelf)
				{
					hasActiveEntities = true;
					break;
				}
				if (k == this._curSlashes.Count - 1)
				{
					hasActiveEntities = false;
				}
				k++;
			}
			yield return null;
		}
		this._curSlashes.Clear();
		yield break;
	}
}

/*
 * Drops a sequence of pooled stomp explosions at the owning unit's position, each hitting within
 * Radius plus the unit's own radius several times. Activate sets a busy window from the configured
 * delays and queues the enumerator. The enumerator spawns one explosion per shot, spaced by
 * DelayBetweenShots, and stops if the unit is gone.
 */
using System.Collections;
using UnityEngine;

public class StompFS : FriendshipSkillBase
{
	public float Radius = 40f;

	public int NumberOfHitsPerShot = 3;

	public int NumberOfShots = 8;

	public float DelayBetweenHits = 0.05f;

	public float DelayBetweenShots = 0.05f;

	public float PercentageOfUnitAttack;

	public float PercentGainPerLvl;

	public bool ActivateOtherFS;

	public StompEntity ExplosionPrefab;

	private float _activeTillTime;

	public override string GetDescription(int skillLvl)
	{
		// The text quotes the total over every shot and hit; the defaults with 0.1 per hit give 8
		// × 3 × 0.1 = "240%".
		return "Stomps on all enemies within a small radius, dealing " + ((float)(this.NumberOfShots * this.NumberOfHitsPerShot) * (this.PercentageOfUnitAttack + this.PercentGainPerLvl * (float)(skillLvl - 1))).ToString("#0.#%") + " of this unit's ATK in damage to each enemy." + ((!this.ActivateOtherFS) ? string.Empty : " Teammates in the radius have their support skills triggered.");
	}

	public override bool IsActive
	{
		get
		{
			return Time.time < this._activeTillTime;
		}
	}

	public override void Activate()
	{
		base.Activate();
		// The defaults give 8 × 0.05 + 3 × 0.05 + 0.5 = 1.05 s. IsActive depends only on this
		// window, not on the explosions themselves.
		this._activeTillTime = Time.time + (float)this.NumberOfShots * this.DelayBetweenShots + (float)this.NumberOfHitsPerShot * this.DelayBetweenHits + 0.5f;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.ExplosionPrefab.gameObject, 10, false);
	}

	private IEnumerator ActivateEnumerator()
	{
		for (int i = 0; i < this.NumberOfShots; i++)
		{
			if (i > 0)
			{
				float t = 0f;
				while (t <= this.DelayBetweenShots)
				{
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}
			// Unity's overloaded null check also catches a destroyed unit and ends the sequence
			// early.
			if (this._unitEntity == null)
			{
				break;
			}
			if (this.ActivateSkillSfx != null)
			{
				tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
			}
			GameObject go = ObjectPoolManager.InstantiateGO(this.ExplosionPrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
			StompEntity explosion = go.GetComponent<StompEntity>();
			if (this.OnInitialiseFSProjectile != null)
			{
				this.OnInitialiseFSProjectile(explosion);
			}
			// Each explosion is given the per-hit percent, the hit count and the hit spacing
			// before Init is called with the combined radius.
			explosion.PercentOfUnitAtk = this.PercentageOfUnitAttack + (float)(this._skillLvl - 1) * this.PercentGainPerLvl;
			explosion.NumberOfHits = this.NumberOfHitsPerShot;
			explosion.DelayBetwHits = this.DelayBetweenHits;
			explosion.ActivateOthersFS = this.ActivateOtherFS;
			explosion.Init(this._unitEntity, this.Radius + this._unitEntity.Radius);
		}
		yield break;
	}
}

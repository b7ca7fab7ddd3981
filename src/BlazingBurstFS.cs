/*
 * Sets off a series of pooled explosions centred on the owning unit, each hitting repeatedly
 * around it. Activate records an end time for IsActive and registers a fixed-step enumerator. The
 * enumerator spawns one explosion per shot, spaced by DelayBetweenShots, until NumberOfShots have
 * fired or the unit is gone.
 */
using UnityEngine;
using System.Collections;

public class BlazingBurstFS : FriendshipSkillBase
{
    public float PercentageOfUnitAttack;
    public float PercentGainPerLvl;
    public float Radius = 40;
    public int NumberOfHitsPerShot = 3;
    public int NumberOfShots = 8;
    public float DelayBetweenHits = 0.05f;
    public float DelayBetweenShots = 0.05f;
    public bool ActivateOtherFS;
    public ExplosionEntity ExplosionPrefab;
    public int VisualIntensity = 1;

    private float _activeTillTime;

    public override string GetDescription(int skillLvl)
    {
        // The description shows the combined total of all hits: 8 shots × 3 hits × 0.1 = 2.4,
        // displayed as "240%".
        return "Ignites the surrounding air in a small radius, dealing " + (NumberOfShots * NumberOfHitsPerShot * (PercentageOfUnitAttack + PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + " of this unit's ATK in damage to each enemy caught in the explosion." + (ActivateOtherFS ? " Teammates in the radius have their support skills triggered." : string.Empty);
    }

    public override bool IsActive { get { return Time.time < _activeTillTime; } }

    public override void Activate()
    {
        base.Activate();
        // With the defaults this is 8 × 0.05 + 3 × 0.05 + 0.5 = 1.05 s.
        _activeTillTime = Time.time + NumberOfShots * DelayBetweenShots + NumberOfHitsPerShot * DelayBetweenHits + 0.5f;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateEnumerator());
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        ObjectPoolManager.CreatePool(ExplosionPrefab.gameObject, 10, false);
    }

    IEnumerator ActivateEnumerator()
    {
        for (int i = 0; i < NumberOfShots; ++i)
        {
            if (i > 0)
            {
                float t = 0;
                // The loop waits whole fixed steps until more than DelayBetweenShots has passed,
                // so even a zero delay takes one step.
                while (t <= DelayBetweenShots)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }

            if (_unitEntity == null)
            {
                break;
            }

            if (ActivateSkillSfx != null)
            {
                tk2dUIAudioManager.Instance.Play(ActivateSkillSfx);
            }
            // The unit's position is read on every shot, so later explosions follow the unit if it
            // moves.
            GameObject go = ObjectPoolManager.InstantiateGO(ExplosionPrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);
            ExplosionEntity explosion = go.GetComponent<ExplosionEntity>();
            if (OnInitialiseFSProjectile != null)
            {
                OnInitialiseFSProjectile(explosion);
            }
            explosion.PercentOfUnitAtk = PercentageOfUnitAttack + (_skillLvl - 1) * PercentGainPerLvl;
            explosion.NumberOfHits = NumberOfHitsPerShot;
            explosion.DelayBetwHits = DelayBetweenHits;
            explosion.ActivateOthersFS = ActivateOtherFS;
            // Adding the unit's own radius measures the blast range from the unit's edge rather
            // than from its centre.
            explosion.Init(_unitEntity, Radius + _unitEntity.Radius);
            explosion.VisualIntensity = VisualIntensity;
        }
    }
}

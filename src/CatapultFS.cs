/*
 * Lobs pooled catapult projectiles at the nearest enemy, with a blast radius and damage multiplier
 * that grow with that enemy's distance. Activate sets a minimum end time and registers a
 * fixed-step enumerator. Each projectile launched is tracked, so IsActive stays true until all of
 * them have deactivated. For user units, each later shot retargets the current nearest enemy and
 * recomputes radius and damage. Other units reuse the first shot's target and values.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CatapultFS : FriendshipSkillBase
{
    public float PercentageOfUnitAttack;
    public float PercentGainPerLvl;
    public float MinRadius = 65;
    public float MaxRadius = 250;
    public float MinDamageMultiplier = 1f;
    public float MaxDamageMultiplier = 2f;
    public float MinRadiusRange = 100;
    public float MaxRadiusRange = 350;
    public int NumberOfShots = 1;
    public float DelayBetweenShots = 0.7f;
    public CatapultEntity CatapultPrefab;

    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
    private float _activeTillTime;

    public override string GetDescription(int skillLvl)
    {
        return "Lob " + NumberOfShots + " projectile at the nearest enemy, dealing " + (PercentageOfUnitAttack + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of ATK. Damage and area increases with distance.";
    }

    public override bool IsActive
    {
        get
        {
            if (Time.time < _activeTillTime)
                return true;
            // After the timed window ends, the skill stays active while any launched projectile's
            // GameObject is still active.
            for (int i = 0; i < _curEntities.Count; ++i)
            {
                if (_curEntities[i].gameObject.activeSelf)
                {
                    return true;
                }
            }
            // The list is cleared only once none of its projectiles are active, which keeps it
            // from growing across activations. This means reading IsActive can change state.
            _curEntities.Clear();
            return false;
        }
    }

    public override void Activate()
    {
        base.Activate();
        _activeTillTime = Time.time + NumberOfShots * DelayBetweenShots + 0.5f;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateEnumerator());
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        ObjectPoolManager.CreatePool(CatapultPrefab.gameObject, 2, false);
    }

    IEnumerator ActivateEnumerator()
    {
        UnitEntity nearest = null;
        int opposingTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
        UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeam);
        float lastNearestSqrMagnitude = float.MaxValue;
        for (int i = 0; i < targets.Length; ++i)
        {
            if (targets[i] == null)
            {
                continue;
            }
            // This is the plain centre-to-centre squared distance; the enemy's radius is not
            // subtracted here.
            float sqrMag = (targets[i].transform.position - _unitEntity.transform.position).sqrMagnitude;
            if (sqrMag < lastNearestSqrMagnitude)
            {
                nearest = targets[i];
                lastNearestSqrMagnitude = sqrMag;
            }
        }

        if (nearest == null)
        {
            yield break;
        }

        float minRangeSqr = MinRadiusRange * MinRadiusRange + _unitEntity.Radius * _unitEntity.Radius;
        float maxRangeSqr = MaxRadiusRange * MaxRadiusRange + _unitEntity.Radius * _unitEntity.Radius;
        // Mathf.Lerp clamps its factor to 0–1. With the defaults and a unit radius of zero, an
        // enemy at 200 gives (40000 − 10000) / 122500 ≈ 0.245. That makes the radius about 65 +
        // 0.245 × 185 ≈ 110 and the damage multiplier about 1.245. Enemies nearer than about 100
        // get the minimum values.
        float radius = Mathf.Lerp(MinRadius, MaxRadius, (lastNearestSqrMagnitude - minRangeSqr) / maxRangeSqr);
        // This damage value includes level scaling, matching the description text.
        float damage = (PercentageOfUnitAttack + PercentGainPerLvl * (_skillLvl - 1)) * (Mathf.Lerp(MinDamageMultiplier, MaxDamageMultiplier, ((lastNearestSqrMagnitude - minRangeSqr) / maxRangeSqr)));
        for (int bulletNum = 0; bulletNum < NumberOfShots; ++bulletNum)
        {
            if (!_unitEntity)
            {
                yield break;
            }

            // Only UserUnit owners retarget after the first shot, because the as-cast gives null
            // for any other unit type.
            if (bulletNum > 0 && _unitEntity as UserUnit != null)
            {
                nearest = null;
                lastNearestSqrMagnitude = float.MaxValue;
                for (int i = 0; i < targets.Length; ++i)
                {
                    if (targets[i] == null)
                        continue;
                    float sqrMag = (targets[i].transform.position - _unitEntity.transform.position).sqrMagnitude;
                    if (sqrMag < lastNearestSqrMagnitude)
                    {
                        nearest = targets[i];
                        lastNearestSqrMagnitude = sqrMag;
                    }
                }

                if (nearest == null)
                {
                    yield break;
                }

                minRangeSqr = MinRadiusRange * MinRadiusRange + _unitEntity.Radius * _unitEntity.Radius;
                maxRangeSqr = MaxRadiusRange * MaxRadiusRange + _unitEntity.Radius * _unitEntity.Radius;
                radius = Mathf.Lerp(MinRadius, MaxRadius, (lastNearestSqrMagnitude - minRangeSqr) / maxRangeSqr);
                damage = (PercentageOfUnitAttack + PercentGainPerLvl * (_skillLvl - 1)) * (Mathf.Lerp(MinDamageMultiplier, MaxDamageMultiplier, ((lastNearestSqrMagnitude - minRangeSqr) / maxRangeSqr)));
            }

            if (nearest == null)
            {
                yield break;
            }

            GameObject go = ObjectPoolManager.InstantiateGO(CatapultPrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);
            CatapultEntity catapult = go.GetComponent<CatapultEntity>();
            // The target's position is captured now, so the projectile aims where the enemy stood
            // at launch. MinRadius is passed along with the scaled radius.
            catapult.Init(_unitEntity, nearest.transform.position, damage, radius, MinRadius);

            if (ActivateSkillSfx != null)
            {
                tk2dUIAudioManager.Instance.Play(ActivateSkillSfx);
            }

            if (OnInitialiseFSProjectile != null)
            {
                OnInitialiseFSProjectile(catapult);
            }

            // The projectile is tracked so IsActive can wait for it to finish.
            _curEntities.Add(catapult);
            if (DelayBetweenShots > 0)
            {
                float t = 0;
                // The loop waits whole fixed steps until more than DelayBetweenShots has passed.
                while (t <= DelayBetweenShots)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }
        }
    }
}

/*
 * Fires pooled beam projectiles from the owning unit, either in an evenly spaced fan or, when
 * Direct is set, all aimed at the nearest enemy, over one or more waves. Activate records an end
 * time for IsActive and hands a fixed-step enumerator to the shared fixed-update controller, which
 * spaces waves and shots by adding up Time.fixedDeltaTime. Init must run first so the level and
 * unit are stored and the beam pool exists. Each beam gets its level-scaled damage, hit count and
 * hit delay before its own Init.
 */
using UnityEngine;
using System.Collections;

public class BeamFS : FriendshipSkillBase
{
    public float PercentageOfUnitAttack;
    public float PercentGainPerLvl;
    public float AngleOffset;
    public float Radius = 40;
    public bool Direct;
    public int NumberOfHitsPerShot = 3;
    public int NumberOfShots = 8;
    public float DelayBetweenHits = 0.05f;
    public float DelayBetweenShots;
    public bool ActivateOthersFS;
    public int NumberOfWaves = 1;
    public float DelayBetweenWaves = 0.5f;
    public BeamProjectileEntity BeamSpritePrefab;

    private float _activeTillTime;

    public override string GetDescription(int skillLvl)
    {
        if (Direct)
        {
            // The percent is the base plus the per-level gain from level 2 on, and the '%' format
            // multiplies by 100: 0.5 + 0.1 × (3 − 1) = 0.7 shows as "70%".
            return "Aims a concentrated beam of light at random enemy, damaging all enemies in its path. Deals " + (PercentageOfUnitAttack + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage " + NumberOfWaves * NumberOfHitsPerShot + " times.";
        }
        return "Emits " + NumberOfShots + " beams of energy searing everything in its path. Deals " + (PercentageOfUnitAttack + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage " + NumberOfWaves * NumberOfHitsPerShot + " times.";
    }

    public override bool IsActive { get { return Time.time < _activeTillTime; } }

    public override void Activate()
    {
        base.Activate();
        // This is the expected run time plus half a second. With the defaults (1 wave, 3 hits,
        // 0.05 s) it is 0 + 0.15 + 0.5 = 0.65 s.
        _activeTillTime = Time.time + (NumberOfWaves - 1) * DelayBetweenWaves + (NumberOfWaves * NumberOfHitsPerShot) * DelayBetweenHits + 0.5f;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateFixedUpdate());
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        // The pool holds one beam per shot per wave, which is 8 with the defaults.
        ObjectPoolManager.CreatePool(BeamSpritePrefab.gameObject, NumberOfShots * NumberOfWaves, false);
    }

    private IEnumerator ActivateFixedUpdate()
    {
        // The shots are spread evenly around a full circle, 45° apart for the default 8. In Direct
        // mode the angle is recomputed for each shot, so this step has no effect there.
        float angleIncrements = 360f / NumberOfShots;
        UnitEntity target = null;
        if (Direct)
        {
            float enemyTargetDistSqr = float.PositiveInfinity;
            UnitEntity[] enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex));
            for (int i = 0; i < enemyUnits.Length; ++i)
            {
                if (enemyUnits[i] != null)
                {
                    // The score is the squared centre distance minus the enemy's squared radius,
                    // and the smallest score wins. The target is chosen once here and kept for
                    // every wave.
                    var distSqr = (_unitEntity.transform.position - enemyUnits[i].transform.position).sqrMagnitude - enemyUnits[i].Radius * enemyUnits[i].Radius;
                    if (distSqr < enemyTargetDistSqr)
                    {
                        target = enemyUnits[i];
                        enemyTargetDistSqr = distSqr;
                    }
                }
            }
        }
        for (int waveNum = 0; waveNum < NumberOfWaves; ++waveNum)
        {
            if (waveNum > 0)
            {
                float t = 0;
                // The loop waits whole fixed steps until more than DelayBetweenWaves has added up,
                // so each wait lasts at least one step.
                while (t <= DelayBetweenWaves)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }

            // Unity's overloaded null check also catches an owning unit that has been destroyed,
            // which stops further waves.
            if (_unitEntity == null)
            {
                break;
            }

            if (ActivateSkillSfx != null)
            {
                tk2dUIAudioManager.Instance.Play(ActivateSkillSfx);
            }
            float angle = AngleOffset;
            for (int bulletNum = 0; bulletNum < NumberOfShots; ++bulletNum)
            {
                if (Direct)
                {
                    // A lost target ends the whole skill, not just this wave.
                    if (target == null)
                        yield break;
                    Vector2 targetDir = target.transform.position - _unitEntity.transform.position;
                    // Vector2.Angle is unsigned (0–180°) and measured from up. Euler Z turns
                    // counter-clockwise, so a target to the right needs the negative angle.
                    angle = Vector2.Angle(targetDir, Vector2.up);
                    if (targetDir.x > 0)
                    {
                        angle *= -1;
                    }
                }

                GameObject go = ObjectPoolManager.InstantiateGO(BeamSpritePrefab.gameObject, _unitEntity.transform.position, Quaternion.Euler(0, 0, angle));
                BeamProjectileEntity beam = go.GetComponent<BeamProjectileEntity>();

                if (OnInitialiseFSProjectile != null)
                {
                    OnInitialiseFSProjectile(beam);
                }

                beam.PercentOfUnitAtk = PercentageOfUnitAttack + PercentGainPerLvl * (_skillLvl - 1);
                beam.NumberOfHits = NumberOfHitsPerShot;
                beam.DelayBetwHits = DelayBetweenHits;
                beam.ActivateOthersFS = ActivateOthersFS;
                // Init is called only after the damage, hit and delay fields are set, so the beam
                // starts with this skill's values.
                beam.Init(_unitEntity, Radius);

                angle += angleIncrements;
                // A delay of zero or less fires every shot of a wave in the same fixed step.
                if (DelayBetweenShots > 0)
                {
                    float k = 0;
                    while (k <= DelayBetweenShots)
                    {
                        yield return null;
                        k += Time.fixedDeltaTime;
                    }
                }
            }
        }
    }
}

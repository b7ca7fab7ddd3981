/*
 * Launches pairs of curved glaive projectiles from the owning unit toward one chosen enemy, one
 * pair per wave. Init seeds a per-unit random generator and pools two projectiles per wave.
 * Activate registers a fixed-step enumerator that uses that generator to pick a target, then for
 * each wave fires two glaives mirrored at plus and minus AngleFromCenter around the target
 * direction. Waves are spaced by adding up Time.fixedDeltaTime.
 */
using UnityEngine;
using System.Collections;

public class BezierGlaivesFS : FriendshipSkillBase
{
    public float Speed;
    public float PercentageOfUnitAttack;
    public float PercentGainPerLvl;
    public float TorqueGain;
    public float MaxTorque;
    public float Scale = 1f;
    public int NumberOfWaves = 1;
    public float DelayBetweenWaves = 0.5f;
    public float AngleFromCenter;
    public BezierWaveProjectileEntity BezierWaveSpritePrefab;

    private float _activeTillTime;
    private UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return "Shoots " + NumberOfWaves * 2 + " glaives on curved trajectories each dealing " + (PercentageOfUnitAttack + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage to all enemies in their path.";
    }

    public override bool IsActive { get { return Time.time < _activeTillTime; } }

    public override void Activate()
    {
        base.Activate();
        // This is a short interim end time. The enumerator replaces it with the full duration once
        // it starts running.
        _activeTillTime = Time.time + 0.5f;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        ObjectPoolManager.CreatePool(BezierWaveSpritePrefab.gameObject, 2 * NumberOfWaves, false);
        // The seed combines the unit index with the game setup seed, so the same setup and unit
        // draw the same sequence of targets.
        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
    }

    IEnumerator ActivateCoroutine()
    {
        // The skill ends one second after the last wave fires: 3 waves spaced 0.5 s apart give 2 ×
        // 0.5 + 1 = 2 s.
        _activeTillTime = Time.time + (NumberOfWaves - 1) * DelayBetweenWaves + 1f;

        UnitEntity target = null;
        int opposingTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
        UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeam);
        if (targets.Length > 0)
        {
            // The array may hold null entries, and the retry loop below replaces a null pick.
            target = targets[_random.Range(0, targets.Length)];
        }

        // Pick an enemy unit sufficently far away
        for (int i = 0; i < 50 && targets.Length > 0 && (target == null || (target.transform.position - _unitEntity.transform.position).magnitude < 375); ++i)
        {
            // A null pick is simply drawn again. Otherwise a new draw replaces the current target
            // only if it is farther away. After 50 tries the farthest enemy drawn is kept, even if
            // it is still within 375 units.
            if (target == null)
            {
                target = targets[_random.Range(0, targets.Length)];
            }
            else
            {
                // If we already found one, look for a new one that is further away.
                UnitEntity newTarget = targets[_random.Range(0, targets.Length)];
                if (newTarget != null)
                {
                    if ((newTarget.transform.position - _unitEntity.transform.position).magnitude > (target.transform.position - _unitEntity.transform.position).magnitude)
                    {
                        target = newTarget;
                    }
                }
            }
        }

        for (int waveNum = 0; waveNum < NumberOfWaves; ++waveNum)
        {
            if (waveNum > 0)
            {
                float t = 0;
                while (t <= DelayBetweenWaves)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }

            if (_unitEntity == null)
            {
                break;
            }

            // The target stays the same for all waves, so once it is gone the remaining waves are
            // skipped.
            if (target == null)
            {
                yield break;
            }

            if (ActivateSkillSfx != null)
            {
                tk2dUIAudioManager.Instance.Play(ActivateSkillSfx);
            }

            Vector2 targetDir = target.transform.position - _unitEntity.transform.position;
            Vector3 targetDirNormalised = targetDir.normalized;
            // The angle is unsigned and measured from up. It is negated for targets to the right
            // because Euler Z rotation turns counter-clockwise.
            float angle = Vector2.Angle(targetDir, Vector2.up);
            if (targetDir.x > 0)
            {
                angle *= -1;
            }
            // The launch direction is the target direction turned by +AngleFromCenter about Z, and
            // the sprite rotation gets the same offset. With AngleFromCenter 30 and a target
            // straight up, the two glaives start at +30° and −30°.
            Vector2 facing = Quaternion.AngleAxis(AngleFromCenter, Vector3.forward) * (targetDirNormalised);
            GameObject go1 = ObjectPoolManager.InstantiateGO(BezierWaveSpritePrefab.gameObject, _unitEntity.transform.position, Quaternion.Euler(0, 0, angle + AngleFromCenter));
            BezierWaveProjectileEntity bezierWave1 = go1.GetComponent<BezierWaveProjectileEntity>();

            if (OnInitialiseFSProjectile != null)
            {
                OnInitialiseFSProjectile(bezierWave1);
            }

            bezierWave1.Init(_unitEntity, target, facing, Speed, PercentageOfUnitAttack + (_skillLvl - 1) * PercentGainPerLvl, TorqueGain, MaxTorque, Scale);

            // The second glaive mirrors the first by using the negated offset for both its
            // direction and its sprite rotation.
            facing = Quaternion.AngleAxis(-AngleFromCenter, Vector3.forward) * (targetDirNormalised);
            GameObject go2 = ObjectPoolManager.InstantiateGO(BezierWaveSpritePrefab.gameObject, _unitEntity.transform.position, Quaternion.Euler(0, 0, angle - AngleFromCenter));
            BezierWaveProjectileEntity bezierWave2 = go2.GetComponent<BezierWaveProjectileEntity>();

            if (OnInitialiseFSProjectile != null)
            {
                OnInitialiseFSProjectile(bezierWave2);
            }
            bezierWave2.Init(_unitEntity, target, facing, Speed, PercentageOfUnitAttack + (_skillLvl - 1) * PercentGainPerLvl, TorqueGain, MaxTorque, Scale);
        }
    }
}

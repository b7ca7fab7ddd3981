/*
 * Fires several light waves outward from the caster in randomly jittered, evenly spread
 * directions, dealing damage derived from one chosen stat. Init and Activate prepare the object
 * pools and a seeded random source, and Activate hands the firing to a coroutine run by the
 * fixed-update controller. The coroutine turns the stat into a multiple of TotalAtk, plays a song
 * particle, fires the shots a short delay apart, then polls until every wave it spawned is
 * inactive. Only then does it call Deactivate and restore input, so input stays locked for the
 * whole attack.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class PurgingSongSS : SpecialSkillBase
{
    public AttributeEnum Attribute;
    public float DamagePerStat = 10f;

    public BezierWaveProjectileEntity BezierWavePrefab;
    public ParticleSystem SongPS;

    public int NumShots = 5;
    public int ShotsGainPerLvl = 1;
    public float Scale = 1f;

    /// <summary>
    /// Seeded from the unit index plus the match seed, so for the same seed and unit the per-shot
    /// angles are drawn the same way.
    /// </summary>
    UnityRandom _random;
    float _percentOfUnitAtk;
    /// <summary>
    /// Every wave fired by the current activation, polled to find out when all have finished.
    /// </summary>
    List<BezierWaveProjectileEntity> _activeEntities = new List<BezierWaveProjectileEntity>(10);

    public override string GetDescription(int skillLvl)
    {
        return "Fires " + (NumShots + ShotsGainPerLvl * (skillLvl - 1)).ToString() + " crescents of pure light that surge in random directions, damaging enemies based on " +
               (DamagePerStat * 100f).ToString("0.##") + "% of this unit's " + Attribute.ToString() + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        ObjectPoolManager.CreatePool(BezierWavePrefab.gameObject, NumShots + ShotsGainPerLvl * (skillLvl - 1), false);
        ObjectPoolManager.CreatePool(SongPS.gameObject, 1, false);
        _random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
    }

    public override void Activate()
    {
        base.Activate();
        ObjectPoolManager.CreatePool(BezierWavePrefab.gameObject, NumShots + ShotsGainPerLvl * (_skillLvl - 1), false);
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    IEnumerator ActivateCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        // If Attribute matches none of the four cases, dmg stays 0 and the waves carry a zero
        // multiple.
        int dmg = 0;

        if (Attribute == AttributeEnum.ATK)
        {
            dmg = Mathf.FloorToInt(_unitEntity.TotalAtk * DamagePerStat);
        }
        else if (Attribute == AttributeEnum.HP)
        {
            dmg = Mathf.FloorToInt(_unitEntity.TotalHp * DamagePerStat);
        }
        else if (Attribute == AttributeEnum.REC)
        {
            dmg = Mathf.FloorToInt(_unitEntity.TotalRec * DamagePerStat);
        }
        else if (Attribute == AttributeEnum.SPD)
        {
            dmg = Mathf.FloorToInt(_unitEntity.TotalSpd * DamagePerStat);
        }

        // Waves take damage as a multiple of ATK, so a stat-based value is converted: TotalHp 1000
        // with DamagePerStat 0.5 gives dmg 500, and with TotalAtk 250 the multiple is 2.0.
        _percentOfUnitAtk = (float)dmg / _unitEntity.TotalAtk;

        // Placed 0.1 further along z than the caster.
        GameObject songGO = ObjectPoolManager.InstantiateGO(SongPS.gameObject, new Vector3(_unitEntity.transform.position.x, _unitEntity.transform.position.y, _unitEntity.transform.position.z + 0.1f), Quaternion.identity);

        ParticleSystem song = songGO.GetComponent<ParticleSystem>();
        song.Play();

        int totalShots = NumShots + ShotsGainPerLvl * (_skillLvl - 1);

        float[] angles = new float[totalShots];

        for (int i = 0; i < totalShots; ++i)
        {
            // Splits the circle into equal sectors and picks one angle inside each: 5 shots give
            // sectors of 72°, so shot 2 lands between 144° and 216°. The spread stays even while
            // the directions still vary.
            angles[i] = _random.Range((i) * 360f / totalShots, (i + 1) * 360f / totalShots);
        }

        // The bag only changes the order the sector angles are fired in; it uses
        // UnityRandom.Instance, not the seeded _random.
        URandom.ShuffleBagCollection<float> bag = UnityRandom.Instance.ShuffleBag(angles);

        for (int i = 0; i < totalShots; ++i)
        {
            float angle = bag.Next();

            // Rotating Vector3.up about z by the angle gives the travel direction, matching the z
            // rotation given to the spawned object.
            Vector2 facing = (Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up);

            GameObject go = ObjectPoolManager.InstantiateGO(BezierWavePrefab.gameObject, _unitEntity.transform.position, Quaternion.Euler(0f, 0f, angle));

            BezierWaveProjectileEntity bezierWave = go.GetComponent<BezierWaveProjectileEntity>();
            _activeEntities.Add(bezierWave);

            bezierWave.Init(_unitEntity, null, facing, 1000f, _percentOfUnitAtk, 0f, 0f, Scale);

            float t = 0f;

            // Counts in fixed steps: with a 0.02 s step, t reaches 0.02 (still ≤ 0.02) and then
            // 0.04, so each shot waits two steps.
            while (t <= 0.02f)
            {
                yield return Utility.WaitForFixedUpdate;
                t += Time.fixedDeltaTime;
            }
        }

        song.Stop();
        ObjectPoolManager.RecycleToPool(song.gameObject);

        bool anyStrikesActive = true;
        // The loop always yields at least once, then ends on the first pass that finds no active
        // wave.
        while (anyStrikesActive)
        {
            anyStrikesActive = false;

            for (int i = 0; i < _activeEntities.Count; ++i)
            {
                if (_activeEntities[i].gameObject.activeSelf)
                {
                    anyStrikesActive = true;
                    break;
                }
            }

            yield return Utility.WaitForFixedUpdate;
        }

        Deactivate();
        // Cleared after Deactivate so the next activation starts with an empty list.
        _activeEntities.Clear();

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }
}

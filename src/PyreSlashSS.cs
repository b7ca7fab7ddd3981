/*
 * Fires a level-dependent number of flame waves from the caster in randomly jittered, evenly
 * spread directions, each dealing half of ATK. Activate starts a coroutine on the fixed-update
 * controller that disables input, spreads the shot angles over equal sectors, shuffles their
 * firing order and spawns the waves a short delay apart. It then polls until every spawned wave is
 * inactive before it calls Deactivate and turns input back on.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class PyreSlashSS : SpecialSkillBase
{
    public BezierWaveProjectileEntity BezierWavePrefab;

    public int BaseFlameArcs = 1;
    public int ArcsGainPerLvl = 1;
    public float Scale = 1f;

    UnityRandom _random;
    /// <summary>
    /// Holds the waves fired by the current activation, so the coroutine knows when all of them are
    /// gone.
    /// </summary>
    List<BezierWaveProjectileEntity> _activeEntities = new List<BezierWaveProjectileEntity>(10);

    public override string GetDescription(int skillLvl)
    {
        return "Fires " + (BaseFlameArcs + ArcsGainPerLvl * (skillLvl - 1)) + " crescents of flame that surge in random directions, damaging enemies for 50% of ATK.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        // The pool is sized to this level's arc count, one pooled object per arc.
        ObjectPoolManager.CreatePool(BezierWavePrefab.gameObject, BaseFlameArcs + ArcsGainPerLvl * (_skillLvl - 1), false);
        // Seeded from the unit index plus the match seed, so the sector angles repeat for the same
        // seed and unit.
        _random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    IEnumerator ActivateCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        int totalFlameArcs = BaseFlameArcs + ArcsGainPerLvl * (_skillLvl - 1);

        float[] angles = new float[totalFlameArcs];

        for (int i = 0; i < totalFlameArcs; ++i)
        {
            // One angle is drawn inside each equal sector: 3 arcs give 0–120°, 120–240° and
            // 240–360°.
            angles[i] = _random.Range((i) * 360f / totalFlameArcs, (i + 1) * 360f / totalFlameArcs);
        }

        // Shuffling only reorders the angles; it draws from UnityRandom.Instance rather than
        // _random.
        URandom.ShuffleBagCollection<float> bag = UnityRandom.Instance.ShuffleBag(angles);

        for (int i = 0; i < totalFlameArcs; ++i)
        {
            float angle = bag.Next();

            Vector2 facing = (Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up);

            GameObject go = ObjectPoolManager.InstantiateGO(BezierWavePrefab.gameObject, _unitEntity.transform.position, Quaternion.Euler(0f, 0f, angle));
            BezierWaveProjectileEntity bezierWave = go.GetComponent<BezierWaveProjectileEntity>();
            _activeEntities.Add(bezierWave);
            // The fifth argument is the fixed 0.5 that the description reports as 50% of ATK.
            bezierWave.Init(_unitEntity, null, facing, 1000f, 0.5f, 0f, 0f, Scale);

            float t = 0f;

            // Each yield adds one fixedDeltaTime, so with a 0.02 s step, t goes 0.02 then 0.04 and
            // the wait ends after two yields.
            while (t <= 0.03f)
            {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }

        bool anyStrikesActive = true;
        // Polls once per yield until no spawned wave's GameObject is active; at least one yield
        // always happens.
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

            yield return null;
        }

        Deactivate();
        _activeEntities.Clear();

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }
}

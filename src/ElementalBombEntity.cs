/*
 * Runs a timed elemental bomb: beam particles in the element colour, then a burst sized to a
 * radius, a wave spawned at the originator, a hit effect, and one delivery of a damage object the
 * caller has already built. Init stores the inputs and queues ActivateCoroutine on the fixed-step
 * controller, which drives the whole sequence and returns the object to the pool after the burst
 * particles' duration.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ElementalBombEntity : SolvaraMonoBehaviour
{
    public AbilityHitEffect HitEffectPrefab;
    public ParticleSystem[] BeamParticleSys;
    public ParticleSystem BombParticleSys;
    public WaveProjectileEntity WaveProjectilePrefab;

    protected UnitEntity _originator;
    protected DamageObject _dmgObj;
    /// <summary>
    /// Used by the debug outline and the burst sizing; Init overwrites it.
    /// </summary>
    private float _radius = 125;

    public void Init(UnitEntity originator, float radius, DamageObject dmgObj)
    {
        _originator = originator;
        _dmgObj = dmgObj;
        _radius = radius;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    IEnumerator ActivateCoroutine() {
        yield return null;
        if (Debug.isDebugBuild) {
            // In debug builds, draws for one second the square inscribed in a circle of this
            // radius; 125 gives a half-side of about 88.4.
            float boxRadius = _radius * 0.707f;
            Debug.DrawLine(transform.position + new Vector3(-boxRadius, boxRadius, 0), transform.position + new Vector3(boxRadius, boxRadius, 0), Color.white, 1f);
            Debug.DrawLine(transform.position + new Vector3(boxRadius, boxRadius, 0), transform.position + new Vector3(boxRadius, -boxRadius, 0), Color.white, 1f);
            Debug.DrawLine(transform.position + new Vector3(boxRadius, -boxRadius, 0), transform.position + new Vector3(-boxRadius, -boxRadius, 0), Color.white, 1f);
            Debug.DrawLine(transform.position + new Vector3(-boxRadius, -boxRadius, 0), transform.position + new Vector3(-boxRadius, boxRadius, 0), Color.white, 1f);
        }
        for (int i = 0; i < BeamParticleSys.Length; i++) {
            BeamParticleSys[i].startColor = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
            BeamParticleSys[i].Play();
        }
        float t = 0;
        // The first beam system's duration sets the wait for all beams, so the array needs at
        // least one entry.
        while (t <= BeamParticleSys[0].duration) {
            yield return null;
            t += Time.fixedDeltaTime;
        }
        // The burst scale uses the same 0.707 factor and startSize is twice the radius; a radius
        // of 125 gives about 88.4 and 250.
        BombParticleSys.transform.localScale = new Vector3(_radius * 0.707f, _radius * 0.707f, 1f);
        BombParticleSys.startSize = _radius * 2f;
        BombParticleSys.startColor = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
        BombParticleSys.Play(true);

        GameObject waveGO = ObjectPoolManager.InstantiateGO(WaveProjectilePrefab.gameObject, _originator.transform.position, Quaternion.identity);
        WaveProjectileEntity waveSprite = waveGO.GetComponent<WaveProjectileEntity>();
        // The wave's size argument is the radius over 40, 3.125 for a radius of 125.
        waveSprite.Init(_originator, _radius / 40f, 0.3f, false);

        GameObject go = ObjectPoolManager.InstantiateGO(HitEffectPrefab.gameObject);
        AbilityHitEffect hitEffect = go.GetComponent<AbilityHitEffect>();
        hitEffect.Activate(transform.position, _originator.AssignedUnitData.Elem, _radius / 2f);
        // Damage lands once, in the same step as the burst, independent of what the particles
        // cover.
        _originator.DealDamageToTargetInDmgObj(_dmgObj);
        t = 0;
        while (t <= BombParticleSys.duration) {
            yield return null;
            t += Time.fixedDeltaTime;
        }
        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

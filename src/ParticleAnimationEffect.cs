/*
 * Pooled effect that plays its particle system on activation, then stops it and recycles the
 * object after Duration seconds.
 */
using UnityEngine;
using System.Collections;

public class ParticleAnimationEffect : PooledAnimationEffect
{
    public ParticleSystem ParticleSys;

    public override void Activate()
    {
        ParticleSys.Play();

        StartCoroutine(RecycleToPoolCoroutine());
    }

    IEnumerator RecycleToPoolCoroutine()
    {
        yield return new WaitForSeconds(Duration);

        ParticleSys.Stop();

        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

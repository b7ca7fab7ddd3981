using UnityEngine;

/// <summary>
/// Blood drops shown over a unit when a bleed lands; returns to the pool after Duration.
/// </summary>
public class BleedEffect : PooledAnimationEffect
{
    public ParticleSystem ParticleSys;

    public override void Activate()
    {
        if (ParticleSys != null) ParticleSys.Play();
        base.Activate();
    }
}

using UnityEngine;

/// <summary>
/// Flash played where an ability hits: element-coloured, sized to the given radius, then pooled.
/// </summary>
public class AbilityHitEffect : SolvaraMonoBehaviour
{
    public ParticleSystem ParticleSys;
    public float Duration = 0.5f;

    public void Activate(Vector3 position, ElementEnum element, float radius)
    {
        // Drawn in front of the units.
        transform.position = new Vector3(position.x, position.y, -5f);
        if (ParticleSys != null)
        {
            ParticleSys.startColor = SolvaraColor.GetElementColor1(element);
            ParticleSys.startSize = radius;
            ParticleSys.Play();
        }
        ObjectPoolManager.RecycleToPool(gameObject, Duration);
    }
}

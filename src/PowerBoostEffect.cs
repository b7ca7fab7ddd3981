/*
 * Shows an aura in the given colour around a unit, scaled to the unit's radius, and recycles the
 * object when the aura's duration ends.
 */
using UnityEngine;
using System.Collections;

public class PowerBoostEffect : MonoBehaviour
{
    public ParticleSystem AuraParticleSys;

    public Coroutine Play(UnitEntity unit, Color auraColour)
    {
        AuraParticleSys.startColor = auraColour;

        // A radius of 65 gives scale 1 and particle size 75; a radius of 130 gives scale 2 and
        // size 150. The clamp keeps the size between 75 and 150 for any radius.
        float unitEntityRadiusScale = unit.Radius / 65f;

        AuraParticleSys.transform.localScale = new Vector3(unitEntityRadiusScale, unitEntityRadiusScale, 1.0f);

        AuraParticleSys.startSize = 75.0f * Mathf.Clamp(unitEntityRadiusScale, 1f, 2f);

        return StartCoroutine(PlayCoroutine());
    }

    IEnumerator PlayCoroutine()
    {
        AuraParticleSys.Play();

        yield return new WaitForSeconds(AuraParticleSys.duration);

        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

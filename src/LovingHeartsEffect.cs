/*
 * Plays every sky-ray system, then starts the sparkly hearts once 70% of the first ray's duration
 * has passed. The object is recycled one second after the hearts' duration. SkyRayParticleSys
 * needs at least one entry, since its first element sets the first wait.
 */
using UnityEngine;
using System.Collections;

public class LovingHeartsEffect : MonoBehaviour
{
    public ParticleSystem[] SkyRayParticleSys;
    public ParticleSystem SparklyHeartParticleSys;

    public Coroutine Play()
    {
        return StartCoroutine(PlayCoroutine());
    }

    IEnumerator PlayCoroutine()
    {
        for (int i = 0; i < SkyRayParticleSys.Length; i++)
            SkyRayParticleSys[i].Play();

        yield return new WaitForSeconds(SkyRayParticleSys[0].duration * 0.7f);

        SparklyHeartParticleSys.Play();

        yield return new WaitForSeconds(SparklyHeartParticleSys.duration + 1f);

        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

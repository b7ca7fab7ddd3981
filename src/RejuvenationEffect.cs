/*
 * Plays a team heal glow. A big glow rises 300 units; near the end of its duration, one small glow
 * per live teammate of the unit flies to that teammate. A second later each small glow stops and a
 * sparkle plays at that teammate. IsRunning is true from Play until the object is recycled, about
 * two seconds after the team stage starts.
 */
using UnityEngine;
using System.Collections;
using System;

public class RejuvenationEffect : MonoBehaviour
{
    public ParticleSystem BigGlowParticleSys;
    public ParticleSystem[] SmallGlowParticleSys;
    public ParticleSystem[] SparklyParticleSys;

    [NonSerialized]
    public bool IsRunning = false;

    public Coroutine Play(UnitEntity unit)
    {
        IsRunning = true;

        // The glow transforms are reset to the origin because the pooled object keeps the
        // positions of its last tweens.
        BigGlowParticleSys.transform.localPosition = Vector3.zero;

        for (int i = 0; i < SmallGlowParticleSys.Length; i++)
            SmallGlowParticleSys[i].transform.localPosition = Vector3.zero;

        return StartCoroutine(PlayCoroutine(unit));
    }

    IEnumerator PlayCoroutine(UnitEntity unit)
    {
        BigGlowParticleSys.Play();

        Go.to(BigGlowParticleSys.transform, 0.8f, new TweenConfig().position(new Vector3(0f, 300f, 0f), true));

        yield return new WaitForSeconds(BigGlowParticleSys.duration * 0.9f);

        UnitEntity[] userUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unit.TeamIndex);

        for (int i = 0; i < userUnits.Length; i++)
        {
            if (userUnits[i] != null)
            {
                // The small-glow and sparkle arrays are indexed by team slot, so each needs at
                // least as many entries as the team array.
                SmallGlowParticleSys[i].Play();

                Go.to(SmallGlowParticleSys[i].transform, 1f, new TweenConfig().position(userUnits[i].transform.position).setEaseType(EaseType.CubicInOut));
            }
        }

        yield return new WaitForSeconds(1f);

        for (int i = 0; i < userUnits.Length; i++)
        {
            if (userUnits[i] != null)
            {
                SmallGlowParticleSys[i].Stop();

                // Uses the teammate's position one second after the glow left, so the sparkle
                // lands where the unit is now.
                SparklyParticleSys[i].transform.position = userUnits[i].transform.position;
                SparklyParticleSys[i].Play();
            }
        }

        yield return new WaitForSeconds(1f);

        IsRunning = false;

        ObjectPoolManager.RecycleToPool(gameObject);
    }

}

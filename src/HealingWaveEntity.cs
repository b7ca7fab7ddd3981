/*
 * Plays the healing particles on a target and shows a floating text toast of the heal amount at
 * the target's position.
 */
using UnityEngine;

public class HealingWaveEntity : SolvaraMonoBehaviour
{
    public ParticleSystem SkyRayParticleSys;
    public ParticleSystem SparklyParticleSys;
    public static float AnimationDuration = 0.7f;

    [System.NonSerialized]
    protected UnitEntity _target;
    protected int _healingAmt;

    public void Init(UnitEntity target, int healingAmt, Color? auraColour = null)
    {
        _target = target;
        _healingAmt = healingAmt;
        // Without a colour the sky-ray keeps its existing start colour.
        if (auraColour != null) {
            SkyRayParticleSys.startColor = (Color)auraColour;
        }
        SkyRayParticleSys.Play();
        SparklyParticleSys.Play();
        SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast((Vector2)_target.transform.position, _healingAmt.ToString());
    }
}

/*
 * Attaches a fumes effect to the caster. Activate parents it to the unit at a 0.1 z offset, plays
 * the particles and flashes the frame sprite to 0.9 alpha in 0.3 s. The sprite then goes back to
 * clear in 0.7 s after a 0.3 s delay. Deactivate is scheduled after the particles' duration; it
 * stops the particles and recycles the object after another full duration, letting live particles
 * finish. CasterUnit must be set before Activate.
 */
using UnityEngine;

public class ToxicFumesEffect : BaseAnimationEffect
{
    [SerializeField] private ParticleSystem _fumesPS;

    [SerializeField] private tk2dSprite _frameSprite;

    public UnitEntity CasterUnit { get; set; }

    public override void Activate()
    {
        transform.parent = CasterUnit.transform;

        transform.localPosition = new Vector3(0f, 0f, 0.1f);

        if (_fumesPS)
            _fumesPS.Play();


        if (_frameSprite)
        {
            Color startingColor = _frameSprite.color;

            startingColor.a = 0.9f;

            Go.to(_frameSprite, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(startingColor)).setEaseType(EaseType.QuadIn).onComplete(a =>
            {
                // The closure's copy of the colour is reused with zero alpha for the fade back to
                // clear.
                startingColor.a = 0f;

                Go.to(_frameSprite, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(startingColor)).setDelay(0.3f).setEaseType(EaseType.QuadOut));
            }));
        }

		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(_fumesPS.duration, delegate {
			Deactivate();
        }));
    }

    public override void Deactivate()
    {
        if (_fumesPS) _fumesPS.Stop();

		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(_fumesPS.duration, delegate {
			ObjectPoolManager.RecycleToPool(gameObject);
        }));
    }
}

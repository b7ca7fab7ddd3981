/*
 * Plays a heal effect that flies from healer to target. Play lays out the amount label and heart
 * icon, tints the main particles by the healer's element, then queues PlayCoroutine on the
 * fixed-update controller. The coroutine moves the effect onto the target over about 0.7 s and
 * fires the travel callback. It then fades the label in, floats it 50 units up, fades it out and
 * returns the object to the pool. When the target is null or destroyed, the travel stage is
 * skipped and the label shows at the healer's position.
 */
using System.Collections;
using UnityEngine;
using System;


public class HealTargetEffect : SolvaraMonoBehaviour
{
    public ParticleSystem MainPS;
    public ParticleSystem BurstPS;
    public GameObject HealAmtNodeGO;
    public Transform HealAmtNodeTransform;
    public tk2dTextMesh HealAmtText;
    public tk2dSprite HeartSprite;

    public void Play(UnitEntity from, UnitEntity to, int healAmt, Action onTravelComplete)
    {
        transform.localPosition = from.transform.localPosition;

        // The label node is reset so the 50-unit rise always starts from the effect's origin, even
        // after an earlier play of this pooled object.
        HealAmtNodeTransform.localPosition = Vector3.zero;

        // Realign collection pos;
        Vector3 pos = HeartSprite.transform.localPosition;

        HealAmtText.text = healAmt.ToString();

        // The heart sits right of centre by the text's half-width, and the text shifts left by
        // half the heart's scaled width, so the pair stays roughly centred for any number of
        // digits.
        pos.x = HealAmtText.GetEstimatedMeshBoundsForString(HealAmtText.text).extents.x;

        HeartSprite.transform.localPosition = pos;

        pos = HealAmtText.transform.localPosition;

        pos.x = -(HeartSprite.GetCurrentSpriteDef().boundsData[1].x * HeartSprite.scale.x) / 2.0f;

        HealAmtText.transform.localPosition = pos;

        // Set main particles color
        MainPS.startColor = SolvaraColor.GetElementColor2(from.AssignedUnitData.Elem);


        // Hidden until the travel stage ends, so the amount only appears once the effect has
        // reached the target.
        HealAmtNodeGO.SetActive(false);

        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(PlayCoroutine(from, to, onTravelComplete));
    }

    IEnumerator PlayCoroutine(UnitEntity from, UnitEntity to, Action onTravelComplete)
    {
        float t = 0f;

        if (to)
        {
            MainPS.Play();

            Go.to(transform, 0.7f, new TweenConfig().localPosition(to.transform.localPosition).setEaseType(EaseType.CubicInOut));

            while (t <= 0.7f)
            {
                yield return Utility.WaitForFixedUpdate;

                t += Time.fixedDeltaTime;
            }
        }

        // The callback runs once travel is over; with no target it runs at once.
        if (onTravelComplete != null)
            onTravelComplete();

        if (to)
            MainPS.Stop();

        HealAmtNodeGO.SetActive(true);

        // Fade In HealAmount
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(HealAmtNodeGO, 0.3f, 0f, 1f);

        BurstPS.Play();

        Go.to(HealAmtNodeTransform, 1f, new TweenConfig().localPosition(new Vector3(0f, 50f, 0f)).setEaseType(EaseType.CubicInOut));

        t = 0f;

        while (t <= 0.7f)
        {
            yield return Utility.WaitForFixedUpdate;

            t += Time.fixedDeltaTime;
        }

        // Fade Out HealAmount
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(HealAmtNodeGO, 0.3f, 0f);

        // The recycle comes after the 0.3 s fade-out wait, so the label is gone before the object
        // returns to the pool.
        t = 0f;

        while (t <= 0.3f)
        {
            yield return Utility.WaitForFixedUpdate;

            t += Time.fixedDeltaTime;
        }

        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

/*
 * Coroutine that shows a floating heal number next to a heart. It centres the pair, fades them in,
 * and drifts the node 50 units up from its current position over 1 s. It starts the fade-out at
 * 0.7 s and recycles the object after 1 s in total. HealAmtText.text must be set before it runs,
 * since the layout is measured from the current text.
 */
using UnityEngine;
using System.Collections;


public class HealToastText : SolvaraMonoBehaviour
{
    public GameObject HealAmtNodeGO;
    public Transform HealAmtNodeTransform;
    public tk2dTextMesh HealAmtText;
    public tk2dSprite HeartSprite;

    public IEnumerator PlayCoroutine()
    {
        // Realign collection pos;
        Vector3 pos = HeartSprite.transform.localPosition;

        // The heart moves right by the text's half-width, and the text moves left by half the
        // heart's scaled width, keeping the pair centred.
        pos.x = HealAmtText.GetEstimatedMeshBoundsForString(HealAmtText.text).extents.x;

        HeartSprite.transform.localPosition = pos;

        pos = HealAmtText.transform.localPosition;

        pos.x = -(HeartSprite.GetCurrentSpriteDef().boundsData[1].x * HeartSprite.scale.x) / 2.0f;

        HealAmtText.transform.localPosition = pos;

        HealAmtNodeGO.SetActive(true);

        // Fade In HealAmount
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(HealAmtNodeGO, 0.3f, 0f, 1f);

        Go.to(HealAmtNodeTransform, 1f, new TweenConfig().position(new Vector3(0f, 50f, 0f), true).setEaseType(EaseType.CubicInOut));

        yield return new WaitForSeconds(0.7f);

        // Fade Out HealAmount
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(HealAmtNodeGO, 0.3f, 0f);

        yield return new WaitForSeconds(0.3f);

        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

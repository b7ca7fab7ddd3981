using UnityEngine;
using System.Collections;

/// <summary>
/// Plays a strike animation and applies a damage object prepared by the caller once it has grown.
/// </summary>
public class StrikeEntity : SolvaraMonoBehaviour {

    public tk2dSlicedSprite StrikeBtmSprite;
    public GameObject StrikeGO;

    protected UnitEntity _originator;
    protected DamageObject _dmgObj;

    private void OnEnable() {
        StrikeGO.SetActive(false);
        StrikeGO.transform.localScale = Vector3.one;
    }

    public void Init(UnitEntity originator, DamageObject dmgObj) {
        _originator = originator;
        _dmgObj = dmgObj;

        StrikeBtmSprite.color = UIToastController.Instance.GetElementColor(originator.AssignedUnitData.Elem);

        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    private IEnumerator ActivateCoroutine() {

        // the strike will first animate to the correct size
        StrikeGO.transform.localPosition = new Vector3(-225, 0, 0);
        StrikeGO.SetActive(true);

        // The scale tween runs 0.25 s but damage is applied after 0.2 s, before the animation
        // fully ends.
        Go.to(StrikeGO.transform, 0.25f, new TweenConfig().scale(new Vector3(4f, 1, 1), false));

        //wait until the animation is finished
        float elapsed = 0f;
        while (elapsed < 0.2f) {
            yield return null;
            elapsed += Time.fixedDeltaTime;
        }

        // then when it's done, do the damage simultaneously and create the hit effect
        UIToastController.Instance.CreateHitEffect(_dmgObj, 125);
        _originator.DealDamageToTargetInDmgObj(_dmgObj);

        //wait a bit more then kill the effect
        elapsed = 0f;
        // Waits slightly over 0.7 s of fixed time before the object returns to the pool.
        while (elapsed <= 0.7f) {
            yield return null;
            elapsed += Time.fixedDeltaTime;
        }
        ObjectPoolManager.RecycleToPool(this.gameObject);
    }

}

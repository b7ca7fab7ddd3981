/*
 * Pooled slash that sweeps a long box across the field and deals damage to enemies inside it once
 * the sweep ends. Callers set PercentOfUnitAtk, HalfLength, Width and ActivateOthersFS before
 * Init, which sizes the collider and sprites and schedules ActivateCoroutine on the fixed-update
 * controller. During the 0.2 s grow animation OnTriggerEnter only records colliders; the coroutine
 * then processes them, fades out and recycles the object 0.7 s later.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SlashEntity : FriendshipSkillEntity {

    [System.NonSerialized]
    public float PercentOfUnitAtk;

    [System.NonSerialized]
    public float HalfLength = 350;

    [System.NonSerialized]
    public float Width = 35;

    [System.NonSerialized]
    public bool ActivateOthersFS;

    public BoxCollider BoxCollider;

    public tk2dSlicedSprite SlashBtmSprite;
    public tk2dSlicedSprite SlashTopSprite;
    public GameObject SlashGO;

    private List<Collider> _intersectedColliders = new List<Collider>(10);

    /// <summary>
    /// Runs on each reuse from the pool: hides the slash and clears the scale and hit list left by
    /// the previous use.
    /// </summary>
    private void OnEnable() {
        SlashGO.SetActive(false);
        SlashGO.transform.localScale = Vector3.one;
        _intersectedColliders.Clear();
    }

    public void Init(UnitEntity originator) {
        _originator = originator;

        SlashBtmSprite.color = UIToastController.Instance.GetElementColor(originator.AssignedUnitData.Elem);

        Vector3 boxSize = BoxCollider.size;
        // The box spans the full length, 2 × HalfLength, so 700 units with the default 350.
        boxSize.x = HalfLength * 2f;
        boxSize.y = Width;
        BoxCollider.size = boxSize;

        Vector2 slicedDim = SlashBtmSprite.dimensions;
        slicedDim.y = Width;
        SlashBtmSprite.dimensions = slicedDim;

        slicedDim = SlashTopSprite.dimensions;
        slicedDim.y = Width;
        SlashTopSprite.dimensions = slicedDim;

        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    public override void OnObjPoolRecycle() {
        _intersectedColliders.Clear();
        base.OnObjPoolRecycle();
    }

    private void OnTriggerEnter(Collider other) {
        // Entries are appended without de-duplication, so a collider that enters more than once is
        // processed once per entry.
        _intersectedColliders.Add(other);
    }

    private IEnumerator ActivateCoroutine() {

        // the slash will first fade in and animate to the correct size
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(SlashGO, 0.2f, 0f, 1f);

        Vector3 startPos = SlashGO.transform.localPosition;
        // With the default HalfLength of 350 the slash starts at x 235 and tweens to x -350 while
        // its x scale grows to 350 / 57.5, about 6.09.
        startPos.x = HalfLength - 115f;
        startPos.y = 0f;
        SlashGO.transform.localPosition = startPos;

        SlashGO.SetActive(true);

        Go.to(SlashGO.transform, 0.2f, new TweenConfig().localPosition(new Vector3(-HalfLength, 0f, startPos.z), false).scale(new Vector3(HalfLength / 57.5f, 1, 1), false).setEaseType(EaseType.QuadIn));

        //wait until the animation is finished
        float elapsed = 0f;
        // Adds Time.fixedDeltaTime per yielded step; with a 0.02 s step this takes 10 steps.
        while (elapsed < 0.2f) {
            yield return null;
            elapsed += Time.fixedDeltaTime;
        }

        // then when it's done, do the damage and play fade out animation
        for (int i = 0; i < _intersectedColliders.Count; ++i) {
            // Unity reports destroyed colliders as null, so entries whose object was removed
            // during the sweep are skipped.
            if (_intersectedColliders[i] == null) continue;
            UnitEntity unit = CoreGameManager.Instance.GetColliderEntityUnit(_intersectedColliders[i]);
            if (unit == null) continue;
            // Enemies take damage at their own position; teammates take none, and with
            // ActivateOthersFS a player teammate fires its friend skill.
            if (unit.TeamIndex != _originator.TeamIndex) {
                DamageObject dmgObj = _originator.CreateDamageObj(unit, unit.transform.position, PercentOfUnitAtk, DamageType.FS);
                if (BeforeFSDamageTarget != null) {
                    BeforeFSDamageTarget(this, dmgObj, true);
                }
                _originator.DealDamageToTargetInDmgObj(dmgObj);
                if (AfterFSDamageTarget != null) {
                    AfterFSDamageTarget(this, dmgObj, true);
                }
                CreateHitEffect(dmgObj);
            } else if (ActivateOthersFS) {
                UserUnit playerUnit = unit as UserUnit;
                if (playerUnit != null) {
                    playerUnit.ActivateFriendSkill();
                }
            }
        }

        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(SlashGO, 0.3f, 1f, 0f, null, 0.4f, true, EaseType.QuadOut);

        //wait a bit more then kill the effect
        elapsed = 0f;
        while (elapsed < 0.7f) {
            yield return null;
            elapsed += Time.fixedDeltaTime;
        }

        ObjectPoolManager.RecycleToPool(this.gameObject);
        // Cleared again after recycling so no collider references outlive this use.
        _intersectedColliders.Clear();
    }

}

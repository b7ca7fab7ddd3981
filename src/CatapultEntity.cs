/*
 * Lobs a projectile in a tweened arc to a target point, then deals area damage or triggers allied
 * skills for each collider inside a sphere that is switched on only at landing. Init stores the
 * launch settings, keeps the trigger collider off and queues ActivateCoroutine on the fixed-step
 * controller. The trigger callbacks keep _intersectedColliders current while the collider is on,
 * and the coroutine reads that list once per hit round. After the last round the sprite fades out
 * and the object returns to the pool, whose recycle hook empties the list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CatapultEntity : FriendshipSkillEntity
{
    public Transform SpriteParentAnchor;
    [System.NonSerialized]
    public bool ActivateOthersFS;

    [SerializeField]
    private SphereCollider _sphereCollider;
    private Vector3 _targetPos;
    private float _projectileRadius;
    private float _splashRadius;
    [System.NonSerialized]
    public float duration = 0.75f;
    [System.NonSerialized]
    public float PercentOfUnitAtk = 0.7f;
    [System.NonSerialized]
    public int NumberOfHits = 1;
    [System.NonSerialized]
    public float DelayBetwHits = 0.05f;
    
    List<Collider> _intersectedColliders = new List<Collider>(10);

    /// <summary>
    /// The sphere is sized to the splash radius but disabled here, so nothing enters the hit list
    /// during the flight; a splashRadius left at its default of 0 gives a zero-radius trigger.
    /// </summary>
    public virtual void Init(UnitEntity originator, Vector3 targetPos, float percentOfUnitAtk, float splashRadius = 0, float projectileRadius = 1f)
    {
        _originator = originator;
        Sprite.color = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
        _sphereCollider.radius = splashRadius;
        _sphereCollider.enabled = false;
        _projectileRadius = projectileRadius;
        PercentOfUnitAtk = percentOfUnitAtk;
        _splashRadius = splashRadius;
        _targetPos = targetPos;
        // Cleared on each launch so colliders from an earlier use of this pooled object are not
        // carried into the new flight.
        _intersectedColliders.Clear();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    public override void OnObjPoolRecycle()
    {
        _intersectedColliders.Clear();
        base.OnObjPoolRecycle();
    }

    IEnumerator ActivateCoroutine() {
        Go.to(transform, duration, new TweenConfig().localPosition(_targetPos));
        // Scale is reset before measuring so the bounds are those of the unscaled sprite; with
        // extents.x of 50 and a projectile radius of 25 the sprite is drawn at 0.5.
        Sprite.scale = Vector3.one;
        var b = Sprite.GetBounds();
        Sprite.scale = new Vector3(_projectileRadius / b.extents.x, _projectileRadius / b.extents.x, 1);
        float upHeight = 350;
        SpriteParentAnchor.localPosition = Vector3.zero;
        // Two relative moves of the anchor make the arc: up 350 over the first half with ease-out,
        // then down 350 over the second half, so the anchor ends where it started while the root
        // tween carries the projectile to the target.
        Go.to(SpriteParentAnchor, duration * 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, upHeight, 0))).setEaseType(EaseType.QuadOut));
        Go.to(SpriteParentAnchor, duration * 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, -upHeight, 0))).setEaseType(EaseType.QuadIn).setDelay(duration * 0.5f));
        // During the descent the sprite grows from projectile size to splash size; with extents 50
        // and a splash radius of 150 it reaches 3.
        var scaleTo = new Vector3(_splashRadius / b.extents.x, _splashRadius / b.extents.x, 1);
        Go.to(Sprite, duration * 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(scaleTo)).setEaseType(EaseType.CircIn).setDelay(duration * 0.5f));
        
        // A zero duration sets alpha to 0.7 at once; the next tween brings it to full opacity
        // during the descent.
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(Sprite.gameObject, 0, 0.7f, null, 0, true, EaseType.Linear);
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(Sprite.gameObject, duration * 0.5f, 1f,  null, duration * 0.5f, true, EaseType.CircIn);

        // Counts fixed steps until the flight time has passed; with 0.75 and a 0.02 step this
        // waits 38 steps.
        float t = 0;
        while (t <= duration) {
            yield return null;
            t += Time.fixedDeltaTime;
        }

        _sphereCollider.enabled = true;
        // One step lets the physics engine report overlaps through OnTriggerEnter before the list
        // is read.
        yield return null;
        for (int i = 0; i < NumberOfHits; i++)
        {
            for (int j = 0; j < _intersectedColliders.Count; j++)
            {
                Collider other = _intersectedColliders[j];
                UnitEntity unit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit(other);
                if (unit == null)
                {
                    continue;
                }
                // Allies are touched only when ActivateOthersFS is set; without it the else-if
                // fails for them and they are skipped.
                if (ActivateOthersFS && unit.TeamIndex == _originator.TeamIndex)
                {
                    UserUnit playerUnit = unit as UserUnit;
                    if (playerUnit != null)
                    {
                        playerUnit.ActivateFriendSkill();
                    }
                }
                else if (unit.TeamIndex != _originator.TeamIndex)
                {
                    Vector2 boundsPos = (Vector2)other.ClosestPointOnBounds(transform.position);
                    DamageObject dmgObj = _originator.CreateDamageObj(unit, boundsPos, PercentOfUnitAtk, DamageType.FS);
                    if (BeforeFSDamageTarget != null)
                    {
                        // The flag is true only on the final round, so listeners can tell the last
                        // hit from earlier ones.
                        BeforeFSDamageTarget(this, dmgObj, (i == NumberOfHits - 1) ? true : false);
                    }
                    _originator.DealDamageToTargetInDmgObj(dmgObj);
                    if (AfterFSDamageTarget != null)
                    {
                        AfterFSDamageTarget(this, dmgObj, (i == NumberOfHits - 1) ? true : false);
                    }
                    CreateHitEffect(dmgObj);
                }
            }
            t = 0;
            while (t <= DelayBetwHits) {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(Sprite.gameObject, 0.6f, 0, null, 0, true, EaseType.Linear);
        // The recycle is delayed by 0.6 to match the fade-out tween started just above.
        ObjectPoolManager.RecycleToPool(gameObject, 0.6f);
    }

    void OnTriggerEnter(Collider other)
    {
        // One entry is added per enter event and one removed per exit, so the list follows what
        // currently overlaps the sphere.
        _intersectedColliders.Add(other);
    }

    void OnTriggerExit(Collider other)
    {
        _intersectedColliders.Remove(other);
    }
}

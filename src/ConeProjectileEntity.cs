/*
 * Plays a particle cone tinted by the originator's element and, for a set number of rounds,
 * damages enemies or triggers allied skills among the colliders overlapping its trigger. Init
 * wakes the rigidbody and queues the damage coroutine on the fixed-step controller; OnTriggerEnter
 * and OnTriggerExit keep the overlap list that each round reads. When the rounds end the list is
 * cleared, the coroutine waits for the particles to finish and returns the object to the pool.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ConeProjectileEntity : FriendshipSkillEntity
{
    [SerializeField]
    private Rigidbody _rigidbody;
    [System.NonSerialized]
    public float PercentOfUnitAtk;
    [System.NonSerialized]
    public int NumberOfHits;
    [System.NonSerialized]
    public float DelayBetwHits;
    [System.NonSerialized]
    public bool ActivateOthersFS;
    [System.NonSerialized]
    public bool AimAtNearest;

    List<Collider> _intersectedColliders = new List<Collider>(10);

    /// <summary>
    /// Indexed by the element cast to int, so it covers element values 0 to 4.
    /// </summary>
    public static Color[] ElementColor = new Color[]{
        new Color(1f,0.5f,0f,1f),
        new Color(0f,0.4f,1f,1f),
        new Color(0f,0.5f,0f,1f),
        new Color(1f,1f,0.5f,1f),
        new Color(0.5f,0f,0.5f,1f)
    };

    public virtual void Init(UnitEntity originator)
    {
        _originator = originator;
        _rigidbody.WakeUp();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(HandleContinousDamageCoroutine());
    }

    void OnTriggerEnter(Collider other)
    {
        _intersectedColliders.Add(other);
    }

    void OnTriggerExit(Collider other)
    {
        _intersectedColliders.Remove(other);
    }

    public override void OnObjPoolRecycle()
    {
        _intersectedColliders.Clear();
        base.OnObjPoolRecycle();
    }

    IEnumerator HandleContinousDamageCoroutine() {
        // Waiting one step gives the physics engine a chance to fill the overlap list before the
        // first round.
        yield return null;
        Color c = ElementColor[(int)_originator.AssignedUnitData.Elem];
        // Darkens the tint; the first entry (1, 0.5, 0, 1) becomes (0.75, 0.375, 0, 0.75), then
        // alpha is set back to 1.
        c *= 0.75f;
        c.a = 1;
        ParticleSys.startColor = c;
        ParticleSys.Play();
        // NumberOfHits has no initializer in this class, so with it left at 0 no round runs and
        // only the particles play.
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
                // Allies are affected only when ActivateOthersFS is set and only if they are
                // UserUnit; other same-team units are skipped.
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
                        // True only on the last round, telling listeners this is the final hit.
                        BeforeFSDamageTarget(this, dmgObj, (i == NumberOfHits - 1)? true : false);
                    }
                    _originator.DealDamageToTargetInDmgObj(dmgObj);
                    if (AfterFSDamageTarget != null)
                    {
                        AfterFSDamageTarget(this, dmgObj, (i == NumberOfHits - 1) ? true : false);
                    }
                    CreateHitEffect(dmgObj);
                }
            }
            // Wait between rounds; a DelayBetwHits of 0 still yields one step.
            float t = 0;
            while (t <= DelayBetwHits) {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        _intersectedColliders.Clear();
        while (ParticleSys.isPlaying) {
            yield return null;
        }
        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

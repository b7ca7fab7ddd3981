/*
 * Detonates an area effect that damages enemies or triggers allied skills among colliders
 * overlapping its sphere trigger, repeating for NumberOfHits rounds. Both Init overloads queue
 * ActivateCoroutine on the fixed-step controller; the radius overload also sizes the collider and
 * tints and scales the particle systems that are assigned. Trigger callbacks maintain the overlap
 * list that each round reads, the coroutine waits for ParticleSys to stop before returning the
 * object to the pool, and the recycle hook empties the list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ExplosionEntity : FriendshipSkillEntity
{
    [SerializeField]
    protected SphereCollider _sphereCollider;
    [SerializeField]
    protected Rigidbody _rigidbody;
    [SerializeField]
    protected ParticleSystem _glowPS;
    [SerializeField]
    protected ParticleSystem _wavePS;

    [System.NonSerialized]
    public bool ActivateOthersFS;
    [System.NonSerialized]
    public float PercentOfUnitAtk = 0.7f;
    [System.NonSerialized]
    public int NumberOfHits = 1;
    [System.NonSerialized]
    public float DelayBetwHits = 0.05f;
    /// <summary>
    /// Number of particles emitted at once from the wave system in the radius overload.
    /// </summary>
    [System.NonSerialized]
    public int VisualIntensity = 1;
    List<Collider> _intersectedColliders = new List<Collider>(10);

    /// <summary>
    /// Leaves the collider radius and particle settings as they are and only clears the overlap
    /// list.
    /// </summary>
    public virtual void Init(UnitEntity originator)
    {
        _originator = originator;
        _intersectedColliders.Clear();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    void OnTriggerEnter(Collider other)
    {
        _intersectedColliders.Add(other);
    }

    void OnTriggerExit(Collider other)
    {
        _intersectedColliders.Remove(other);    
    }

    public virtual void Init(UnitEntity originator, float radius)
    {
        _originator = originator;
        _sphereCollider.radius = radius;
        // Particle scale grows only past a radius of 280: a radius of 300 gives 20 times 2 = 40,
        // while any radius of 281 or less is clamped to 1 and gives 2.
        float scale = Mathf.Clamp(radius - 280f, 1, 1000) * 2f;
        if (ParticleSys != null) {
            ParticleSys.transform.localScale = new Vector3(scale, scale, 1);
            ParticleSys.startSize = radius * 3.5f;
            ParticleSys.startColor = SolvaraColor.ElementColor1[(int)_originator.AssignedUnitData.Elem];
        }
        if (_glowPS != null) {
            _glowPS.startColor = SolvaraColor.ElementColor2[(int)_originator.AssignedUnitData.Elem];
            _glowPS.startSize = radius * 1.5f;
            // The glow system stands in when no main system is assigned, so the coroutine still
            // has one to play and wait on.
            if (ParticleSys == null) {
                ParticleSys = _glowPS;
            }
        }
        if (_wavePS != null) {
            _wavePS.startColor = SolvaraColor.ElementColor2[(int)_originator.AssignedUnitData.Elem];
            _wavePS.Emit(VisualIntensity);
        }
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    protected IEnumerator ActivateCoroutine()
    {
        // One step lets the trigger list fill before the first round.
        yield return null;
        ParticleSys.Play();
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

                // Listeners hear about every unit found, ally or enemy, before the team check.
                if (FindUnitsInFS != null) {
                    FindUnitsInFS(this, unit);
                }
                
                // Allies are handled only with ActivateOthersFS set and only if they are UserUnit;
                // otherwise same-team units get nothing.
                if ( ActivateOthersFS && unit.TeamIndex == _originator.TeamIndex)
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
            float t = 0;
            while (t <= DelayBetwHits) {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        // Recycling waits on the main or substituted system only.
        while (ParticleSys.isPlaying) {
            yield return null;
        }
        ObjectPoolManager.RecycleToPool(gameObject);
    }
    
    public override void OnObjPoolRecycle()
    {
        _intersectedColliders.Clear();
        base.OnObjPoolRecycle();
    }
}

/*
 * Pooled projectile that flies in a fixed direction and deals damage to enemies it touches. Init
 * sets motion, damage share and size, scaling sprites and collider by radius after saving their
 * originals; FixedUpdate drives velocity, enables the collider after 0.1 s and ends the flight
 * when the projectile leaves the 0–1200 by 0–2000 area or after 10 s. OnTriggerEnter damages
 * enemies or triggers ally friend skills, and CleanUp restores the saved sizes and returns the
 * object to the pool. _isActive gates all of these, so nothing runs between CleanUp and the next
 * Init.
 */
using UnityEngine;

public class ProjectileEntity : FriendshipSkillEntity {

    public tk2dSprite SpriteBtm;
    public tk2dSprite SpriteTop;
    public SphereCollider SphereCol;

    protected float _speed;
    protected bool _rotateToFacing;

    protected float _radius;
    protected float _splashRadius;
    protected bool _persistThroughCollision;
    protected float _percentOfUnitAtk;
    protected Vector2 _curDirection;

    protected float _initTime;
    protected float _initSphereColRadius;
    protected Vector3 _initSpriteBtmScale;
    protected Vector3 _initSpriteTopScale;

    [System.NonSerialized]
    public bool ActivateOthersFS;

    [System.NonSerialized]
    public int DirectDamageIncrease;

    protected bool _isActive = true;

    private Rigidbody _cachedRigidbody;
    /// <summary>
    /// Hides the inherited rigidbody accessor with one that looks the component up once and reuses
    /// the cached reference.
    /// </summary>
    public new Rigidbody rigidbody {
        get {
            if (_cachedRigidbody == null) {
                _cachedRigidbody = base.rigidbody;
            }
            return _cachedRigidbody;
        }
    }

    public virtual void Init(UnitEntity originator, Vector2 initialDirection, float speed, float percentOfUnitAtk, bool rotateToFacing = false, float splashRadius = 0f, bool persist = false, float radius = 1) {
        _curDirection = initialDirection;
        _speed = speed;
        _originator = originator;
        _percentOfUnitAtk = percentOfUnitAtk;
        _rotateToFacing = rotateToFacing;
        _splashRadius = splashRadius;
        _radius = radius;

        _persistThroughCollision = persist;

        // Reset on every Init because the object is pooled; extra damage must be set after Init to
        // take effect.
        DirectDamageIncrease = 0;

        if (rotateToFacing) {
            // Atan2 gives the heading measured from +x; subtracting 90 degrees turns the body so
            // its local +y points along the travel direction.
            rigidbody.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(_curDirection.y, _curDirection.x) * Mathf.Rad2Deg - 90);
        }

        if (ParticleSys != null) {
            ParticleSys.startColor = UIToastController.Instance.GetElementColor(originator.AssignedUnitData.Elem);
            ParticleSys.Play();
        }

        _isActive = true;

        if (SpriteBtm != null) {
            SpriteBtm.color = UIToastController.Instance.GetElementColor(_originator.AssignedUnitData.Elem);
            // Unscaled sizes are saved before multiplying so CleanUp can restore them; otherwise
            // each reuse from the pool would multiply radius onto an already scaled size.
            _initSpriteBtmScale = SpriteBtm.scale;
            SpriteBtm.scale *= _radius;
            SpriteBtm.gameObject.SetActive(true);
        }

        if (SpriteTop != null) {
            _initSpriteTopScale = SpriteTop.scale;
            SpriteTop.scale *= _radius;
        }

        if (SphereCol != null) {
            _initSphereColRadius = SphereCol.radius;
            SphereCol.radius *= _radius;
        }

        // The collider starts disabled and FixedUpdate enables it once more than 0.1 s of fixed
        // time has passed since _initTime.
        if (collider)
            collider.enabled = false;

        _initTime = Time.fixedTime;
    }

    public void Destroy() {
        CleanUp();
    }

    protected virtual void FixedUpdate() {
        if (!_isActive) return;

        if (_initTime + 0.1f < Time.fixedTime && collider && !collider.enabled)
            collider.enabled = true;

        // modify the velocity and leave position management to the physics system
        rigidbody.velocity = _curDirection * _speed;

        if (transform.position.x < 0 || transform.position.x > 1200 ||
            transform.position.y < 0 || transform.position.y > 2000) {
            CleanUp();
        }

        if (Time.fixedTime - _initTime > 10) {
            CleanUp();
        }
    }

    protected virtual void OnTriggerEnter(Collider other) {
        if (!_isActive) return;

        UnitEntity unit = CoreGameManager.Instance.GetColliderEntityUnit(other);
        if (unit == null) return;
        // Teammates are never damaged and never end the projectile; with ActivateOthersFS a player
        // unit touched this way fires its friend skill.
        if (unit.TeamIndex == _originator.TeamIndex) {
            if (ActivateOthersFS) {
                UserUnit playerUnit = unit as UserUnit;
                if (playerUnit != null) {
                    playerUnit.ActivateFriendSkill();
                }
            }
            return;
        }

        Vector3 hitPosn = other.ClosestPointOnBounds(transform.position);

        // Order: build the damage object, add the flat bonus, let BeforeFSDamageTarget adjust it,
        // apply it, then notify AfterFSDamageTarget and spawn the hit effect.
        DamageObject dmgObj = _originator.CreateDamageObj(unit, hitPosn, _percentOfUnitAtk, DamageType.FS);
        dmgObj.AdditionalDmg += DirectDamageIncrease;
        if (BeforeFSDamageTarget != null) {
            BeforeFSDamageTarget(this, dmgObj, true);
        }
        _originator.DealDamageToTargetInDmgObj(dmgObj);
        if (AfterFSDamageTarget != null) {
            AfterFSDamageTarget(this, dmgObj, true);
        }
        CreateHitEffect(dmgObj);

        // Without persist the first enemy hit ends the projectile; with it the projectile keeps
        // flying and can hit several enemies.
        if (!_persistThroughCollision) {
            CleanUp();
        }
    }

    protected virtual void CleanUp() {
        // Guarded so a second call, such as the bounds and timeout checks both firing in one step,
        // does nothing.
        if (!_isActive) return;

        if (SpriteBtm != null) SpriteBtm.scale = _initSpriteBtmScale;
        if (SpriteTop != null) SpriteTop.scale = _initSpriteTopScale;
        if (SphereCol != null) SphereCol.radius = _initSphereColRadius;

        _isActive = false;

        // With a particle system the bottom sprite is hidden at once and RecycleToPool is given
        // the particles' startLifetime.
        if (ParticleSys != null) {
            ParticleSys.Stop();
            if (SpriteBtm != null) SpriteBtm.gameObject.SetActive(false);
            ObjectPoolManager.RecycleToPool(this.gameObject, ParticleSys.startLifetime);
        } else {
            ObjectPoolManager.RecycleToPool(this.gameObject);
        }
        
    }

}

/*
 * Moves a projectile in a straight line whose collider, sprites and damage grow with the distance
 * travelled from the launch point. Init records that point, FixedUpdate rescales every step, and
 * OnTriggerEnter applies the same scale factor to damage before handing the hit to the originator.
 */
using UnityEngine;

public class GrowingProjectileEntity : ProjectileEntity
{
    Vector3 _initPos;
    [System.NonSerialized]
    public float MaxRadius = 3.0f;
    [System.NonSerialized]
    public float MaxRadiusDist = 400f;
    float _initColRadius = -1;

    public override void Init(UnitEntity originator, Vector2 initialDirection, float speed, float percentOfUnitAtk, bool rotateToFacing, float splashRadius, bool persist, float radius)
    {
        base.Init(originator, initialDirection, speed, percentOfUnitAtk, rotateToFacing, splashRadius, persist, radius);
        _initPos = transform.position;
        // The base collider radius is captured only on first use; later uses of a pooled instance
        // keep that value as the growth base.
        if (SphereCol != null && _initColRadius < 0)
        {
            _initColRadius = SphereCol.radius;
        }
    }

    protected override void FixedUpdate()
    {
        if (!_isActive)
        {
            return;
        }
        // The collider is switched on 0.1 seconds after launch.
        if (_initTime + 0.1f < Time.fixedTime && collider && !collider.enabled ) {
            collider.enabled = true;
        }
        rigidbody.velocity = (Vector3)(_curDirection * _speed);
        if (SphereCol != null) {
            // Lerp clamps its fraction, so the factor runs from 1 at launch to MaxRadius at
            // MaxRadiusDist and stays there; 200 units out with the defaults gives 2.
            float scale = Mathf.Lerp(1f, MaxRadius, (transform.position - _initPos).magnitude / MaxRadiusDist);
            SphereCol.radius = scale * _initColRadius;
            SpriteBtm.scale = scale * _initSpriteBtmScale;
            SpriteTop.scale = scale * _initSpriteTopScale;
        }

        // Leaving the 0 to 1200 by 0 to 2000 area ends the projectile.
        if (transform.position.x < 0 || transform.position.x > 1200f
                || transform.position.y < 0 || transform.position.y > 2000f)
        {
            CleanUp();
        }
    }

    protected override void OnTriggerEnter(Collider other)
    {
        if (!_isActive)
        {
            return;
        }
        UnitEntity unit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit(other);
        if (unit == null)
        {
            return;
        }
        if (unit.TeamIndex == _originator.TeamIndex)
        {
            if (ActivateOthersFS)
            {
                UserUnit playerUnit = unit as UserUnit;
                if (playerUnit != null)
                {
                    playerUnit.ActivateFriendSkill();
                }
            }
            return;
        }
        Vector3 boundsPos = other.ClosestPointOnBounds(transform.position);
        float scale = Mathf.Lerp(1f, MaxRadius, (transform.position - _initPos).magnitude / MaxRadiusDist);
        // Damage uses the same factor, so a hit at factor 2 does twice the base percent, with
        // DirectDamageIncrease added afterwards.
        DamageObject dmgObj = _originator.CreateDamageObj(unit, boundsPos, _percentOfUnitAtk * scale, DamageType.FS);
        dmgObj.AdditionalDmg += DirectDamageIncrease;
        if (BeforeFSDamageTarget != null)
        {
            // Each contact is a single hit, so the last-hit flag is always true.
            BeforeFSDamageTarget(this, dmgObj, true);
        }
        _originator.DealDamageToTargetInDmgObj(dmgObj);
        if (AfterFSDamageTarget != null)
        {
            AfterFSDamageTarget(this, dmgObj, true);
        }
        CreateHitEffect(dmgObj);
        if (!_persistThroughCollision)
        {
            CleanUp();
        }
    }
}

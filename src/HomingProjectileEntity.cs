/*
 * Steers a projectile toward a target unit with a turn rate that starts at zero and builds up each
 * fixed step, and removes it after time limits. Init passes fixed persist and radius values to the
 * base and resets the turn rate.
 */
using UnityEngine;

public class HomingProjectileEntity : ProjectileEntity
{
    protected float _torqueGain;
    public float VisualSize {set; get;}
    UnitEntity _target;
    float _maxTorque;
    float _curTorque;

    public void Init(UnitEntity originator, UnitEntity target, Vector2 initialDirection, float speed, float percentOfUnitAtk, float torqueGain, float maxTorque, bool rotateToFacing, float splashRadius = 0)
    {
        base.Init(originator, initialDirection, speed, percentOfUnitAtk, rotateToFacing, splashRadius, false, 1);
        _target = target;
        _torqueGain = torqueGain;
        _maxTorque = maxTorque;
        if (VisualSize > 0) {
            ParticleSys.startSize = VisualSize;
        }
        _curTorque = 0;
    }

    protected override void FixedUpdate()
    {
        if (!_isActive)
        {
            return;
        }
        if (_initTime + 0.1f < Time.fixedTime && collider && !collider.enabled ) {
            collider.enabled = true;
        }
        if (_target != null && _target.CurHp > 0) {
            Vector2 distToTarget = (Vector2)(_target.transform.position - transform.position);
            if (Debug.isDebugBuild) {
                Debug.DrawLine((Vector3)_curDirection * 30f + transform.position, transform.position);
            }
            float angleX = Mathf.Atan2(distToTarget.y, distToTarget.x);
            float angleY = Mathf.Atan2(_curDirection.y, _curDirection.x);
            // Signed angle from heading to target in degrees, wrapped into (-180, 180]; a heading
            // of -170 and a target at 170 give 340, wrapped to -20, a 20-degree clockwise turn.
            float diffAngle = (angleX - angleY)*180f/Mathf.PI;
            if (diffAngle > 180) {
                diffAngle -= 360;
            } else if (diffAngle <= -180) {
                diffAngle += 360;
            }
            // Turns by at most the current rate; with a 90-degree gap and a rate of 5 it turns 5
            // this step. The rate grows only while a live target exists.
            float torqueToUse = Mathf.Clamp(diffAngle, -_curTorque, _curTorque);
            _curDirection = (Vector2) (Quaternion.Euler(0.0f, 0.0f, torqueToUse)  * (Vector3)_curDirection);
            _curTorque += _torqueGain * Time.fixedDeltaTime;
            _curTorque = Mathf.Clamp(_curTorque, 0 , _maxTorque);
        }
        rigidbody.velocity = (Vector3)(_curDirection * _speed);
        if (_rotateToFacing)
        {
            // The minus 90 makes the local up axis point along the heading.
            rigidbody.rotation = Quaternion.Euler(0.0f, 0.0f, Mathf.Atan2(_curDirection.y, _curDirection.x) * 180f / Mathf.PI - 90f);
        }
        if (transform.position.x < 0 || transform.position.x > 1200f
                || transform.position.y < 0 || transform.position.y > 2000f)
        {
            // Out-of-area cleanup waits until 1.5 seconds after launch; a projectile still active
            // after 10 seconds is removed regardless.
            if (Time.fixedTime - _initTime > 1.5f) {
                CleanUp();   
            }
        }
        if (Time.fixedTime - _initTime > 10f) {
            CleanUp();
        }
    }


}

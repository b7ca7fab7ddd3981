using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A crescent that flies from its caster at a set speed, curving towards its target (if any) with
/// a turn rate that grows by torqueGain degrees per second up to maxTorque, and damages each enemy
/// it passes through once. It goes back to the pool when it leaves the field or after 10 s.
/// </summary>
public class BezierWaveProjectileEntity : FriendshipSkillEntity
{
    /// <summary>
    /// Radius of the area it hits at scale 1.
    /// </summary>
    public float Radius = 40f;

    private UnitEntity _target;
    private Vector2 _curDirection;
    private float _speed;
    private float _percentOfUnitAtk;
    private float _torqueGain;
    private float _maxTorque;
    private float _curTorque;
    private float _hitRadius;
    private float _initTime;
    private bool _isActive;
    private HashSet<UnitEntity> _unitsHit = new HashSet<UnitEntity>();

    public void Init(UnitEntity originator, UnitEntity target, Vector2 initialDirection, float speed, float percentOfUnitAtk, float torqueGain, float maxTorque, float scale)
    {
        _originator = originator;
        _target = target;
        _curDirection = initialDirection.normalized;
        _speed = speed;
        _percentOfUnitAtk = percentOfUnitAtk;
        _torqueGain = torqueGain;
        _maxTorque = maxTorque;
        // The turn rate starts at zero, so it leaves straight along its initial direction.
        _curTorque = 0f;
        _hitRadius = Radius * scale;
        transform.localScale = new Vector3(scale, scale, 1f);
        _unitsHit.Clear();
        _initTime = Time.fixedTime;
        _isActive = true;

        Color elemColor = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(originator.AssignedUnitData.Elem);
        if (_sprite != null) _sprite.color = elemColor;
        if (ParticleSys != null)
        {
            ParticleSys.startColor = elemColor;
            ParticleSys.Play();
        }
    }

    private void FixedUpdate()
    {
        if (!_isActive) return;

        // Steers only until the target is hit or dead, then flies straight on.
        if (_target != null && _target.CurHp > 0 && !_unitsHit.Contains(_target))
        {
            Vector2 toTarget = _target.transform.position - transform.position;
            float diffAngle = Mathf.DeltaAngle(Mathf.Atan2(_curDirection.y, _curDirection.x) * Mathf.Rad2Deg, Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg);
            _curDirection = Quaternion.Euler(0f, 0f, Mathf.Clamp(diffAngle, -_curTorque, _curTorque)) * _curDirection;
            _curTorque = Mathf.Min(_curTorque + _torqueGain * Time.fixedDeltaTime, _maxTorque);
        }
        transform.position += (Vector3)(_curDirection * _speed * Time.fixedDeltaTime);
        // The sprite's up axis faces the way it flies.
        transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(_curDirection.y, _curDirection.x) * Mathf.Rad2Deg - 90f);

        Collider[] overlaps = Physics.OverlapSphere(transform.position, _hitRadius);
        for (int i = 0; i < overlaps.Length; i++)
        {
            UnitEntity unit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit(overlaps[i]);
            if (unit == null || unit.TeamIndex == _originator.TeamIndex || !_unitsHit.Add(unit)) continue;

            DamageObject dmgObj = _originator.CreateDamageObj(unit, overlaps[i].ClosestPointOnBounds(transform.position), _percentOfUnitAtk, DamageType.FS);
            if (BeforeFSDamageTarget != null) BeforeFSDamageTarget(this, dmgObj, true);
            _originator.DealDamageToTargetInDmgObj(dmgObj);
            if (AfterFSDamageTarget != null) AfterFSDamageTarget(this, dmgObj, true);
            CreateHitEffect(dmgObj);
        }

        Vector3 fieldPos = transform.position - SolvaraMonoSingleton<GameField>.Instance.transform.position;
        bool outsideField = fieldPos.x < -_hitRadius || fieldPos.x > GameField.FIELD_WIDTH + _hitRadius
            || fieldPos.y < -_hitRadius || fieldPos.y > GameField.FIELD_HEIGHT + _hitRadius;
        if (outsideField || Time.fixedTime - _initTime > 10f)
        {
            _isActive = false;
            if (ParticleSys != null) ParticleSys.Stop();
            ObjectPoolManager.RecycleToPool(gameObject);
        }
    }
}

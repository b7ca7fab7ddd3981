using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A straight beam from where it spawns along its up axis across the field, radius wide on each
/// side. NumberOfHits times, DelayBetwHits apart, it damages every enemy in its path, or sets off
/// the friendship skills of allies in it when ActivateOthersFS is set.
/// </summary>
public class BeamProjectileEntity : FriendshipSkillEntity
{
    /// <summary>
    /// Reach of the beam, longer than the field's diagonal.
    /// </summary>
    public static readonly float BEAM_LENGTH = 2000f;

    [System.NonSerialized]
    public float PercentOfUnitAtk = 0.7f;
    [System.NonSerialized]
    public int NumberOfHits = 1;
    [System.NonSerialized]
    public float DelayBetwHits = 0.05f;
    [System.NonSerialized]
    public bool ActivateOthersFS;

    private float _radius;
    private HashSet<UnitEntity> _unitsHitThisTick = new HashSet<UnitEntity>();

    public void Init(UnitEntity originator, float radius)
    {
        _originator = originator;
        _radius = radius;
        Color elemColor = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(originator.AssignedUnitData.Elem);
        if (_sprite != null) _sprite.color = elemColor;
        if (ParticleSys != null) ParticleSys.startColor = elemColor;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

    private IEnumerator ActivateCoroutine()
    {
        if (ParticleSys != null) ParticleSys.Play();
        for (int i = 0; i < NumberOfHits; i++)
        {
            // The path is swept again on every tick, so units that move into the beam are hit too,
            // each once per tick.
            _unitsHitThisTick.Clear();
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, _radius, transform.up, BEAM_LENGTH);
            for (int j = 0; j < hits.Length; j++)
            {
                UnitEntity unit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderEntityUnit(hits[j].collider);
                if (unit == null || unit == _originator || !_unitsHitThisTick.Add(unit)) continue;

                if (FindUnitsInFS != null) FindUnitsInFS(this, unit);

                if (ActivateOthersFS && unit.TeamIndex == _originator.TeamIndex)
                {
                    UserUnit playerUnit = unit as UserUnit;
                    if (playerUnit != null) playerUnit.ActivateFriendSkill();
                }
                else if (unit.TeamIndex != _originator.TeamIndex)
                {
                    DamageObject dmgObj = _originator.CreateDamageObj(unit, hits[j].point, PercentOfUnitAtk, DamageType.FS);
                    if (BeforeFSDamageTarget != null) BeforeFSDamageTarget(this, dmgObj, i == NumberOfHits - 1);
                    _originator.DealDamageToTargetInDmgObj(dmgObj);
                    if (AfterFSDamageTarget != null) AfterFSDamageTarget(this, dmgObj, i == NumberOfHits - 1);
                    CreateHitEffect(dmgObj);
                }
            }
            float t = 0;
            while (t <= DelayBetwHits)
            {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        // Pooled once the particles have played out.
        while (ParticleSys != null && ParticleSys.isPlaying)
        {
            yield return null;
        }
        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

using UnityEngine;

/// <summary>
/// Aura that stays on an enraged caster until it dies, then returns to the pool.
/// </summary>
public class EnrageEffect : BaseAnimationEffect
{
    [SerializeField] private ParticleSystem _particleSys;

    public UnitEntity CasterUnit { get; set; }

    public override void Activate()
    {
        // CasterUnit must be set first; the aura follows the caster just behind it.
        transform.parent = CasterUnit.transform;
        transform.localPosition = new Vector3(0f, 0f, 0.1f);
        if (_particleSys)
        {
            _particleSys.startColor = SolvaraColor.Red;
            _particleSys.Play();
        }
        CasterUnit.OnDeath += HandleCasterDeath;
    }

    private void HandleCasterDeath(UnitEntity unit)
    {
        unit.OnDeath -= HandleCasterDeath;
        Deactivate();
    }

    public override void Deactivate()
    {
        if (_particleSys) _particleSys.Stop();
        // Unparented first, so the caster's destruction does not take the pooled object with it.
        transform.parent = null;
        ObjectPoolManager.RecycleToPool(gameObject);
    }
}

/// <summary>
/// Base for special skills, holding a cooldown, a bitmask of skill types and an optional pooled
/// aura effect. IsActive reflects a flag that Activate sets and Deactivate clears, so activating
/// twice changes nothing. ActivateAura spawns the aura from the pool and binds it to the owning
/// unit. It keeps a reference so that Deactivate can stop the aura and drop the reference.
/// </summary>
public abstract class SpecialSkillBase : ActivatedSkillBase
{
    public int Cooldown = 1;
    [BitMaskAttribute(typeof(SSSkillType))]
    public SSSkillType SkillTypes;
    public UnitEntitySSAuraAnimationEffect AuraEffectPrefab;

    protected bool _isActive;
    protected UnitEntitySSAuraAnimationEffect _auraEffect;

    protected SpecialSkillBase()
    {

    }

    public override bool IsActive { get { return _isActive; } }

    public void ActivateAura()
    {
        if (AuraEffectPrefab == null)
        {
            return;
        }

        UnityEngine.GameObject auraEffectGO = ObjectPoolManager.InstantiateGO(AuraEffectPrefab.gameObject);
        _auraEffect = auraEffectGO.GetComponent<UnitEntitySSAuraAnimationEffect>();
        _auraEffect.CasterUnit = _unitEntity;
        _auraEffect.Activate();
    }

    public override void Activate()
    {
        if (_isActive)
        {
            return;
        }

        _isActive = true;
    }

    public virtual void Deactivate()
    {
        _isActive = false;

        if (_auraEffect != null)
        {
            _auraEffect.Deactivate();
            _auraEffect = null;
        }
    }
}

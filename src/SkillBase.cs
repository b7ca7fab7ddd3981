/*
 * Abstract ScriptableObject base for skills. Init stores the level and owning unit for subclasses,
 * and each subclass supplies a level-based description.
 */
using UnityEngine;

[System.Serializable]
public abstract class SkillBase : ScriptableObject
{
    protected int _skillLvl;
    protected UnitEntity _unitEntity;

    public virtual bool IsActive { get { return false; } }

    public virtual void Init(UnitEntity unitEntity, int skillLvl)
    {
        _skillLvl = skillLvl;
        _unitEntity = unitEntity;
    }

    public abstract string GetDescription(int skillLvl);
}

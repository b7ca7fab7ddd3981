/*
 * Abstract base for passive skills; it adds nothing to SkillBase.
 */
using UnityEngine;

public abstract class PassiveSkillBase : SkillBase
{
    protected PassiveSkillBase() {}
}

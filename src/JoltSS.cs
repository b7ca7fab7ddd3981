/*
 * Fires the active player unit's support skill straight away, calling neither the base Activate
 * nor Deactivate.
 */
using UnityEngine;

public class JoltSS : SpecialSkillBase
{
    public override string GetDescription(int skillLvl)
    {
        return "Trigger active unit's support skill.";
    }
    public override void Activate()
    {
        CoreGameManager.Instance.CurActivePlayerUnit.FSSkill.Activate();
    }
}

/*
 * Abstract skill base whose subclasses must implement Activate to trigger the skill.
 */
using UnityEngine;

[System.Serializable]
public abstract class ActivatedSkillBase : SkillBase {
    public abstract void Activate();
}

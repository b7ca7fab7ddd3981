using UnityEngine;

/// <summary>
/// Node B is able to level up Node A skills when used as mato, A is the one that has this PS
/// </summary>
public class SkillUpPS : PassiveSkillBase {
	/// <summary>
	/// Only read by the description here.
	/// </summary>
	public int MaxLevel;

	public override string GetDescription(int skillLvl) {
		return "Unit that get fused with Spark will have one of it's skill leveled up, till a maximum of " + MaxLevel + " levels.";
	}
}

using UnityEngine;

/// <summary>
/// Node B is able to level up Node A skills when used as mato, A is the one that has this PS
/// </summary>
public class ScholasticPS : PassiveSkillBase {
	/// <summary>
	/// This class has no battle hooks; it carries only its description.
	/// </summary>
	public ScholasticPS() {
	}

	public override string GetDescription(int skillLvl) {
		return "Increases the level of a random skill when used as fusion material.";
	}
}

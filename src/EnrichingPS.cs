
/// <summary>
/// Provides only a description; the class overrides nothing else.
/// </summary>
public class EnrichingPS : PassiveSkillBase {

    public override string GetDescription(int skillLvl) {
		return "Grants a large amount of Experience when used as fusion material.";
	}
	
}

/// <summary>
/// Only builds description text from AttributeType, upper-cased, and BlessMaxLevel; the class
/// overrides nothing else.
/// </summary>
public class BlessingPS : PassiveSkillBase {

    public int BlessMaxLevel;
    public AttributeEnum AttributeType;

    public override string GetDescription(int skillLvl) {
		return "Unit that get fused with Spark gains a level of Spark's Blessing that increases its " + this.AttributeType.ToString().ToUpper() + ", till a maximum of " + this.BlessMaxLevel + " levels.";
	}
}

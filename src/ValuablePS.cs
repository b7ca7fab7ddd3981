/// <summary>
/// Adds no behaviour of its own; it only supplies a fixed description.
/// </summary>
public class ValuablePS : PassiveSkillBase
{
	public override string GetDescription (int skillLvl)
	{
		return "May be sold for an abundance of coins!";
	}
}

/// <summary>
/// Raises the damage of every teammate present at Init while the team's HP ratio is below a
/// level-scaled threshold. Each non-null unit's BeforeDamageTarget is hooked, using Team1 HP totals
/// for team 1 and Team2 totals for team 2; any other team index gets no hook.
/// </summary>
public class ThroesOfPainPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float PercentageToActivate; // threshold
	public float PercentGain;
	public float PercentAtkIncrease;

	public override string GetDescription (int skillLvl)
	{
		return "When the team's health is under " + (PercentageToActivate + PercentGain * (skillLvl - 1)).ToString ("#0.#%") +
		", the damage of all teammates is increased by " +
		PercentAtkIncrease.ToString ("#0.#%") + ".";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		var units = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam (unitEntity.TeamIndex);

		for (int i = 0; i < units.Length; i++) {
			if (units [i] == null)
				continue;

			if (unitEntity.TeamIndex == 1) {
				units [i].BeforeDamageTarget += delegate(DamageObject obj) {
					// The float casts keep the ratio fractional: with threshold 0.3, 250/1000 =
					// 0.25 qualifies. An OriginalDmg of 200 with PercentAtkIncrease 0.2 then adds
					// 40 to AdditionalDmg.
					if((float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP / 
						(float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP < PercentageToActivate + PercentGain * (skillLvl - 1)) {
					obj.AdditionalDmg += (obj.OriginalDmg * PercentAtkIncrease).FloatToInt ();

					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (obj.WorldPos, 
						"PANIC ATTACK",
						SolvaraColor.ElementColor1 [(int)obj.Originator.AssignedUnitData.Elem], 
						SolvaraColor.ElementColor2 [(int)obj.Originator.AssignedUnitData.Elem],
						0.7f);
					}
				};

			}else if (unitEntity.TeamIndex == 2) {
				units [i].BeforeDamageTarget += delegate(DamageObject obj) {
					// Same check against team 2's totals; the bonus is added on top of any
					// AdditionalDmg already present.
					if((float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP / 
						(float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP < PercentageToActivate + PercentGain * (skillLvl - 1)) {
						obj.AdditionalDmg += (obj.OriginalDmg * PercentAtkIncrease).FloatToInt ();

					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (obj.WorldPos, 
						"PANIC ATTACK",
						SolvaraColor.ElementColor1 [(int)obj.Originator.AssignedUnitData.Elem], 
						SolvaraColor.ElementColor2 [(int)obj.Originator.AssignedUnitData.Elem],
						0.7f);
					}
				};
			}
		}
	}
}

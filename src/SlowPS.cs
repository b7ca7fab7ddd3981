/// <summary>
/// Passive skill that lowers the SPD of each enemy hit for one turn. Against creeps it may also
/// raise the cooldown of one of their support skills.
/// </summary>
public class SlowPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float BasePercent = 0.1f; // initial value of added SPD value calculated from unit's SPD
	public float PercentGainPerLvl = 0.05f; // increase in percent of added SPD

	private UnityRandom _random;

	/// <summary>
	/// The percent grows linearly with level. With BasePercent 0.1 and PercentGainPerLvl 0.05,
	/// level 3 gives 0.2, shown as "20%".
	/// </summary>
	public override string GetDescription (int skillLvl)
	{
		return "Slows down each enemy that is hit by " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString ("#0.#%") + " per hit for 1 turn.";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		// The random generator is seeded only from the game setup seed, so every SlowPS instance
		// draws the same sequence.
		_random = new UnityRandom (CoreGameManager.Setup.RandomSeed);

		unitEntity.AfterDamageTarget += delegate(DamageObject dmgObj) {
			if (dmgObj.Target == null)
				return;

			SpeedBoostStatus slowStatus = dmgObj.Target.StatusControl.Find<SpeedBoostStatus> (name, _unitEntity);
			if (slowStatus == null) {
				slowStatus = new SpeedBoostStatus ();
				slowStatus.Name = name;
				slowStatus.Duration = 1;
				// AddedSPD is a flat amount taken from the target's SPD at the moment of the hit.
				// For example, SPD 80 at 20% gives -16.
				slowStatus.AddedSPD -= (dmgObj.Target.UnitSpd * (BasePercent + PercentGainPerLvl * (skillLvl - 1))).FloatToInt ();
				dmgObj.Target.StatusControl.Add (slowStatus, unitEntity);
			}
			// if this status already exists on the target and have expired, 
			// we renew the status
			// NOTE: if status hasnt expired, we dont do anything ( dont reset to the original ) 
			// else we'll be consuming the SPS more at start if the debuff's end is near.
			else if (slowStatus.Remaining <= 1) {
				slowStatus.Duration = 1;
				slowStatus.Remaining = slowStatus.Duration;
				// The slow is recomputed from the current SPD and assigned rather than subtracted,
				// so renewing it never stacks the slow.
				slowStatus.AddedSPD = -(dmgObj.Target.UnitSpd * (BasePercent + PercentGainPerLvl * (skillLvl - 1))).FloatToInt ();
				slowStatus.Name = name;
			}

			// for creeps, also has a chance to increase the cooldown of a random FS skill
			var creep = dmgObj.Target as CreepUnit;
			if (creep != null) {
				// The same level-scaled percent is used as the proc chance, so a value of 1 or
				// more always procs.
				if (BasePercent + PercentGainPerLvl * (skillLvl - 1) < _random.Range (0f, 1f))
					return;
				creep.IncreaseAtkCd (1, _random.Range (0, creep.FSSkills.Length));
			}

			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (dmgObj.WorldPos, 
				name.ToUpper (),
				SolvaraColor.ElementColor1 [(int)unitEntity.AssignedUnitData.Elem], 
				SolvaraColor.ElementColor2 [(int)unitEntity.AssignedUnitData.Elem],
				0.7f);
		};
	}
}

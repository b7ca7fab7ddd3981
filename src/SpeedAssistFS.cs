/// <summary>
/// Speeds up the player's currently active unit by a level-scaled percentage, multiplied by the FS
/// multiplier of this skill's owner.
/// </summary>
public class SpeedAssistFS : FriendshipSkillBase
{
	public float PercentageBoost;

	public float PercentGainPerLvl;

	public override string GetDescription(int skillLvl)
	{
		return "Increases the velocity of the active unit by " + (this.PercentageBoost + this.PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + ".";
	}

	public override void Activate()
	{
		UserUnit unit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		if (this.ActivateSkillSfx != null)
		{
			tk2dUIAudioManager.Instance.Play(this.ActivateSkillSfx);
		}
		// With a 0.2 boost, 0.05 per level, level 3 and a 1.5 multiplier, the boost is (0.2 + 0.1)
		// × 1.5 = 0.45.
		unit.SetVelocityMultBasedOnCur((this.PercentageBoost + this.PercentGainPerLvl * (float)(this._skillLvl - 1)) * this._unitEntity.StatusControl.Parameters.FSMultiplier, false);
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
	}
}

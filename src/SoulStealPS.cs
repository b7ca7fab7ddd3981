/// <summary>
/// Heals this unit each time a creep is killed, by a level-scaled share of that creep's TotalHp; a
/// Fester stack cuts the heal to 0.
/// </summary>
public class SoulStealPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float PercentToRecover = 0.05f;
	public float PercentGainPerLvl = 0.005f;
	
	public override string GetDescription (int skillLvl)
	{
		return "Each enemy will grant you HP equivalent to " + (PercentToRecover + PercentGainPerLvl * (skillLvl - 1)).ToString ("#0.#%") + " of their maximum health when they are knocked out.";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		SolvaraMonoSingleton<CoreGameManager>.Instance.OnCreepKilled += delegate(CreepUnit obj) {
			// At level 3 the share is 0.05 + 0.005 × 2 = 0.06, so a 1000-HP creep heals 60; with
			// FesterStack above 0 both the heal and its toast become 0.
			var hpGained = (obj.TotalHp * (PercentToRecover + PercentGainPerLvl * (_skillLvl - 1))).FloatToInt ();
			if (unitEntity.StatusControl.Parameters.FesterStack > 0)
				hpGained = 0;

			SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast (
				_unitEntity.transform.position, 
				hpGained.ToString ());

			_unitEntity.CurHp += hpGained;
		};
	}
}

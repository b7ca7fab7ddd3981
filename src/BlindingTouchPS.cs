/*
 * On user units, gives each strike hit a level-scaled chance to stun the struck enemy for one
 * turn; other units only log an error.
 */
using UnityEngine;

public class BlindingTouchPS : PassiveSkillBase {
	public float PercentageChance;
	public float ChanceGain;

	private UnityRandom _random;

	public override string GetDescription(int skillLvl) {
		return (this.PercentageChance + this.ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to stun enemy for 1 turn upon striking.";
	}
	
	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		var userUnit = unitEntity as UserUnit;
		if (userUnit == null) {
			Debug.LogError("BlindingTouchPS is User unit only skill");
			return;
		}

		userUnit.AfterStrikeHit += dmgObj => {
			if (dmgObj.Target == null) return;
			// Returns when the roll exceeds the chance, so the stun lands on rolls up to and
			// including the chance value.
			if (this.PercentageChance + this.ChanceGain * (skillLvl - 1) < _random.Range(0f, 1f)) return;
			// Looks up any stun on the target, not only this skill's. An existing stun is renewed
			// to one turn and renamed only when one turn or less remains, and longer stuns are
			// left alone. The toast shows either way.
			var stunStat = dmgObj.Target.StatusControl.Find<StunStatus>();
			if (stunStat == null) {
				stunStat = new StunStatus {
					Name = this.name,
					Duration = 1
				};
				dmgObj.Target.StatusControl.Add(stunStat, unitEntity);
			} else if(stunStat.Remaining <= 1) {
				stunStat.Duration = 1;
				stunStat.Remaining = stunStat.Duration;
				stunStat.Name = this.name;
			}
			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "TOUCH", SolvaraColor.Red, SolvaraColor.Red, 0.75f);
		};
	}
}

/*
 * On each new turn, rolls a level-scaled chance to spawn a "Heal" deposit at a random point near
 * one of four play-area edges. Only the spawn roll uses the seeded generator. The position comes
 * from UnityEngine.Random.
 */
using System;
using UnityEngine;

/// <summary>
/// Increase chance for support orb to spawn
/// </summary>
public class ShareTheLovePS : PassiveSkillBase {
	public float PercentChance;
	public float PercentGain;
	private UnityRandom _random;

	public override string GetDescription(int skillLvl) {
		return "Additional " + (PercentChance + PercentGain * (skillLvl - 1)).ToString("#0.#%") + " chance for 'Heal' item to appear each turn.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		// The seed covers only whether a deposit spawns, not where it appears.
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.AfterUpdateNewTurn += () => {
			if (_random.Range(0f, 1f) < PercentChance + PercentGain * (skillLvl - 1)) {
				Vector2 pos;
				// The first coin picks vertical or horizontal edges, and the second picks which
				// one. Integer Range excludes its maximum, so y runs 50 to 1249 and x runs 50 to
				// 1029.
				if (UnityEngine.Random.Range(0, 2) == 0) {
					if (UnityEngine.Random.Range(0, 2) == 0) {
						pos = new Vector3(50, UnityEngine.Random.Range(50, 1250));
					} else {
						pos = new Vector3(1030, UnityEngine.Random.Range(50, 1250));
					}
				} else {
					if (UnityEngine.Random.Range(0, 2) == 0) {
						pos = new Vector3(UnityEngine.Random.Range(50, 1030), 50);
					} else {
						pos = new Vector3(UnityEngine.Random.Range(50, 1030), 1250);
					}
				}
				// Hands the chosen point to the game manager, which creates the deposit.
				SolvaraMonoSingleton<CoreGameManager>.Instance.CreateDeposit("Heal", pos);
			}
		};
	}
}

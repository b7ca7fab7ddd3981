/*
 * Lets a unit use its support skill a second time in the same turn after a delay that shrinks with
 * level. The first activation in a turn records the turn number and starts a coroutine on the
 * fixed-update controller. That coroutine waits the delay and then clears
 * IsFriendshipSkillActivated. A later activation in the same turn only shows a toast and starts no
 * new timer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Allow reactivation of friendship skill within a turn
/// </summary>
public class QuickRecoveryPS : PassiveSkillBase {
	public float SecondsToReactivation = 3;
	public float SecondsReducedPerLvl = 0.05f;
	/// <summary>
	/// Starts at -1 so the first activation never matches the current turn number.
	/// </summary>
	private int _lastActivatedTurn = -1;

	public override string GetDescription(int skillLvl) {
		return "Support skills can be activated another time in the same turn after " + (SecondsToReactivation - (SecondsReducedPerLvl * (skillLvl - 1))).ToString("0.##") + " seconds.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		unitEntity.AfterFSActivate += a => {
			// A repeat activation within the recorded turn just announces the skill and returns.
			if (_lastActivatedTurn == SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber) {
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position, "QUICK RECOVERY", SolvaraColor.ElementColor1[(int) unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.7f);
				return;
			}
			_lastActivatedTurn = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
			// The delay is 3 - 0.05*(lvl-1) by default, so level 5 waits 2.8 seconds.
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ReactivateFSAfterTimeCoroutine(SecondsToReactivation - SecondsReducedPerLvl*(skillLvl - 1)));
		};
	}

	private IEnumerator ReactivateFSAfterTimeCoroutine(float seconds) {
		float t = 0;
		// Adds one fixed timestep each time it resumes. The loop runs while t is not past the
		// delay, so it ends on the first step beyond it.
		while (t <= seconds) {
			yield return null;
			t += Time.fixedDeltaTime;
		}
		// Gives up if the turn has moved on since activation or it is now another team's turn.
		if (_lastActivatedTurn != SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber || SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx != _unitEntity.TeamIndex) yield break;
		UserUnit userUnit = _unitEntity as UserUnit;
		// Only user units have the activated flag reset.
		if (userUnit == null) yield break;
		if (userUnit.IsFriendshipSkillActivated) {
			userUnit.IsFriendshipSkillActivated = false;
		}
	}
}

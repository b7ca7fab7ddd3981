/*
 * Fires the unit's support skill several times after a teammate creep dies. Init hooks
 * HandleIfKilled onto the death of every other creep on the team and of creeps spawned later, and
 * HandleOnDeath removes those hooks when this unit dies. Each kill queues HandleIfKilledCoroutine,
 * which blocks user input and waits for this unit to stop being active. It then activates a skill
 * ActivateTotalNumOfTimes times, ActivationInterval apart, before restoring input.
 */
using System.Collections;
using UnityEngine;

public class TitForTatPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float ActivationInterval = 0.5f;
	public int ActivateTotalNumOfTimes = 3;

	public override string GetDescription (int skillLvl)
	{
		return "This unit's support skill is activated " + ActivateTotalNumOfTimes + " times when a teammate is killed.";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		// must apply to current active users & also newly instantiated creep!
		var colliders = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam (unitEntity.TeamIndex);
		for (int i = 0; i < colliders.Length; i++) {
			if (colliders[i] == unitEntity)
				continue;

			var creep = colliders[i] as CreepUnit;
			if (creep == null)
				continue;

			creep.OnDeath += HandleIfKilled;
		}

		unitEntity.OnDeath += HandleOnDeath;
		SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress += HandleNewCreepsInstantiated;
	}

	void HandleNewCreepsInstantiated (CreepUnit[] creepUnits)
	{
		// Every non-null creep in the spawned batch is hooked, with no team check here.
		for (int i = 0; i < creepUnits.Length; i++) {
			if (creepUnits [i] == null)
				continue;

			creepUnits [i].OnDeath += HandleIfKilled;
		}
	}

	void HandleOnDeath (UnitEntity unit)
	{
		var colliders = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam (_unitEntity.TeamIndex);
		for (int i = 0; i < colliders.Length; i++) {
			if (colliders[i] == _unitEntity)
				continue;

			var creep = colliders[i] as CreepUnit;
			if (creep == null)
				continue;

			creep.OnDeath -= HandleIfKilled;
		}

		SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress -= HandleNewCreepsInstantiated;
	}

	void HandleIfKilled (UnitEntity unit)
	{
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator (HandleIfKilledCoroutine ());
	}

	IEnumerator HandleIfKilledCoroutine ()
	{
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		while (_unitEntity.IsActive) {
			yield return null;
		}

		// With the defaults the first activation happens at once, then two more each after a wait
		// of just over 0.5 s.
		int _timesActivated = 0;
		while (_timesActivated < ActivateTotalNumOfTimes) {
			if (_timesActivated > 0) {
				float t = 0f;
				while (t <= ActivationInterval) {
					yield return null;
					t += Time.fixedDeltaTime;
				}
			}

			// creeps will activate the support skill
			var creep = _unitEntity as CreepUnit;
			if (creep != null) {

				// activates the skill that has shortest cd
				// ignores the creep skill

				int shortestCDIdx = 0;
				// FSSkills and AttackSkillsCooldown share the index, so they must be the same
				// length. Skills named "Creep SS" are skipped and replace index 0 when it holds
				// one: cooldowns [0, 4, 3] with skill 0 so named give index 1, then 2.
				for (int i = 1; i < creep.AttackSkillsCooldown.Length; i++) {
					if (creep.FSSkills [i].name.Equals ("Creep SS"))
						continue;

					if (creep.FSSkills [shortestCDIdx].name.Equals ("Creep SS") || creep.AttackSkillsCooldown [shortestCDIdx] > creep.AttackSkillsCooldown [i])
						shortestCDIdx = i;
				}

				creep.FSSkills [shortestCDIdx].Activate ();
				

			} else {
				// Non-creep units activate nothing: input is restored and the coroutine ends
				// without the toast.
				SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
				yield break;
			}

			_timesActivated++;
		}

		SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (_unitEntity.transform.position, 
			"TIT FOR TAT",
			SolvaraColor.ElementColor1 [(int)_unitEntity.AssignedUnitData.Elem], 
			SolvaraColor.ElementColor2 [(int)_unitEntity.AssignedUnitData.Elem],
			0.7f);
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
}

/*
 * Gives a unit a level-scaled chance, on striking a unit, to push back that unit's next attack. A
 * creep gets one randomly chosen attack cooldown raised by a turn, and a user unit gets its
 * special skill delayed by a turn. _slowedUnits makes sure each struck unit is slowed at most once
 * per turn and is cleared when the turn ends.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Chance to delay attack countdown
/// </summary>
public class SlowEnemyOnHitPS : PassiveSkillBase {
	private UnityRandom _random;
	/// <summary>
	/// The chance is in whole percent: 20 plus 3 per level above 1.
	/// </summary>
	public float PercentChance = 20f;
	public float ChanceGain = 3f;

	/// <summary>
	/// Units already slowed this turn.
	/// </summary>
	private List<UnitEntity> _slowedUnits = new List<UnitEntity>();
	
	public SlowEnemyOnHitPS() {
	}

	public override string GetDescription(int skillLvl) {
		return (((skillLvl - 1) * ChanceGain + PercentChance) / 100f).ToString("#0.#%") + " chance to slow down 1 enemy attack by 1 turn upon striking.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.CollidedWithEnemyUnit += (obj) => {
			// At level 3, (20 + 6)/100 = 0.26.
			if (_random.Range(0f, 1f) < (PercentChance + ((skillLvl - 1) * ChanceGain)) / 100f) {
				if (_slowedUnits == null || !_slowedUnits.Contains(obj)) {
					_slowedUnits.Add(obj);
					CreepUnit creepUnit = obj as CreepUnit;
					if (creepUnit) {
						// Picks one of the creep's support skills at random using the same seeded
						// generator.
						int idx = _random.Range(0, creepUnit.FSSkills.Length);
						// If that cooldown is already above its base value, nothing is added and
						// no toast appears, but the unit stays marked for the turn.
						if (creepUnit.AttackSkillsCooldown[idx] > creepUnit.AssignedCreepUnitData.FS[idx].Cd) return;
						creepUnit.IncreaseAtkCd(1, idx);
					} else {
						UserUnit userUnit = obj as UserUnit;
						// User units have their special skill pushed back one turn instead.
						if (userUnit) userUnit.SpecialSkillTurnsBeforeUsable++;
					}
					Vector2 position = unitEntity.collider.ClosestPointOnBounds(obj.transform.position);
					SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(position, "SLOW", SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) unitEntity.AssignedUnitData.Elem], 0.8f);
				}
			}
		};
		// Clearing here lets the same units be slowed again next turn.
		unitEntity.AfterTurnEnds += a => {
			_slowedUnits.Clear();
		};
	}
}

/*
 * Gives each enemy collision a level-scaled chance to poison the enemy for 3 turns. It adds a
 * PoisonStatus from this unit or refreshes the one already there, and shows a toast where the two
 * meet.
 */
using UnityEngine;

public class VenomousPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float PercentChance = 20f;
	public float ChanceGain = 3f;

	private UnityRandom _random;

	public override string GetDescription (int skillLvl)
	{
		return (((skillLvl - 1) * ChanceGain + PercentChance) / 100f).ToString ("#0.#%") + " chance to poison enemies upon striking.";
	}

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		_random = new UnityRandom (unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

		unitEntity.CollidedWithEnemyUnit += delegate(UnitEntity obj) {
			// Chances are stored in percent: level 3 gives 20 + 3 × 2 = 26, so rolls strictly
			// below 0.26 poison.
			if (_random.Range (0f, 1f) < (PercentChance + ChanceGain * (skillLvl - 1)) / 100f) {
				var poisonStatus = obj.StatusControl.Find<PoisonStatus> (name, _unitEntity);
				if (poisonStatus == null) {
					poisonStatus = new PoisonStatus ();
					poisonStatus.Name = name;
					poisonStatus.Duration = 3;
					poisonStatus.OriginatorElem = obj.AssignedUnitData.Elem;
					obj.StatusControl.Add (poisonStatus, _unitEntity);
				} else {
					poisonStatus.Name = name;
					poisonStatus.Duration = 3;
					poisonStatus.Remaining = 3;
				}

				// The toast sits on this unit's collider bounds at the point nearest the enemy.
				var worldPos = (Vector2)unitEntity.collider.ClosestPointOnBounds (obj.transform.position);
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (worldPos, 
					"POISON",
					SolvaraColor.Dark1, 
					SolvaraColor.Dark2,
					0.75f);
			}
		};
	}
}

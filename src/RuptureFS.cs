/*
 * Applies bleed to every enemy in a single pass. For each enemy it attaches a pooled effect and a
 * "BLEED" toast, then adds a BleedStatus or refreshes the one already there. Activate sets
 * _isActive, and the enumerator clears it when it finishes, which happens on its first step.
 */
using System.Collections;
using UnityEngine;

public class RuptureFS : FriendshipSkillBase
{
	public int TurnDuration;

	public BleedEffect BleedPrefab;

	private bool _isActive;

	public override string GetDescription(int skillLvl)
	{
		return "Inflict the 'Bleed' status on all enemies for " + this.TurnDuration + " turns.";
	}

	public override bool IsActive
	{
		get
		{
			return this._isActive;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		ObjectPoolManager.CreatePool(this.BleedPrefab.gameObject, 10, false);
	}

	public override void Activate()
	{
		this._isActive = true;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivateEnumerator());
	}

	private IEnumerator ActivateEnumerator()
	{
		UnitEntity[] enemies = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(this._unitEntity.TeamIndex));
		for (int i = 0; i < enemies.Length; i++)
		{
			if (enemies[i] != null)
			{
				GameObject go = ObjectPoolManager.InstantiateGO(this.BleedPrefab.gameObject);
				BleedEffect bleedEffect = go.GetComponent<BleedEffect>();
				bleedEffect.transform.parent = enemies[i].transform;
				// The effect is placed in the enemy's local space, 10 units above its radius at z
				// 0.1.
				bleedEffect.transform.localPosition = new Vector3(0f, enemies[i].AssignedUnitData.Radius + 10f, 0.1f);
				bleedEffect.Activate();
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(enemies[i].transform.position, "BLEED", SolvaraColor.Red, SolvaraColor.Red, 0.75f);
				BleedStatus status = enemies[i].StatusControl.Find<BleedStatus>(null, null);
				if (status == null)
				{
					status = new BleedStatus();
					status.Name = base.name;
					status.Duration = this.TurnDuration;
					enemies[i].StatusControl.Add(status, this._unitEntity);
				}
				else
				{
					// Reapplying resets Remaining to the full TurnDuration rather than stacking,
					// so an enemy on 1 of 3 turns goes back to 3.
					status.Name = base.name;
					status.Duration = this.TurnDuration;
					status.Remaining = this.TurnDuration;
				}
			}
		}
		this._isActive = false;
		yield break;
	}
}

/*
 * Makes a unit's Spore Burst support skill buff teammates that its projectiles find. Init hooks
 * matching support skills and subscribes to turn changes and death. The turn handler re-arms a
 * once-per-turn toast flag, and the death handler unsubscribes both. Each projectile adds a
 * unit-search handler when created and removes it at cleanup.
 */
using UnityEngine;

/// <summary>
/// Allies in the radius of the affected support skill gain the buff types,
/// the toast is only shown once per turn regardless of number of targets.
/// </summary>
public class PollenPS : PassiveSkillBase {
	/// <summary>
	/// Bitmask of stat types to buff, passed whole to ModifierTypeHelper.SetStatusOnTarget.
	/// </summary>
	[BitMask(typeof(ModifierTypeEnum))] public ModifierTypeEnum BuffTypes;
	/// <summary>
	/// Must include the SporeBurst bit for any support skill to be hooked.
	/// </summary>
	[BitMask(typeof(PollenAffectedSkill))] public PollenAffectedSkill AffectedFS;
	public float PercentGain = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	public int Duration = 2;
	/// <summary>
	/// Set after the first toast and cleared on each turn change, so many buffed allies produce a
	/// single toast per turn.
	/// </summary>
	private bool _hasActivatedToast;

	public override string GetDescription(int skillLvl) {
		return "Allies in the radius of Spore Burst will increase their " + ModifierTypeHelper.ToString(BuffTypes) + " by " + (PercentGain + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for " + Duration + " turns.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_hasActivatedToast = false;
		UserUnit userUnit = unitEntity as UserUnit;
		if (userUnit != null) {
			// A user unit needs both the SporeBurst bit and a SporeBurstFS skill. Otherwise an
			// error is logged and Init returns before the turn and death subscriptions.
			if ((AffectedFS & PollenAffectedSkill.SporeBurst) > 0 && userUnit.FSSkill as SporeBurstFS) {
				userUnit.FSSkill.OnInitialiseFSProjectile += HandleOnInitialiseProjectile;
			} else {
				Debug.LogError("Assigning PS on non related FS");
				return;
			}
		} else {
			CreepUnit creepUnit = unitEntity as CreepUnit;
			for (int i = 0; i < creepUnit.FSSkills.Length; i++) {
				// For creeps, non-matching skills are skipped silently, and the subscriptions
				// below still run.
				if ((AffectedFS & PollenAffectedSkill.SporeBurst) > 0 && creepUnit.FSSkills[i] as SporeBurstFS) {
					creepUnit.FSSkills[i].OnInitialiseFSProjectile += HandleOnInitialiseProjectile;
				}
			}
		}
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
		unitEntity.OnDeath += HandleOnDeath;
	}

	private void HandleOnTurnChanged() {
		_hasActivatedToast = false;
	}
	
	private void HandleOnDeath(UnitEntity unit) {
		// Unhooks the turn and death handlers once the unit dies.
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
		_unitEntity.OnDeath -= HandleOnDeath;
	}

	/// <summary>
	/// Runs for each projectile a hooked skill creates.
	/// </summary>
	private void HandleOnInitialiseProjectile(FriendshipSkillEntity obj) {
		obj.FindUnitsInFS += HandleFindTargetsInFSEntity;
		obj.OnCleanUp += HandleFSEntityCleanUp;
	}

	private void HandleFSEntityCleanUp(FriendshipSkillEntity obj) {
		obj.FindUnitsInFS -= HandleFindTargetsInFSEntity;
		obj.OnCleanUp -= HandleFSEntityCleanUp;
	}

	private void HandleFindTargetsInFSEntity(FriendshipSkillEntity fsEntity, UnitEntity unitEntity) {
		// Only units on the same team, other than this unit itself, are buffed.
		if (_unitEntity != unitEntity && unitEntity != _unitEntity && unitEntity.TeamIndex == _unitEntity.TeamIndex) {
			// The amount is PercentGain + PercentGainPerLvl*(lvl-1). At level 3 that is 0.1 + 0.02
			// = 0.12, lasting Duration turns.
			ModifierTypeHelper.SetStatusOnTarget(unitEntity, BuffTypes, _unitEntity, name, PercentGain + PercentGainPerLvl * (_skillLvl - 1), Duration);
			if (!_hasActivatedToast) {
				// The toast is shown at the caster's position, not at the buffed ally.
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(_unitEntity.transform.position, "POLLEN", SolvaraColor.ElementColor1[(int) _unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) _unitEntity.AssignedUnitData.Elem], 0.7f);
				_hasActivatedToast = true;
			}
		}
	}
}

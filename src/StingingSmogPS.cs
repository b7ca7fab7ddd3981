/*
 * Gives friendship-skill hits a chance to weaken the struck enemy's damage reduction for a few
 * turns. Init hooks projectile creation on the unit's FS skill or each creep FS skill, recording
 * each projectile and attaching ChanceToWeakenDef and EntityCleanUp; the cleanup handler detaches
 * both. ChanceToWeakenDef either adds a new DefenseBoostStatus from this unit or refreshes the one
 * already there. IsActive holds while any recorded projectile is active.
 */
using System.Collections.Generic;

public class StingingSmogPS : PassiveSkillBase
{
	// stores the values of the skill params
	public float PercentChance = 0.1f;
	public float PercentGainPerLvl = 0.01f; // increase in chance per level
	public float DamageReductionPercent = 0.25f;
	public int NumTurns = 2;

	private UnityRandom _random;
	private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
	private Job _removeDelegates;

	public override string GetDescription (int skillLvl)
	{
		return "Support skill hits have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString ("#0.#%") + " chance to increase damage inflicted on struck enemies by " + 
			DamageReductionPercent.ToString ("#0.#%") + 
			" for " + NumTurns + (NumTurns > 1 ? " turns." : " turn.");
	}

    public override bool IsActive
    {
        get
        {
            for (int i = 0; i < _curEntities.Count; i++)
            {
                if (_curEntities[i].gameObject.activeSelf)
                    return true;
            }
            _curEntities.Clear();
            return false;
        }
    }

	public override void Init (UnitEntity unitEntity, int skillLvl)
	{
		base.Init (unitEntity, skillLvl);

		_random = new UnityRandom (unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

		var user = unitEntity as UserUnit;
		if (user != null) {
			user.FSSkill.OnInitialiseFSProjectile += delegate(FriendshipSkillEntity obj) {
				_curEntities.Add(obj);
				obj.AfterFSDamageTarget += ChanceToWeakenDef; 
				obj.OnCleanUp += EntityCleanUp;
			};
		} else {
			var creep = unitEntity as CreepUnit;
			for (int i = 0; i < creep.FSSkills.Length; i++) {
				creep.FSSkills [i].OnInitialiseFSProjectile += delegate(FriendshipSkillEntity obj) {
					_curEntities.Add(obj);
					obj.AfterFSDamageTarget += ChanceToWeakenDef; 
					obj.OnCleanUp += EntityCleanUp;
				};
			}
		}
	}

	void ChanceToWeakenDef (FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit)
	{
		// Unlike the breath skills there is no lastHit check, so every hit of a projectile rolls
		// separately.
		if (dmgObj.Target == null)
			return;

		// Level 1 procs on rolls up to 0.1, level 6 on rolls up to 0.1 + 0.01 × 5 = 0.15.
		if ((PercentChance + PercentGainPerLvl * (_skillLvl - 1)) < _random.Range (0f, 1f))
			return;

		var boost = dmgObj.Target.StatusControl.Find<DefenseBoostStatus> (name, _unitEntity);
		if (boost == null) {
			boost = new DefenseBoostStatus ();
			boost.Name = name;
			// The negated value is what the description shows as a damage increase; the default
			// 0.25 is stored as -0.25.
			boost.AddedDmgReductionMult = -DamageReductionPercent;
			boost.Duration = NumTurns;
			dmgObj.Target.StatusControl.Add (boost, _unitEntity);

			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (dmgObj.WorldPos, 
				"SMOG",
				SolvaraColor.ElementColor1 [(int)_unitEntity.AssignedUnitData.Elem], 
				SolvaraColor.ElementColor2 [(int)_unitEntity.AssignedUnitData.Elem],
				0.7f);

		} else {
			// A repeat proc from this unit resets the value and restarts NumTurns without a toast,
			// instead of adding a second status.
			boost.ResetValue (-DamageReductionPercent);
			boost.Duration = NumTurns;
			boost.Remaining = boost.Duration;
		}
	}

	void EntityCleanUp (FriendshipSkillEntity fsEntity)
	{
		fsEntity.AfterFSDamageTarget -= ChanceToWeakenDef;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}

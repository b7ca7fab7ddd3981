/*
 * Gives breath attacks a chance to put status effects on what they hit. Init hooks projectile
 * creation on the unit's friendship skill, or on each FS skill of a creep. Each new projectile is
 * recorded in _curEntities and gets ChanceToWeakenAtk and EntityCleanUp attached.
 * ChanceToWeakenAtk applies StatusTypes for NumTurns turns on a successful roll. EntityCleanUp
 * detaches both handlers, and IsActive reports whether any recorded projectile is still live.
 */
using System.Collections.Generic;

public class SmogEffectPS : PassiveSkillBase
{
	// stores the values of the skill params
	[BitMask(typeof(StatusTypeEnum))]
	public StatusTypeEnum StatusTypes;
	public float PercentChance = 0.1f;
	public float PercentGainPerLvl = 0.1f; // increase in percent chance per level
	public int NumTurns = 2;

	private UnityRandom _random;
    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
    private Job _removeDelegates;

    public override string GetDescription (int skillLvl)
	{
		return "Breath attacks have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString ("#0.#%") + " chance to inflict " + StatusTypeHelper.ToString (StatusTypes) + 
			" on enemies for " + NumTurns + (NumTurns > 1 ? " turns." : " turn.");
	}

    public override bool IsActive
    {
        get
        {
            // True as soon as one recorded projectile's GameObject is active; only when none are
            // is the list emptied, so finished projectiles do not pile up.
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

		// Ties the roll sequence to both the game's seed and this unit's index.
		_random = new UnityRandom (unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

		var user = unitEntity as UserUnit;
		if (user != null) {
			user.FSSkill.OnInitialiseFSProjectile += delegate(FriendshipSkillEntity obj) {
                _curEntities.Add(obj);
                obj.AfterFSDamageTarget += ChanceToWeakenAtk;
                obj.OnCleanUp += EntityCleanUp;
            };
		} else {
			var creep = unitEntity as CreepUnit;
			for (int i = 0; i < creep.FSSkills.Length; i++) {
				creep.FSSkills [i].OnInitialiseFSProjectile += delegate(FriendshipSkillEntity obj) {
                    _curEntities.Add(obj);
                    obj.AfterFSDamageTarget += ChanceToWeakenAtk;
                    obj.OnCleanUp += EntityCleanUp;
                };
			}
		}
	}

	void ChanceToWeakenAtk (FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit)
	{
		// Only the final hit rolls, so a multi-hit breath gets one chance rather than one per hit.
		if (!lastHit)
			return;

		if (dmgObj.Target == null)
			return;

		// Procs when the roll is at or below the chance: at level 3 it is 0.1 + 0.1 × 2 = 0.3, so
		// rolls up to 0.3 apply the status.
		if ((PercentChance + PercentGainPerLvl * (_skillLvl - 1)) < _random.Range (0f, 1f))
			return;

		StatusTypeHelper.SetStatusOnTarget (dmgObj.Target, StatusTypes, _unitEntity, name, NumTurns);

		SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast (dmgObj.WorldPos, 
			"SMOG",
			SolvaraColor.ElementColor1 [(int)_unitEntity.AssignedUnitData.Elem], 
			SolvaraColor.ElementColor2 [(int)_unitEntity.AssignedUnitData.Elem],
			0.7f);
	}

	void EntityCleanUp (FriendshipSkillEntity fsEntity)
	{
		fsEntity.AfterFSDamageTarget -= ChanceToWeakenAtk;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}

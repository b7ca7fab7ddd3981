/*
 * Gives breath attacks a chance to lower stat modifiers of what they hit. Init hooks projectile
 * creation on the unit's friendship skill, or on each FS skill of a creep, recording each
 * projectile and attaching ChanceToWeakenAtk and EntityCleanUp. On a projectile's last hit against
 * a target the chance is rolled. On success, every modifier in Modifiers is set on the target at
 * minus ModifierPercent for NumTurns turns. IsActive stays true while any recorded projectile is
 * active.
 */
using System.Collections.Generic;

public class SmogStatsPS : PassiveSkillBase
{
    // stores the values of the skill params
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    /// <summary>
    /// The chance is compared against a roll in [0,1). With the default of 0.1, 10% of hits proc, and
    /// the description shows "10%".
    /// </summary>
    public float PercentChance = 0.1f;
    public float PercentGainPerLvl = 0.01f; // increase in chance per level
    public float ModifierPercent = 0.1f;
    public int NumTurns = 2;

    private UnityRandom _random;
    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
    private Job _removeDelegates;

    public override string GetDescription(int skillLvl)
    {
        // The chance prints with "#0.#%" and the modifier with "0.0#%": level 5 gives 0.1 + 0.01 ×
        // 4 = 0.14 shown as "14%", while a ModifierPercent of 0.1 shows as "10.0%".
        return "Breath attacks have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance to reduce enemies' " + 
            ModifierTypeHelper.ToString(Modifiers) + " by " + ModifierPercent.ToString("0.0#%") +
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
            // Reached only when no recorded projectile is active; projectiles that already cleaned
            // up stay listed until this point.
            _curEntities.Clear();
            return false;
        }
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        var user = unitEntity as UserUnit;
        if (user != null)
        {
            // Each new breath projectile gets the proc and cleanup handlers; EntityCleanUp removes
            // both again so a finished projectile no longer fires them.
            user.FSSkill.OnInitialiseFSProjectile += delegate (FriendshipSkillEntity obj) {
                _curEntities.Add(obj);
                obj.AfterFSDamageTarget += ChanceToWeakenAtk; 
                obj.OnCleanUp += EntityCleanUp;
            };
        }
        else
        {
            var creep = unitEntity as CreepUnit;
            for (int i = 0; i < creep.FSSkills.Length; i++)
            {
                creep.FSSkills[i].OnInitialiseFSProjectile += delegate (FriendshipSkillEntity obj) {
                    _curEntities.Add(obj);
                    obj.AfterFSDamageTarget += ChanceToWeakenAtk; 
                    obj.OnCleanUp += EntityCleanUp;
                };
            }
        }
    }

    void ChanceToWeakenAtk(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit)
    {
        if (!lastHit)
            return;

        if (dmgObj.Target == null)
            return;

        // Returns unless the roll in [0,1) is at or below the chance, so a chance of 1 or more
        // always procs.
        if ((PercentChance + PercentGainPerLvl * (_skillLvl - 1)) < _random.Range(0f, 1f))
            return;

        // The sign is flipped here, so the default 0.1 is passed as -0.1.
        ModifierTypeHelper.SetStatusOnTarget(dmgObj.Target, Modifiers, _unitEntity, name, -ModifierPercent, NumTurns);

        SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos,
            "SMOG",
            SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem],
            SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem],
            0.7f);
    }
	
    void EntityCleanUp (FriendshipSkillEntity fsEntity)
	{
		fsEntity.AfterFSDamageTarget -= ChanceToWeakenAtk;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}

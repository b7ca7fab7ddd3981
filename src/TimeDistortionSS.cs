/*
 * Until the turn changes, gives each enemy struck by the active player unit a chance to be slowed
 * once. A creep has one attack's cooldown raised, and a player unit waits longer before its
 * special skill is usable. A list kept for each activation stops the same enemy being slowed
 * twice. The rolls come from a generator that is seeded again on each activation.
 */
using UnityEngine;
using System.Collections.Generic;

public class TimeDistortionSS : SpecialSkillBase
{
	public float BasePercentBonus;
	public float PercentGainPerLvl = 0.1f;
	public int NumOfTurnsCdIncreasesBy = 2;
	private List<UnitEntity> _slowedUnits = new List<UnitEntity>();
	private UserUnit _skillActiveOnUnit;
	private UnityRandom _random;
	
	public override string GetDescription(int skillLvl)
	{
		return "Active unit's strikes have a " + (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance to slow down one attack of each enemy you strike by " + NumOfTurnsCdIncreasesBy + ((NumOfTurnsCdIncreasesBy > 1)? " turns." : " turn.");
	}
	
	public override void Activate()
	{
		base.Activate();
		
		if (this._unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
    	    this._auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
        }
		
		// Seeding with the caster's UnitIdx plus the setup's RandomSeed makes the roll sequence
		// depend only on those two values.
		_random = new UnityRandom(this._unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		// The list is cleared on each activation, so enemies slowed during an earlier use can be
		// slowed again.
		_slowedUnits.Clear();
		
		this._skillActiveOnUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		this._skillActiveOnUnit.CollidedWithEnemyUnit += HandleCollisionWithEnemyUnit;
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += this.Deactivate;
	}
	
	public override void Deactivate()
	{
	    this._skillActiveOnUnit.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= this.Deactivate;
		base.Deactivate();
	}

	private void HandleCollisionWithEnemyUnit(UnitEntity enemy)
	{
		// The chance grows with level, e.g. 0.2 at level 2 gives 0.3. An enemy already in the list
		// is skipped without drawing a number.
		if(!_slowedUnits.Contains(enemy) && _random.Range(0f, 1f) < BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1))
		{			
			// The enemy is added before the type checks, so an enemy that is neither a creep nor a
			// player unit still counts as slowed.
			_slowedUnits.Add(enemy);
			CreepUnit creep = enemy as CreepUnit;
			if (creep != null)
			{
				// Creeps get one random attack delayed by NumOfTurnsCdIncreasesBy.
				creep.IncreaseAtkCd(NumOfTurnsCdIncreasesBy, _random.Range(0, creep.FSSkills.Length));
			}
			else
			{
    			UserUnit user = enemy as UserUnit;
    			if (user)
    			{
    			    // Player units instead wait NumOfTurnsCdIncreasesBy more turns for their special skill.
    			    user.SpecialSkillTurnsBeforeUsable += NumOfTurnsCdIncreasesBy;
    			}
			}
		}
	}
}

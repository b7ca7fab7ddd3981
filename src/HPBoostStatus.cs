/*
 * Adds a flat or fractional HP bonus to a unit and keeps its health at the same fraction when the
 * maximum changes. ApplyParameters and RemoveParameters each record the current HP fraction,
 * change HpBonus and HpMult, then rescale CurHp to the new maximum. Player units use their team's
 * pooled HP in CoreGameManager, which is recalculated for that team, while other units use their
 * own TotalHp. ResetValue removes and then reapplies the bonus, and CleanUp removes it.
 */
using UnityEngine;

public class HPBoostStatus : StatusData 
{
	public int AddedHP;
	public float AddedHPMult;

	public override string Description
	{
		get
		{
			if (AddedHP != 0)
			{
				return (AddedHP > 0? "+" : string.Empty) + AddedHP + " HP";
			}
			else
			{
				return (AddedHPMult > 0? "+" : string.Empty) + AddedHPMult.ToString("0.#%") + " HP";
			}
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "HP";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
		    if (AddedHP > 0 || AddedHPMult > 0)
		    {
				return BuffTypeEnum.Positive;
		    }
            return BuffTypeEnum.Negative;
		}
	}
	
	public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
	{
		base.Initialise(affectedUnit, originator, reinitFromSave);
		
		if (!reinitFromSave)
		{
		    ApplyParameters();
		}
	}

	/// <summary>
	/// The current bonus is removed before the new amount is stored, so both the parameters and the
	/// HP fraction move from the old bonus to the new one.
	/// </summary>
	public void ResetValue(int amt)
	{
	    RemoveParameters();
		AddedHP = amt;
		AddedHPMult = 0;
	    ApplyParameters();
	}

	public void ResetValue(float amt)
	{
	    RemoveParameters();
		AddedHP = 0;
		AddedHPMult = amt;
	    ApplyParameters();
	}

	public override void CleanUp()
	{
	    RemoveParameters();
		base.CleanUp();
	}
	
	public override void UpdateTurnEnd()
	{
        base.UpdateDuration();
	}
	
	/// <summary>
	/// The fraction must be read before the parameters change, because afterwards the maximum
	/// already includes the bonus.
	/// </summary>
	private void ApplyParameters()
	{
	    UserUnit affectedUser = this.AffectedUnit as UserUnit;
		if (affectedUser != null)
		{
			// Team index 1 reads the team 1 pool, and any other index reads the team 2 pool.
			float curHpPercent = 1;
			if (affectedUser.TeamIndex == 1)
			{
				curHpPercent = (float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
			}
			else
			{
				curHpPercent = (float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP;
			}
			
	        AffectedUnit.StatusControl.Parameters.HpBonus += AddedHP;
		    AffectedUnit.StatusControl.Parameters.HpMult += AddedHPMult;
			
			// The team maximum is recalculated so the next read includes the bonus. The unit's
			// CurHp is then set to the saved fraction of it, e.g. 600 of 1000 is 0.6, and a new
			// maximum of 1200 gives 720.
			SolvaraMonoSingleton<CoreGameManager>.Instance.CalculateTeamIdxMaxHp(affectedUser.TeamIndex);
			if (affectedUser.TeamIndex == 1)
			{
				int newHP = Mathf.FloorToInt(curHpPercent * SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP);
				this.AffectedUnit.CurHp = newHP;
			}
			else
			{
				int newHP = Mathf.FloorToInt(curHpPercent * SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP);
				this.AffectedUnit.CurHp = newHP;
			}
		}
		else
		{
			// TotalHp is read again after the parameter change, so the fraction carries over to
			// whatever total the new parameters give, e.g. 150 of 300 with a new total of 400
			// gives 200.
			float curHpPercent = (float)AffectedUnit.CurHp / AffectedUnit.TotalHp;
			AffectedUnit.StatusControl.Parameters.HpBonus += AddedHP;
			AffectedUnit.StatusControl.Parameters.HpMult += AddedHPMult;
			int newHP = Mathf.FloorToInt(curHpPercent * AffectedUnit.TotalHp);
			this.AffectedUnit.CurHp = newHP;
		}
	}
	
	/// <summary>
	/// Repeats the ApplyParameters steps with the amounts subtracted, so health keeps its fraction
	/// as the maximum shrinks. FloorToInt rounds down, e.g. 0.3335 of 1000 gives 333.
	/// </summary>
	private void RemoveParameters()
	{
	    UserUnit affectedUser = this.AffectedUnit as UserUnit;
		if (affectedUser != null)
		{
			float curHpPercent = 1;
			if (affectedUser.TeamIndex == 1)
			{
				curHpPercent = (float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
			}
			else
			{
				curHpPercent = (float)SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP;
			}
			
	        AffectedUnit.StatusControl.Parameters.HpBonus -= AddedHP;
		    AffectedUnit.StatusControl.Parameters.HpMult -= AddedHPMult;
			
			SolvaraMonoSingleton<CoreGameManager>.Instance.CalculateTeamIdxMaxHp(affectedUser.TeamIndex);
			if (affectedUser.TeamIndex == 1)
			{
				int newHP = Mathf.FloorToInt(curHpPercent * SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP);
				this.AffectedUnit.CurHp = newHP;
			}
			else
			{
				int newHP = Mathf.FloorToInt(curHpPercent * SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP);
				this.AffectedUnit.CurHp = newHP;
			}
		}
		else
		{
			float curHpPercent = (float)AffectedUnit.CurHp / AffectedUnit.TotalHp;
			AffectedUnit.StatusControl.Parameters.HpBonus -= AddedHP;
			AffectedUnit.StatusControl.Parameters.HpMult -= AddedHPMult;
			int newHP = Mathf.FloorToInt(curHpPercent * AffectedUnit.TotalHp);
			this.AffectedUnit.CurHp = newHP;
		}
	}
}

/*
 * When activated, hooks the current active player unit's AfterStrikeHit event, and that unit's
 * first few hits put a 3-turn BleedStatus on the target. If the skill's owner is not the active
 * unit, the aura tweens over and user input stays off for 1.5 times the tween duration. The skill
 * deactivates on a turn change, or on the first hit after its charges run out.
 */
using UnityEngine;

public class ShredSS : SpecialSkillBase
{
	public int BaseClawHits = 1;
	public float GainPerLvl = 0.5f;
	
	private int _totalClawHits;
	/// <summary>
	/// Stores the unit whose event was hooked, so Deactivate unhooks that same unit even if the
	/// active unit has changed.
	/// </summary>
	private UserUnit _skillActiveOnUnit;
	
	public override string GetDescription(int skillLvl)
	{
		// An odd level counts as the level below it, so with GainPerLvl 0.5 levels 2 and 3 both
		// add 1 hit and level 4 adds 2.
		return "Active unit's first " + (BaseClawHits + Utility.FloatToInt(skillLvl % 2 == 1 ? (skillLvl - 1) * GainPerLvl : skillLvl * GainPerLvl)).ToString("0.##") + " attacks will cause enemies to bleed (8% of current HP per turn) for 3 turns.";
	}
	
	public override void Activate()
	{
		if (this._unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
			this._auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f, () => 
			{
				SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
			}));
		}
		
		this._totalClawHits = BaseClawHits + Utility.FloatToInt(_skillLvl % 2 == 1 ? (_skillLvl - 1) * GainPerLvl : _skillLvl * GainPerLvl);
		this._skillActiveOnUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		this._skillActiveOnUnit.AfterStrikeHit += HandleStrikeEnemyUnit;
		// A turn change ends the skill through Deactivate.
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += this.Deactivate;
	}
	
	public override void Deactivate()
	{
	    this._skillActiveOnUnit.AfterStrikeHit -= HandleStrikeEnemyUnit;
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= this.Deactivate;
		base.Deactivate();
	}
	
	private void HandleStrikeEnemyUnit(DamageObject dmgObj)
	{
		if (dmgObj.Target == null)
		{
		    return;
		}
		
		// Each hit spends one charge. The hit after the last charge deactivates the skill instead
		// of causing a bleed.
		if (_totalClawHits > 0)
		{
	        _totalClawHits--;
    		BleedStatus bleedStatus = dmgObj.Target.StatusControl.Find<BleedStatus>();
    		if (bleedStatus == null)
    		{
    			bleedStatus = new BleedStatus();
    			bleedStatus.Name = this.name;
    			bleedStatus.Duration = 3;
    			dmgObj.Target.StatusControl.Add(bleedStatus, _unitEntity);
    		}
    		else if (bleedStatus.Remaining <= 1)
    		{
    			bleedStatus.Remaining = 3;
    			bleedStatus.Duration = 3;
    			bleedStatus.Name = this.name;
    		}
    		
    		SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SHRED", SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem], 0.7f);
		}
		else
		{
		    this.Deactivate();
		}
	}
}

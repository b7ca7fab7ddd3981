/*
 * Lets the active player unit mark enemies with a FesterStatus for a limited number of strikes.
 * Activate works out the hit budget from the skill level and the owner's chosen attribute. It then
 * hooks the active unit's AfterStrikeHit event and the turn change, so the effect ends with the
 * turn at the latest. Each marking hit spends one from the budget, applies or refreshes the status
 * and shows a toast. When the budget reaches zero, or the turn changes, Deactivate unhooks both
 * events from the unit stored in _skillActiveOnUnit.
 */
using System;
using UnityEngine;

public class FesterSS : SpecialSkillBase
{
    public AttributeEnum AttributeType; // should match what inside the FS using this AttackBond		
    public int BaseFesterHits = 1;
    public float GainPerLvl = 0.5f;
    public int StatusNumTurns = 3;
    int _hitsLeft;
    private UserUnit _skillActiveOnUnit;

    public override string GetDescription(int skillLvl)
    {
        // The level term grows every second level. With GainPerLvl 0.5, level 1 adds 0, levels 2
        // and 3 add 1 and level 4 adds 2, so BaseFesterHits 1 gives 1, 2, 2 and 3 hits. The bonus
        // from CalculateAdditionalHits is not included in this number.
        return "Active unit's first " + (BaseFesterHits + Utility.FloatToInt(skillLvl % 2 == 1 ? (skillLvl - 1) * GainPerLvl : skillLvl * GainPerLvl)) + " attacks will prevent enemy from healing. No. of effective strikes increase with " + AttributeType.ToString().ToUpper() + " and unit level.";
    }

    public override void Activate()
    {
        // transfer aura to unit that will activate skill
        if (_unitEntity != CoreGameManager.Instance.CurActivePlayerUnit)
        {
            // Input stays off while the aura tweens over to the active unit, and the callback
            // turns it back on after 1.5 times the tween duration. The skill logic below runs at
            // once, without waiting for the tween.
            CoreGameInputController.Instance.EnableUserInput = false;
            _auraEffect.TransferToUnitTween(CoreGameManager.Instance.CurActivePlayerUnit);
            CoreGameFixedUpdateController.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f,
                () =>
                {
                    CoreGameInputController.Instance.EnableUserInput = true;
                }));
        }
        // skill logic after this line
        this._hitsLeft = BaseFesterHits + Utility.FloatToInt(_skillLvl % 2 == 1 ? (_skillLvl - 1) * GainPerLvl : _skillLvl * GainPerLvl);
        // The attribute bonus uses the skill owner's stats, not the active unit's.
        this._hitsLeft += CalculateAdditionalHits();

        _skillActiveOnUnit = CoreGameManager.Instance.CurActivePlayerUnit;
        // Deactivate unhooks from this stored unit, so the field must keep pointing at it until
        // the skill ends.
        _skillActiveOnUnit.AfterStrikeHit += HandleCollisionWithEnemyUnit;

        CoreGameManager.Instance.OnTurnChanged += this.Deactivate;
    }

    public override void Deactivate()
    {
        _skillActiveOnUnit.AfterStrikeHit -= HandleCollisionWithEnemyUnit;
        CoreGameManager.Instance.OnTurnChanged -= this.Deactivate;
        base.Deactivate();
    }

    void HandleCollisionWithEnemyUnit(DamageObject dmgObj)
    {
		// A hit with no target spends nothing and does not end the skill.
		if (dmgObj.Target == null)
		{
			return;
		}

        if (_hitsLeft > 0)
        {
            _hitsLeft -= 1;
            FesterStatus festerStatus = dmgObj.Target.StatusControl.Find<FesterStatus>(null, null);
            if (festerStatus == null)
            {
                festerStatus = new FesterStatus();
                festerStatus.Name = this.name;
                festerStatus.Duration = StatusNumTurns;
                dmgObj.Target.StatusControl.Add(festerStatus, _unitEntity);
            }
            else
            {
                // An existing status is only refreshed when it is on its last turn or past it. A
                // hit on a target with more turns left still spends one hit but leaves the status
                // as it is.
                if (festerStatus.Remaining <= 1)
                {
                    festerStatus.Remaining = StatusNumTurns;
                    festerStatus.Duration = StatusNumTurns;
                    festerStatus.Name = this.name;
                }
            }

            SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                    dmgObj.WorldPos,
                "FESTER",
                SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem],
                SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem],
                0.7f);
            
        }
		
        // Reaching zero ends the skill right after the last marking hit instead of waiting for the
        // turn change.
        if (_hitsLeft <= 0)
        {
            Deactivate();
        }
    }

    private int CalculateAdditionalHits()
    {
        switch (AttributeType)
        {
            case AttributeEnum.ATK:
                // For example, UnitAtk 300 and Level 30 give 2 + 1 = 3 extra hits.
                return Utility.FloatToInt((_unitEntity.UnitAtk / 150f) + (_unitEntity.Level / 30f));
            case AttributeEnum.HP:
                return Utility.FloatToInt((_unitEntity.UnitHp / 700f) + (_unitEntity.Level / 30f));
            case AttributeEnum.REC:
                return Utility.FloatToInt((_unitEntity.UnitRec / 200f) + (_unitEntity.Level / 30f));
            case AttributeEnum.SPD:
                return Utility.FloatToInt((_unitEntity.UnitAtk / 370f) + (_unitEntity.Level / 30f));
            // Any other attribute type adds no extra hits.
            default:
                return 0;
        }
    }

}

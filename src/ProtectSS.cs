/*
 * Links every non-null unit of the team returned by GetOpposingTeamIdx for the caster's team to
 * the caster for a number of turns, so any damage aimed at those units is retargeted to the
 * caster. Activate records the turn number, plays a power-boost effect attached to the caster and
 * subscribes the damage, death and turn-change handlers. Each turn change checks how many turns
 * have passed; once the level-based duration is reached, it unhooks the redirect, clears the list
 * and ends the aura.
 */
using System.Collections.Generic;
using UnityEngine;

public class ProtectSS
    : SpecialSkillBase
{
    public int Duration = 1;
    public int DurationGain = 1;
    public PowerBoostEffect PowerBoostPrefab;

    /// <summary>
    /// Units whose BeforeDamageTarget is hooked, kept so the end-of-duration cleanup can unhook
    /// them.
    /// </summary>
    List<UnitEntity> affectedUnits;
    /// <summary>
    /// Turn number at activation; the elapsed-turn check counts from it.
    /// </summary>
    int _turnActivated;

    public override string GetDescription(int skillLvl)
    {
        return "Protect all allies for " + (Duration + DurationGain * (skillLvl - 1)) + " turns, taking all incoming damage in their place.";
    }

    public override void Activate()
    {
        _turnActivated = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;

        GameObject go = ObjectPoolManager.InstantiateGO(PowerBoostPrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);

        PowerBoostEffect powerBoostEffect = go.GetComponent<PowerBoostEffect>();

        // Parenting the effect to the caster makes it follow the caster as it moves.
        go.transform.parent = _unitEntity.transform;
        powerBoostEffect.Play(_unitEntity, SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]);

        var units = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex));
        affectedUnits = new List<UnitEntity>(units.Length);

        for (int i = 0; i < units.Length; ++i)
        {
            if (units[i] != null)
            {
                units[i].BeforeDamageTarget += HandleRedirectDamage;
                units[i].OnDeath += HandleRemoveListener;
                affectedUnits.Add(units[i]);
            }
        }

        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleRemoveAllListeners;
    }

    void HandleRedirectDamage(DamageObject dmgObj)
    {
        dmgObj.Target = _unitEntity;
        // The hit point moves to the spot on the caster's collider bounds nearest the attacker, so
        // hit effects appear on the caster rather than on the original target.
        Vector2 pos = dmgObj.Target.collider.ClosestPointOnBounds(dmgObj.Originator.transform.position);
        dmgObj.WorldPos = pos;
    }

    void HandleRemoveAllListeners()
    {
        // Duration 1 with gain 1 at level 2 gives 2 turns: if activated on turn 5, this passes
        // once the handler sees turn 7.
        if ((SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber - _turnActivated) >= (Duration + (DurationGain * (_skillLvl - 1))))
        {
            foreach (var item in affectedUnits)
            {
                // Null entries are skipped.
                if (item != null)
                {
                    item.BeforeDamageTarget -= HandleRedirectDamage;
                }
            }

            affectedUnits.Clear();
            SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleRemoveAllListeners;
            _auraEffect.Deactivate();
        }
    }

    void HandleRemoveListener(UnitEntity unit)
    {
        // A dying unit is unhooked at once, so it stops redirecting before the duration ends.
        unit.BeforeDamageTarget -= HandleRedirectDamage;
        unit.OnDeath -= HandleRemoveListener;
    }
}

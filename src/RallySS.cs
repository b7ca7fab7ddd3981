/*
 * Gives every non-null unit on the caster's team a percentage status of the selected modifier
 * types for a set number of turns. A coroutine on the fixed-update controller disables input,
 * tweens the aura to all allies and waits for that tween before applying each status and spawning
 * a power-boost effect on each unit. The skill deactivates right after the statuses are applied,
 * but input stays off until the last effect's particle duration has elapsed.
 */
using System.Collections;
using UnityEngine;

public class RallySS : SpecialSkillBase
{
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float BasePercent;
    public float PercentGainPerLvl = 0.1f;
    public int Duration = 1;
    public PowerBoostEffect PowerBoostPrefab;

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        // Five pooled effects, one for each unit that receives one.
        ObjectPoolManager.CreatePool(PowerBoostPrefab.gameObject, 5, false);
    }

    public override string GetDescription(int skillLvl)
    {
        return "All teammates gain " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + (Duration > 1 ? " turns." : " turn.");
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivationCoroutine());
    }

    IEnumerator ActivationCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        float t = 0f;
        // The first t = 0f line is overwritten just below; the tween wait starts from the second.
        _auraEffect.TransferToAllAllyTween();

        t = 0f;

        // Waits 1.5 times the transfer tween duration, so statuses appear after the aura reaches
        // the allies.
        while (t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f)
        {
            yield return null;
            t += Time.fixedDeltaTime;
        }

        float effectDuration = 0f;

        UnitEntity[] units = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);

        for (int i = 0; i < units.Length; ++i)
        {
            if (units[i] != null)
            {
                // Level 3 with BasePercent 0.2 and gain 0.1 applies 0.4 to every flagged modifier,
                // for Duration turns.
                ModifierTypeHelper.SetStatusOnTarget(units[i], Modifiers, _unitEntity, name, BasePercent + PercentGainPerLvl * (_skillLvl - 1), Duration);

                GameObject effectGO = ObjectPoolManager.InstantiateGO(PowerBoostPrefab.gameObject, units[i].transform.position, Quaternion.identity);
                PowerBoostEffect effect = effectGO.GetComponent<PowerBoostEffect>();
                effectGO.transform.parent = units[i].transform;
                effect.Play(units[i], SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]);
                // Overwritten per unit, so the final wait uses the duration of the last unit
                // processed; with no units it stays 0.
                effectDuration = effect.AuraParticleSys.duration;
            }
        }

        // The skill ends here while the visual keeps playing; only the input unlock waits for it.
        Deactivate();
        t = 0f;

        while (t <= effectDuration)
        {
            yield return null;
            t += Time.fixedDeltaTime;
        }

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }
}

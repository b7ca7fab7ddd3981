/*
 * Grants damage immunity for the rest of a turn when a hit takes health across a level-scaled
 * threshold, at most TimesPerStage times. For a user unit it watches every teammate and, on
 * trigger, raises DmgImmuneStack on all of them; any other unit watches and protects only itself.
 * The flag _isIronWillOn is shared by every handler, so only one activation can be live at a time,
 * and the next AfterTurnEnds undoes exactly the stacks it added.
 */
using UnityEngine;

public class IronWillPS : PassiveSkillBase
{
    public float PercentageToActivate;
    public float PercentGain;
    public int TimesPerStage = 1;

    private bool _isIronWillOn;
    private int _timesActivated;

    public override string GetDescription(int skillLvl)
    {
        // The threshold falls as level rises: a 0.3 base with 0.02 gain at level 3 gives 26%.
        return "If your health falls below " + (PercentageToActivate - (PercentGain * (skillLvl - 1))).ToString("#0.#%") + ", you gain invulnerability for the rest of the turn. ("+TimesPerStage+" times per stage)";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        // The activation count restarts only when Init runs.
        _timesActivated = 0;

        float percentActivate = (PercentageToActivate - (PercentGain * (skillLvl - 1)));

        UserUnit uu = unitEntity as UserUnit;
        if (uu)
        {
            UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unitEntity.TeamIndex);
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null)
                    continue;

                // The loop variable i is shared across iterations of a for loop, so each closure
                // needs its own copy to read its own teammate.
                int idx = i;

                targets[i].AfterTakingDamage += (obj) =>
                {
                    // Fires only when this hit crossed the threshold: the HP ratio is now below
                    // it, but CurHp plus the hit's damage is above it. For example, with TotalHp
                    // 1000, a 0.3 threshold and CurHp 250 after 100 damage, 0.25 < 0.3 and
                    // 350/1000 = 0.35 > 0.3, so it fires; the teammate must also still have HP
                    // left.
                    if (((float)targets[idx].CurHp) / ((float)targets[idx].TotalHp) < percentActivate
                        && (((float)targets[idx].CurHp + obj.OriginalDmg + obj.AdditionalDmg) / ((float)targets[idx].TotalHp)) > percentActivate
                        && targets[idx].CurHp > 0 && !_isIronWillOn && _timesActivated < TimesPerStage)
                    {
                        _isIronWillOn = true;
                        _timesActivated++;

                        for (int j = 0; j < targets.Length; j++)
                        {
                            if (targets[j] == null)
                                continue;

                            targets[j].StatusControl.Parameters.DmgImmuneStack++;
                        }

                        SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                                (Vector2)unitEntity.transform.position, "IRON WILL",
                                SolvaraColor.GetElementColor1(unitEntity.AssignedUnitData.Elem),
                                SolvaraColor.GetElementColor2(unitEntity.AssignedUnitData.Elem),
                                0.75f);
                    }
                };

                // The turn end of any teammate clears immunity for the whole team, and the flag
                // check keeps each decrement matched to a single increment.
                targets[i].AfterTurnEnds += (obj) =>
                {
                    if (_isIronWillOn)
                    {
                        _isIronWillOn = false;

                        for (int j = 0; j < targets.Length; j++)
                        {
                            if (targets[j] == null)
                                continue;

                            targets[j].StatusControl.Parameters.DmgImmuneStack--;
                        }
                    }
                };
            }
        }
        else
        {
            // A unit that is not a user unit only watches and protects itself, using the same
            // crossing test as above.
            unitEntity.AfterTakingDamage += (obj) =>
            {
                if (((float)unitEntity.CurHp) / ((float)unitEntity.TotalHp) < percentActivate
                        && (((float)unitEntity.CurHp + obj.OriginalDmg + obj.AdditionalDmg) / ((float)unitEntity.TotalHp)) > percentActivate
                        && unitEntity.CurHp > 0 && !_isIronWillOn && _timesActivated < TimesPerStage)
                {
                    _isIronWillOn = true;
                    _timesActivated++;
                    unitEntity.StatusControl.Parameters.DmgImmuneStack++;

                    SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                            (Vector2)unitEntity.transform.position, "IRON WILL",
                            SolvaraColor.GetElementColor1(unitEntity.AssignedUnitData.Elem),
                            SolvaraColor.GetElementColor2(unitEntity.AssignedUnitData.Elem),
                            0.75f);
                }
            };

            unitEntity.AfterTurnEnds += (obj) =>
            {
                if (_isIronWillOn)
                {
                    _isIronWillOn = false;
                    unitEntity.StatusControl.Parameters.DmgImmuneStack--;
                }
            };
        }
    }
}

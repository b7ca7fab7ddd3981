/*
 * Poisons every living unit on the opposing team when activated. Init pre-creates a pool for the
 * fumes effect. Activate marks the skill active and schedules ActivateEnumerator. That enumerator
 * plays one pooled effect, applies or refreshes a PoisonStatus with a toast on each non-null
 * enemy, and clears the active flag.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ToxicFumesFS : FriendshipSkillBase
{
    public int TurnDuration;
    public ToxicFumesEffect ToxicFumesPrefab;
    
    private bool _isActive;

    public override string GetDescription(int skillLvl)
    {
        return "Poisons all enemies for " + TurnDuration + " turns.";
    }

    public override bool IsActive
    {
        get
        {
            return _isActive;
        }
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        // Creates one pooled instance up front so activation can take it from the pool.
        ObjectPoolManager.CreatePool(ToxicFumesPrefab.gameObject, 1, false);
    }

    public override void Activate()
    {
        _isActive = true;
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateEnumerator());
    }

    private IEnumerator ActivateEnumerator()
    {
        UnitEntity[] enemies = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex));

        GameObject go = ObjectPoolManager.InstantiateGO(ToxicFumesPrefab.gameObject);
        ToxicFumesEffect fumesEffect = go.GetComponent<ToxicFumesEffect>();
        fumesEffect.CasterUnit = _unitEntity;
        fumesEffect.Activate();

        for (int i = 0; i < enemies.Length; i++)
        {
            if (enemies[i] != null)
            {
                // Keeps one PoisonStatus per unit: an existing one is refreshed rather than
                // stacked.
                PoisonStatus status = enemies[i].StatusControl.Find<PoisonStatus>(null, null);

                if (status == null)
                {
                    status = new PoisonStatus();
                    status.Name = this.name;
                    status.Duration = TurnDuration;
                    enemies[i].StatusControl.Add(status, _unitEntity);
                }
                else
                {
                    status.Name = this.name;
                    status.Duration = TurnDuration;
                    // The refresh resets Remaining too. With TurnDuration 3, a poison with 1 turn
                    // left goes back to 3.
                    status.Remaining = TurnDuration;
                }

                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(enemies[i].transform.position,
                                                                            "POISON",
                                                                            SolvaraColor.Dark1,
                                                                            SolvaraColor.Dark2,
                                                                            0.75f);
            }
        }

        // All the work happens on the enumerator's first step, so IsActive is true only until that
        // step runs.
        _isActive = false;
        yield break;
    }

}

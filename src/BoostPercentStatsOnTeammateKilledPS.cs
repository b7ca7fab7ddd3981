/*
 * On creep units, strengthens the chosen modifiers by a per-kill percentage each time a teammate
 * dies. Init listens for the death of every unit in the team and of creeps spawned mid-game.
 * HandleOnDeath counts the death, stops listening to that unit and re-applies the status with the
 * running total. When the owning unit itself dies, listening for new spawns stops.
 */
using UnityEngine;

public class BoostPercentStatsOnTeammateKilledPS : PassiveSkillBase {
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float BasePercentBonus = 0.1f;
    public float PercentGainPerLvl = 0.1f;

    private int _numOfTeammatesKilled;

    public override string GetDescription(int skillLvl) {
        return "Strengthen unit's " + ModifierTypeHelper.ToString(this.Modifiers) + " by " + (this.BasePercentBonus + this.PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for each teammate killed.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._numOfTeammatesKilled = 0;
        var userUnit = unitEntity as UserUnit;
        if (userUnit != null) {
            Debug.LogError("BoostPercentStatsOnTeammateKilledPS is creep only passive");
            return;
        }

        var teamUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unitEntity.TeamIndex);
        for (int i = 0; i < teamUnits.Length; i++)
            teamUnits[i].OnDeath += HandleOnDeath;

        SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress += HandleNewCreepsInstantiated;
    }

    private void HandleNewCreepsInstantiated(CreepUnit[] creepUnits) {
        for (int i = 0; i < creepUnits.Length; i++)
            creepUnits[i].OnDeath += HandleOnDeath;
    }

    private void HandleOnDeath(UnitEntity unit) {
        ++this._numOfTeammatesKilled;
        // The counter is raised before the self check, so the owner's own death is counted too.
        unit.OnDeath -= this.HandleOnDeath;
        if (unit == this._unitEntity) {
            SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress -= HandleNewCreepsInstantiated;
        } else {
            // Passes the cumulative value: base 0.1 and gain 0.1 give 0.2 per kill at level 2, so
            // the third counted death passes 0.6.
            ModifierTypeHelper.SetStatusOnTarget(this._unitEntity, this.Modifiers, this._unitEntity, this.name, this._numOfTeammatesKilled * (this.BasePercentBonus + this.PercentGainPerLvl * (this._skillLvl - 1)), -1);
        }
    }
    
}

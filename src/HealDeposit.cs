using UnityEngine;

/// <summary>
/// Heals the unit's team by PercentHeal percent (0..100) of the team's total REC.
/// </summary>
public class HealDeposit : DepositEntity
{
    public float PercentHeal = 100f;

    protected override void ApplyTo(UserUnit unit, float boostMult)
    {
        int teamRec = 0;
        UnitEntity[] team = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unit.TeamIndex);
        for (int i = 0; i < team.Length; i++)
        {
            if (team[i] != null) teamRec += team[i].TotalRec;
        }
        // Example: team REC 500 at 100% with a 0.3 boost heals 650. Fester stops the heal.
        int healAmt = Mathf.FloorToInt(teamRec * (PercentHeal / 100f) * boostMult);
        if (unit.StatusControl.Parameters.FesterStack > 0) healAmt = 0;
        unit.CurHp += healAmt;
        SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(unit.transform.position, healAmt.ToString());
    }
}

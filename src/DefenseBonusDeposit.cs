/// <summary>
/// Cuts the damage the unit takes by PercentBonus (0.3 = -30%) until its next turn starts.
/// </summary>
public class DefenseBonusDeposit : DepositEntity
{
    public float PercentBonus = 0.3f;

    protected override void ApplyTo(UserUnit unit, float boostMult)
    {
        unit.StatusControl.Add(new DefenseBoostStatus { Name = name, AddedDmgReductionMult = PercentBonus * boostMult, Duration = 1 }, unit);
    }
}

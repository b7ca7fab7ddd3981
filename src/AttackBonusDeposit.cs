/// <summary>
/// Raises the unit's ATK by PercentBonus (0.5 = +50%) until its turn ends.
/// </summary>
public class AttackBonusDeposit : DepositEntity
{
    public float PercentBonus = 0.5f;

    protected override void ApplyTo(UserUnit unit, float boostMult)
    {
        unit.StatusControl.Add(new AttackBoostStatus { Name = name, AddedATKMult = PercentBonus * boostMult, Duration = 1 }, unit);
    }
}

/// <summary>
/// Speeds the moving unit up by PercentBonus of its maximum launch speed and lengthens its move.
/// </summary>
public class SpeedBonusDeposit : DepositEntity
{
    public float PercentBonus = 0.5f;

    protected override void ApplyTo(UserUnit unit, float boostMult)
    {
        unit.AddVelocityMultBasedOnMax(PercentBonus * boostMult);
    }
}

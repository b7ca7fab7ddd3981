/// <summary>
/// Adds a level-based fraction of the unit's maximum speed each time it collides with an enemy, for
/// at most NumRebounds collisions per activation; the counter resets on Activate and the collision
/// handler is removed on Deactivate.
/// </summary>
public class SecondWindSS : SpecialSkillBase
{
    public float BaseSpdPercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public int NumRebounds = 1;

    int _count;

    public override string GetDescription(int skillLvl)
    {
        return (BaseSpdPercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of Initial Speed is added after each enemy ricochet (Max. 5 times).";
    }

    public override void Activate()
    {
        base.Activate();
        // Resetting here gives every activation a full rebound allowance.
        _count = 0;
        _unitEntity.CollidedWithEnemyUnit += HandleCollisionWithEnemyUnit;
    }
	
    public override void Deactivate()
    {
        _unitEntity.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;
        base.Deactivate();
    }

    void HandleCollisionWithEnemyUnit(UnitEntity enemy)
    {
        UserUnit user = _unitEntity as UserUnit;
        // Only UserUnit can take the speed boost, so collisions on other unit types are ignored.
        if (user == null)
        {
            return;
        }

        // With NumRebounds 1, only the first enemy collision after activation adds speed.
        if (_count < NumRebounds)
        {
            _count++;
            user.AddVelocityMultBasedOnMax(BaseSpdPercentBonus + PercentGainPerLvl * (_skillLvl - 1));
        }
    }
}

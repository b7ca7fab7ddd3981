/// <summary>
/// Raises the caster's attack bonus on each enemy ricochet after the first, during one activation.
/// Activate fixes the per-hit increment from UnitAtk and the level, resets the hit count and
/// subscribes to collisions. Deactivate subtracts the increment times (count - 1), floored at 0,
/// and unsubscribes. Example: with 1000 ATK at 10% and four hits, 100 is added three times and
/// Deactivate removes 300.
/// </summary>
public class ChainDamageSS : SpecialSkillBase
{
	public float BaseAtkPercentBonus;
	public float PercentGainPerLvl = 0.1f;
	private int _count;
	private int _addedAttack;

	public override string GetDescription(int skillLvl)
	{
		return "Attack increases by " + (BaseAtkPercentBonus + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " after each enemy ricochet.";
	}

	public override void Activate()
	{
		base.Activate();
		_addedAttack = ((float)_unitEntity.UnitAtk * (BaseAtkPercentBonus + PercentGainPerLvl * (float)(_skillLvl - 1))).FloatToInt();
		_count = 0;
		_unitEntity.CollidedWithEnemyUnit += HandleCollisionWithEnemyUnit;
	}

	public override void Deactivate()
	{
		_unitEntity.StatusControl.Parameters.AtkBonus -= _addedAttack * System.Math.Max(_count - 1, 0);
		_unitEntity.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;
		base.Deactivate();
	}

	private void HandleCollisionWithEnemyUnit(UnitEntity enemy)
	{
		if (_count > 0)
		{
			_unitEntity.StatusControl.Parameters.AtkBonus += _addedAttack;
		}
		_count++;
	}
}

/// <summary>
/// Makes the active player unit's next few enemy hits poison the target for three turns. Activate
/// sets the hit budget from the level, subscribes to that unit's collisions and hooks Deactivate to
/// the next turn change; Deactivate unhooks both. Each hit adds a poison status keyed by this
/// skill's name and the caster, or refreshes an existing one. The skill deactivates itself once the
/// budget is spent.
/// </summary>
public class EnvenomSS : SpecialSkillBase
{
	public int BasePoisonHits = 1;
	public float GainPerLvl = 0.5f;
	private int _totalPoisonHits;
	private UserUnit _skillActiveOnUnit;

	public override string GetDescription(int skillLvl)
	{
		return "Active unit's first " + (BasePoisonHits + (((skillLvl % 2 == 1) ? ((float)(skillLvl - 1) * GainPerLvl) : ((float)skillLvl * GainPerLvl)).FloatToInt())) + " attacks will cause enemies to become poisoned (5% of Max. HP per turn) for 3 turns.";
	}

	public override void Activate()
	{
		// Input is locked for the aura transfer only when another unit is active, and the callback
		// unlocks it after 1.5 tween durations.
		if (_unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
			_auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f, delegate
			{
				SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
			}));
		}
		// The level term rounds even levels up: with 0.5 per level, levels 1, 2, 3 and 4 add 0, 1,
		// 1 and 2 hits.
		_totalPoisonHits = BasePoisonHits + (((_skillLvl % 2 == 1) ? ((float)(_skillLvl - 1) * GainPerLvl) : ((float)_skillLvl * GainPerLvl)).FloatToInt());
		_skillActiveOnUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		_skillActiveOnUnit.CollidedWithEnemyUnit += HandleCollisionWithEnemyUnit;
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += Deactivate;
	}

	public override void Deactivate()
	{
		_skillActiveOnUnit.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= Deactivate;
		base.Deactivate();
	}

	private void HandleCollisionWithEnemyUnit(UnitEntity enemy)
	{
		if (_totalPoisonHits > 0)
		{
			PoisonStatus poisonStatus = enemy.StatusControl.Find<PoisonStatus>(base.name, _unitEntity);
			if (poisonStatus == null)
			{
				poisonStatus = new PoisonStatus();
				poisonStatus.Name = base.name;
				poisonStatus.Duration = 3;
				// OriginatorElem is taken from the poisoned enemy, not from the caster.
				poisonStatus.OriginatorElem = enemy.AssignedUnitData.Elem;
				enemy.StatusControl.Add(poisonStatus, _unitEntity);
			}
			else
			{
				// A repeat poisoning by this skill resets the existing status to the full three
				// turns instead of adding a second one.
				poisonStatus.Name = base.name;
				poisonStatus.Duration = 3;
				poisonStatus.Remaining = 3;
			}
			_totalPoisonHits--;
		}
		// The hit that spends the last charge also deactivates the skill, before the turn changes.
		if (_totalPoisonHits <= 0)
		{
			Deactivate();
		}
	}
}

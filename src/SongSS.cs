/*
 * Spawns a pooled wave projectile at the caster and applies a percentage stat status to each unit
 * the wave hits. With CastOnAllies set, allies gain a share of the caster's stats; otherwise
 * enemies lose the percentage. User input is off while the wave travels. The wave reports a null
 * unit when it ends, which restores input, unhooks the handler and deactivates the skill.
 */
using UnityEngine;

#region SongSS
public class SongSS : SpecialSkillBase 
{
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	public bool CastOnAllies;
	/// <summary>
	/// This is the percent at level 1, and each further level adds PercentGainPerLvl, e.g. 0.2 at
	/// level 3 gives 0.2 + 0.1 * 2 = 0.4, shown as 40%.
	/// </summary>
	public float BasePercent;
	public float PercentGainPerLvl = 0.1f;
	public int Duration = 1;
	public WaveProjectileEntity WaveProjectilePrefab;
	private GameObject waveGO;
	
	public override string GetDescription(int skillLvl)
	{
		if (CastOnAllies)
		{
			// Only a Modifiers value of exactly DEF drops the words "of this unit's". A combined
			// mask that includes DEF falls through to the next line.
			if (Modifiers == ModifierTypeEnum.DEF)
			{
				return "All teammates gain " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + ((Duration > 1)? " turns." : " turn.");
			}

			return "All teammates gain " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + ((Duration > 1)? " turns." : " turn.");
		}
		return "All enemies lose " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + ((Duration > 1)? " turns." : " turn.");
	}
	
	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
	}
	
	public override void Activate()
	{
		base.Activate();

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        
        waveGO = ObjectPoolManager.InstantiateGO(WaveProjectilePrefab.gameObject, this._unitEntity.transform.position, Quaternion.identity);
        WaveProjectileEntity waveProjEntity = waveGO.GetComponent<WaveProjectileEntity>();
        // The subscription is made through waveGO so that Deactivate and the null-hit branch can
        // remove it.
        waveProjEntity.WaveHitsUnit += HandleWaveHitsUnit;
        waveProjEntity.Init(this._unitEntity, 28f, 1.5f, this.CastOnAllies);
	}
	
	public override void Deactivate()
	{
		base.Deactivate();
		waveGO.GetComponent<WaveProjectileEntity>().WaveHitsUnit -= HandleWaveHitsUnit;
	}
	
	private void HandleWaveHitsUnit(UnitEntity unitAffected)
	{
		if (unitAffected == null)
		{
		    SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
			// Deactivate removes the handler again, and removing a handler that is no longer
			// attached does nothing in C#.
			waveGO.GetComponent<WaveProjectileEntity>().WaveHitsUnit -= HandleWaveHitsUnit;
			this.Deactivate();
			return;
		}
		// && binds tighter than ||, so this skips enemies when casting on allies and skips allies
		// when casting on enemies.
		if (CastOnAllies && unitAffected.TeamIndex != _unitEntity.TeamIndex || !CastOnAllies && unitAffected.TeamIndex == _unitEntity.TeamIndex)
		{
			return;
		}
		
		ShakeTarget(unitAffected);
		
		if (CastOnAllies)
		{
			ModifierTypeHelper.SetStatusOnTargetUsingCasterStats(unitAffected, Modifiers, _unitEntity, this.name, 
	              BasePercent + PercentGainPerLvl * (_skillLvl - 1), 
	              Duration);
		}
		else
		{
			// The percentage is negated so that enemies lose it.
			ModifierTypeHelper.SetStatusOnTarget(unitAffected, Modifiers, _unitEntity, this.name, 
			                                     -(BasePercent + PercentGainPerLvl * (_skillLvl - 1)), 
	              Duration);
		}
	}

	private void ShakeTarget(UnitEntity target)
	{
		// Shakes the sprite's parent transform for 0.25 seconds with a magnitude of 30 on x and y.
		Go.to(target.SpriteParentTransform, 0.25f, new TweenConfig().shake(new Vector3(30, 30, 0), ShakeType.Position, 0, true));
	}
}
#endregion

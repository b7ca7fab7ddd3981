/*
 * Puts a damage-absorbing ManaShieldStatus on every teammate for 3 turns, sized from the owner's
 * REC. Activate starts a fixed-update coroutine that keeps input off, tweens the aura to all
 * allies and waits. It then adds or refreshes each teammate's shield and plays a boost effect on
 * user units. The skill deactivates once the shields are placed, but input stays off until the
 * last effect's particle duration has passed.
 */
using System.Collections;
using UnityEngine;

public class ManaShieldSS : SpecialSkillBase
{
    public float BasePercent;
    public float PercentGainPerLvl = 0.1f;
    public PowerBoostEffect PowerBoostPrefab;
    int _shieldAmt;

    public override string GetDescription(int skillLvl)
    {
        return "Creates a shield around each teammate which absorbs " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's REC in damage. Lasts 3 turns.";
    }

    public override void Activate()
    {
        base.Activate();
        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivationCoroutine());
    }

	private IEnumerator ActivationCoroutine()
	{
        CoreGameInputController.Instance.EnableUserInput = false;
		// transfer aura to all ally units
		_auraEffect.TransferToAllAllyTween();
		float t = 0f;
		while (t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f)
		{
			yield return null;
			t += Time.fixedDeltaTime;
		}
		// skill logic after this line
		UnitEntity[] unitEntities = CoreGameManager.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
		// The amount is computed once and shared by all teammates. For example, 800 REC with base
		// 0.25 and a gain of 0.1 at level 2 gives 280.
		_shieldAmt = Utility.FloatToInt(_unitEntity.TotalRec * (BasePercent + PercentGainPerLvl * (_skillLvl - 1)));
        float effectDuration = 0f;
		for (int i = 0; i < unitEntities.Length; i++)
		{
			if (unitEntities[i] != null)
			{
				// The lookup uses the skill name and the owner, so a recast resets its own shield
				// to the new amount and a full 3 turns instead of adding another one.
				ManaShieldStatus existingManaShield = unitEntities[i].StatusControl.Find<ManaShieldStatus>(this.name, _unitEntity);
				if (existingManaShield != null)
				{
					existingManaShield.ResetAmt(_shieldAmt);
					existingManaShield.Name = this.name;
					existingManaShield.OriginatorElement = _unitEntity.AssignedUnitData.Elem;
					existingManaShield.Remaining = 3;
					existingManaShield.Duration = 3;
				}
				else
				{
					ManaShieldStatus manaShield = new ManaShieldStatus();
					manaShield.Name = this.name;
					manaShield.ShieldAmt = _shieldAmt;
					manaShield.OriginatorElement = _unitEntity.AssignedUnitData.Elem;
					manaShield.Duration = 3;
					unitEntities[i].StatusControl.Add(manaShield, _unitEntity);
				}

                UserUnit userUnit = unitEntities[i] as UserUnit;
                if (userUnit != null)
                {
                    GameObject effectGO = ObjectPoolManager.InstantiateGO(PowerBoostPrefab.gameObject, unitEntities[i].transform.position, Quaternion.identity);
                    PowerBoostEffect effect = effectGO.GetComponent<PowerBoostEffect>();
                    effectGO.transform.parent = unitEntities[i].transform;
                    effect.Play(unitEntities[i], SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]);
                    // Only the last user unit's duration is kept. With no user units it stays 0,
                    // and the wait below still yields one step.
                    effectDuration = effect.AuraParticleSys.duration;
                }

			}
		}
		Deactivate();
        t = 0f;
        while (t <= effectDuration)
        {
            yield return null;
            t += Time.fixedDeltaTime;
        }
        CoreGameInputController.Instance.EnableUserInput = true;
	}
}

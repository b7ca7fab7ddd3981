/*
 * Fires a stream of homing orbs from the owner at random enemy units. Activate seeds the random
 * generator and starts a fixed-update coroutine that keeps input off and spawns NumberOfOrbs
 * projectiles about 0.05 seconds apart. It then polls every step until all of them have gone
 * inactive, and only then deactivates and restores input. Each orb's damage percent grows with
 * skill level, and each orb gains a flat bonus per blessing the owner has in AttributeType.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class OrbBarrageSS : SpecialSkillBase
{
    public int NumberOfOrbs;
    public float BasePercentage;
    public float PercentGainPerLvl = 0.5f;
    public AttributeEnum AttributeType; // should match what inside the FS using this AttackBond	
	public int DamagePerBlessing = 10;
    public HomingProjectileEntity HomingProjectilePrefab;
    public float VisualSize;
    UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return "Spawns 15 elemental orbs which home to random enemy units, each dealing " + (BasePercentage + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage. +" + DamagePerBlessing + " damage per " + AttributeType.ToString().ToUpper() + " blessing.";
    }

    public override void Activate()
    {
        base.Activate();
        _random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ReleaseOrbsCoroutine());
    }

    IEnumerator ReleaseOrbsCoroutine()
    {
        List<HomingProjectileEntity> activeProjectiles = new List<HomingProjectileEntity>();
        CoreGameInputController.Instance.EnableUserInput = false;
        for (int i = 0; i < NumberOfOrbs; i++)
        {
            if (i > 0)
            {
                float t = 0f;
                while (t <= 0.05f)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }
            // The enemy list is read again for each orb, so orbs follow units that appear or
            // disappear during the barrage.
            int opposingTeam = CoreGameManager.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
            UnitEntity[] targets = CoreGameManager.Instance.GetUnitsFromTeam(opposingTeam);
            UnitEntity target = null;
            if (targets.Length > 0)
            {
                target = targets[_random.Range(0, targets.Length)];
            }
            // Entries may be null, so a null pick is redrawn up to 50 times. If every draw misses,
            // the target stays null.
            for (int x = 0; x < 50 && targets.Length > 0 && target == null; x++) // tolerance the max # of targets needed if we want to target the same unit 50 times
            {
                target = targets[_random.Range(0, targets.Length)];
            }
            Vector2 facing = Vector2.zero;
            if (target == null)
            {
                // With no target, the orb leaves in a random direction.
                float angle = _random.Range(0f, 360f);
                facing = Quaternion.AngleAxis(angle, Vector3.forward) * Vector3.up;
            }
            else
            {
                // Even orbs start rotated 135 degrees one way from the line to the target and odd
                // orbs the other way, so they fan out on both sides before homing in.
                facing = Quaternion.AngleAxis(i % 2 == 0 ? 135f : -135f, Vector3.forward) * (target.transform.position - _unitEntity.transform.position).normalized;
            }

            GameObject go = ObjectPoolManager.InstantiateGO(HomingProjectilePrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);
            HomingProjectileEntity projectile = go.GetComponent<HomingProjectileEntity>();
			projectile.Init(_unitEntity, target, facing, 700f, BasePercentage + PercentGainPerLvl * (_skillLvl - 1), 30f, 60f, true, 0f);
			// For example, 3 blessings at DamagePerBlessing 10 add 30 direct damage.
			projectile.DirectDamageIncrease = CalculateNumOfBlessing() * DamagePerBlessing;
            projectile.VisualSize = VisualSize;
            activeProjectiles.Add(projectile);
        }
        bool hasActive = true;
        // The check comes after a yield, so the loop always waits at least one step. It ends only
        // when every spawned orb's GameObject is inactive.
        while (hasActive)
        {
            yield return null;
            hasActive = false;
            for (int i = 0; i < activeProjectiles.Count; i++)
            {
                if (activeProjectiles[i].gameObject.activeSelf)
                {
                    hasActive = true;
                    break;
                }
            }
        }
        Deactivate();
        CoreGameInputController.Instance.EnableUserInput = true;
    }

    private int CalculateNumOfBlessing()
    {
        // The blessing count is read from the owner's user unit data, so the owner must be a
        // UserUnit.
        return (_unitEntity as UserUnit).AssignedUserUnitData.GetBless(AttributeType);
    }
}

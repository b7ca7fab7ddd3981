/*
 * Sends a wave outward from the caster that gives each unit it hits a negative percentage status
 * of the chosen modifier types and shakes that unit's sprite. Activate disables input, spawns the
 * wave and subscribes to its hit event. A hit reported with a null unit marks the end of the wave:
 * that call unhooks the handler, restores input and deactivates the skill.
 */
using UnityEngine;

public class RoarSS : SpecialSkillBase
{
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float BasePercent;
    public float PercentGainPerLvl = 0.1f;
    public int Duration = 1;
    public WaveProjectileEntity WaveProjectilePrefab;

    /// <summary>
    /// Kept so the end-of-wave call can reach the same wave and unhook from it.
    /// </summary>
    GameObject waveGO;

    public override string GetDescription(int skillLvl)
    {
        return "Release a roar that reduces enemies' " + ModifierTypeHelper.ToString(Modifiers) + " by " + (BasePercent + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for " + Duration + (Duration > 1 ? " turns." : " turn.");
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        waveGO = ObjectPoolManager.InstantiateGO(WaveProjectilePrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);

        WaveProjectileEntity waveEntity = waveGO.GetComponent<WaveProjectileEntity>();

        waveEntity.WaveHitsUnit += HandleWaveHitsUnit;
        // The numeric arguments are passed to WaveProjectileEntity as they stand; their meaning is
        // defined there.
        waveEntity.Init(_unitEntity, 28f, 1f, false, null, 0f);
    }

    void HandleWaveHitsUnit(UnitEntity unitAffected)
    {
        // A null unit is the wave's end signal rather than a hit.
        if (unitAffected == null)
        {
            SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
            waveGO.GetComponent<WaveProjectileEntity>().WaveHitsUnit -= HandleWaveHitsUnit;
            Deactivate();
            return;
        }
        // The percentage is negated so the status lowers the stat: level 2 with base 0.1 and gain
        // 0.1 applies -0.2.
        ModifierTypeHelper.SetStatusOnTarget(unitAffected, Modifiers, _unitEntity, name, -(BasePercent + PercentGainPerLvl * (_skillLvl - 1)), Duration);

        ShakeTarget(unitAffected);
    }

    void ShakeTarget(UnitEntity target)
    {
        // A 0.25 s positional shake of up to 30 units on x and y, applied to the sprite parent so
        // only the sprite moves and not the unit's transform.
        Go.to(target.SpriteParentTransform, 0.25f, new TweenConfig().shake(new Vector3(30f, 30f, 0f), ShakeType.Position, 0, true));
    }
}

/*
 * Holds the summed stat changes a unit's statuses apply. Flat bonuses default to 0 and most
 * multipliers to 1, and critical damage defaults to 2. Speed loss on enemy hits, speed loss on
 * wall hits and friend push strength start from the class constants. A stack counter marks a state
 * as on while it is above zero, as IsFlying shows for FlyingStack.
 */
using UnityEngine;

[System.Serializable]
public class StatusParameters
{
    static readonly float PUSH_STRENGTH_MULTIPLER = 0.55f;
    static readonly float VEL_LOSS_PER_ATK_MULTIPLIER = 0.8f;
    static readonly float VEL_LOSS_PER_WALL_HIT_MULTIPLIER = 0.9f;

    public int AtkBonus;
    public int HpBonus;
    public int SpdBonus;
    public int RecBonus;

    public float AtkMult = 1f;
    public float HpMult = 1f;
    public float SpdMult = 1f;
    public float RecMult = 1f;

    public float CriticalPctChance;
    public float CriticalDmgPct = 2f;

    public int FlyingStack;

    public int DmgImmuneStack;

    public int StunStack;

    public int GroundedStack;

    public int FesterStack;

    public int DmgBonus;
    public int FSDmgBonus;
    public int StrikeDmgBonus;
    public int DmgReduction;
    public float DmgReductionMult;
    public float DmgMultiplier = 1f;
    public float FSDmgMultiplier = 1f;
    public float FSMultiplier = 1f;
    public float StrikeDmgMultiplier = 1f;

    /// <summary>
    /// With the default 0.8, each enemy hit multiplies speed down to 80%.
    /// </summary>
    public float SpeedMultPerEnemyHit = VEL_LOSS_PER_ATK_MULTIPLIER;
    public float SpeedLossPerWallHit = VEL_LOSS_PER_WALL_HIT_MULTIPLIER;
    public float FriendPushStrength = PUSH_STRENGTH_MULTIPLER;

    public bool IsFlying
    {
        get { return FlyingStack > 0; }
    }
}

/// <summary>
/// What a special skill does, as flags; the arena AI combines and counts them to chain skills.
/// </summary>
[System.Flags]
public enum SSSkillType
{
    Attack = 1,
    AttackBuff = 2,
    DefBuff = 4,
    SpdBuff = 8,
    RecBuff = 16,
    Heal = 32,
    AttackDebuff = 64,
    DefDebuff = 128,
    SpdDebuff = 256
}

/// <summary>
/// A unit's stat-growth type; the row index of the multiplier table in UserUnitData, so the nine
/// values follow its rows: balanced, four mild leanings (HP, ATK, SPD, REC; captured units roll
/// one of the first five) and four strong ones. Underscores read as spaces on screen.
/// </summary>
public enum AttributeTypeEnum
{
    Balance,
    Sturdy,
    Strong,
    Swift,
    Vital,
    Very_Sturdy,
    Very_Strong,
    Very_Swift,
    Very_Vital
}

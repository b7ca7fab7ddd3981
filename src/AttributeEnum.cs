/// <summary>
/// The four unit stats; the column index of the attribute-type multiplier table in UserUnitData.
/// </summary>
public enum AttributeEnum
{
    HP,
    ATK,
    SPD,
    REC
}

/// <summary>
/// Sort orders of the unit inventory, in the order the sort button cycles through them; the
/// integer values index UnitsInventoryPanel.SortColours, so the order and count must match it.
/// </summary>
public enum InventoryFilterEnum
{
    TIME,
    LVL,
    RARE,
    ELEM,
    COST,
    HP,
    ATK,
    SPD,
    REC
}

/// <summary>
/// Pooled scroll row holding the unit icon slots that one grid row displays.
/// </summary>
public class UnitsSelectionGridScrollItemRow : SolvaraMonoBehaviour
{
    public UnitSelectionGridUnitIcon[] UnitIcons;
}

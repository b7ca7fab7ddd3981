/// <summary>
/// A creep to spawn, with the unit number to give it for each element (indexed by ElementEnum).
/// </summary>
[System.Serializable]
public class CreepUnitTemplateData
{
    public CreepUnitData CreepUnit;
    public int[] UnitNums;
}

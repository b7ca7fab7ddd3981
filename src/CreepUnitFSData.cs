/// <summary>
/// An attack skill of a creep, its level and its cooldown in turns.
/// </summary>
[System.Serializable]
public class CreepUnitFSData
{
    public string Name;
    public int Lvl;
    public int Cd;
}

/// <summary>
/// A passive skill of a creep and its level.
/// </summary>
[System.Serializable]
public class CreepUnitPassiveData
{
    public string Name;
    public int Lvl;
}

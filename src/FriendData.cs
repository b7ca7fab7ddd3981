using Newtonsoft.Json;

/// <summary>
/// Another player as friend lists and look-ups show them.
/// </summary>
[System.Serializable]
public class FriendData
{
    [JsonProperty(PropertyName = "_id")]
    public string MongoId;
    public string Name;
    public int Exp;
    public UserUnitData LeaderUnit;

    public int CalculateCurLvl()
    {
        int level = 1;
        int leftoverExp = 0;
        UserProgress.CalculateCurLvlAndExp(Exp, ref level, ref leftoverExp);
        return level;
    }
}

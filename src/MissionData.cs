using Newtonsoft.Json;

/// <summary>
/// A daily or lifetime mission. Chapter missions name the world and chapter ids in MissionParams,
/// stage missions the stage id. Self-recording missions count their progress in the client
/// (CurValueClientSet) for the server to take.
/// </summary>
[System.Serializable]
public class MissionData
{
    [JsonProperty(PropertyName = "_id")]
    public int Id;
    public MissionType Type;
    public string Title;
    public string Description;
    public int SortPriority;
    public bool IsSpecial;
    public object[] MissionParams;
    public bool IsSelfRecordingMission;
    public int CurValueClientSet;
    public bool IsComplete;
    public bool Claimed;
    public RewardData Reward;
}

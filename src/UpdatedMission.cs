using Newtonsoft.Json;

/// <summary>
/// This message is sent when a mission is progressed.
/// </summary>
public class UpdatedMission
{
    /// <summary>
    /// The server sends the id as "_id".
    /// </summary>
    [JsonProperty(PropertyName = "_id")]
    public int Id;
    public int CurValue;
}

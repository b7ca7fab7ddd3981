using Newtonsoft.Json;

/// <summary>
/// A mail in the player's box and the reward it holds. Mail expires 14 days after Timestamp, or
/// at ExpiryTime when that is set and sooner.
/// </summary>
[System.Serializable]
public class MailData
{
    [JsonProperty(PropertyName = "_id")]
    public string MongoId;
    public string Title;
    public string Body;
    public int Timestamp;
    public int ExpiryTime;
    public int SortPriority;
    public RewardData Reward;
}

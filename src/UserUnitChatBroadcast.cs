/// <summary>
/// A unit shown off in chat after a summon or an evolution; sent as the JSON text of a message.
/// </summary>
[System.Serializable]
public class UserUnitChatBroadcast
{
    public UserUnitChatBroadcastType Type;
    public string UserName;
    public UserUnitData UserUnit;
}

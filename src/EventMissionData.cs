/// <summary>
/// A mission of a running event; kept in its own list and claimed through its own call.
/// </summary>
[System.Serializable]
public class EventMissionData : MissionData
{
}

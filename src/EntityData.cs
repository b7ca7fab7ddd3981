/// <summary>
/// The opposing entity named in DamageEventArgs; no caller reads any member of it yet.
/// </summary>
[System.Serializable]
public class EntityData
{
}

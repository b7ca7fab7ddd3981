/// <summary>
/// Which play modes a chapter allows; the default allows both solo and co-op.
/// </summary>
public enum MutiplayerModeType
{
    Both,
    SingleOnly,
    MultiOnly
}

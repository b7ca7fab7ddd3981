/// <summary>
/// How a chapter opens: always, once between two times, or every day or week from its creation.
/// </summary>
public enum CycleTypeEnum
{
    Always,
    OneOff,
    Daily,
    Weekly
}

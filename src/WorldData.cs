/// <summary>
/// A world of the adventure map and its chapters; world 0 holds the event chapters.
/// </summary>
[System.Serializable]
public class WorldData
{
    public int Id;
    public WorldTypeEnum Type;
    public ChapterData[] Chapters;
}

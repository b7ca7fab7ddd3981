/// <summary>
/// The default type is the story world, which opens straight on a chapter's stages; event worlds
/// open on their chapter list.
/// </summary>
public enum WorldTypeEnum
{
    Adventure,
    Event
}

/// <summary>
/// Unit numbers of the base units whose art the UI borrows.
/// </summary>
public static class UnitParentBase
{
    // Its icon collection holds the "blank" sprite shown in empty team slots.
    public static readonly int Queen = 1;
}

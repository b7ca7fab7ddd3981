/// <summary>
/// Kind of battle held in CoreGameSetup.GameMode; the default value is Adventure (story mode).
/// </summary>
public enum GameModeEnum
{
    Adventure,
    Coop,
    Duel,
    Arena,
    LocalMultiplayer
}

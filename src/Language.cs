/// <summary>
/// Display language of the game. InvalidLanguage comes first so a new user, who has not chosen
/// one yet, starts on it and is asked at start-up.
/// </summary>
public enum Language
{
    InvalidLanguage,
    English,
    Arabic
}

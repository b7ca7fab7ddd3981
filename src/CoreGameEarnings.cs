using System.Collections.Generic;

/// <summary>
/// What one battle has earned so far. A value type, so a save holds its own copy (SaveGameState
/// keeps it as a nullable); the captured-unit list is created on first use, since a default value
/// has none.
/// </summary>
[System.Serializable]
public struct CoreGameEarnings
{
    public int CoinsEarned;
    public int GemsEarned;
    public int OrbsEarned;
    public int PlayerExpEarned;
    public int ValorEarned;
    public int StaminaEarned;
    public List<UserUnitData> CapturedUnits;

    public CoreGameEarnings()
    {
        CapturedUnits = new List<UserUnitData>();
    }

    public void AddUnitCaptured(UserUnitData unit)
    {
        if (CapturedUnits == null) CapturedUnits = new List<UserUnitData>();
        CapturedUnits.Add(unit);
    }
}

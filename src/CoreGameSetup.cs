using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Everything a battle needs to start, filled by the menu scene (or sent as JSON between co-op and
/// duel players and to the server) before CoreGameScene loads. Team 1 slots and their owning player
/// indexes line up by index; empty slots are null.
/// </summary>
[System.Serializable]
public class CoreGameSetup
{
    public GameModeEnum GameMode;
    public string GameInstanceId;
    public string RoomName;
    public int RandomSeed;

    public int WorldId;
    public int ChapterId;
    public string StageId;
    public string ChapterName;
    public int ChapterCreationTimestamp;
    public WorldTypeEnum WorldType;
    public StageData StageData;
    public int Difficulty;

    /// <summary>
    /// The local player's team (1 or 2) and player index within the room.
    /// </summary>
    public int TeamIdx = 1;
    public int PlayerIdx;

    public UserUnitData[] Team1StartingUnits = new UserUnitData[0];
    public int[] Team1UnitsPlayerIdx = new int[0];
    public UserUnitData[] Team2StartingUnits = new UserUnitData[0];
    public int[] Team2UnitsPlayerIdx = new int[0];
    public List<string> CoopPlayerNames = new List<string>();

    public string OpponentName;
    public int OpponentLevel;

    public FriendData FriendBrought;
    public bool IsFriendBroughtStranger;

    /// <summary>
    /// Bonus on the local team's base ATK and HP, e.g. 0.1 adds 10%.
    /// </summary>
    public float AtkBonusMultiplier;
    public float HpBonusMultiplier;

    /// <summary>
    /// Revives bought in this battle; the stage-end panel raises Value after each paid revive.
    /// </summary>
    public StrongBox<int> ReviveCount = new StrongBox<int>();
}

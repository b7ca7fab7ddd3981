/// <summary>
/// One stage of a chapter. Id reads "world-chapter-stage"; the world data lists stages without
/// their waves, and the start of a game returns the stage with CreepWaves filled.
/// </summary>
[System.Serializable]
public class StageData
{
    public string Id;
    public string Name;
    public string Description;
    public int BossUnitId;
    public int StaminaReq;
    public int NumWaves;
    public int GemReward;
    public int OrbReward;
    // Ids of the stages that must be cleared, at the same difficulty, to play this one.
    public string[] Requirements;
    public string InitBgPrefab;
    public StageCreepWaveData[] CreepWaves;

    public bool HasPreReqForStage(int difficulty)
    {
        return StageDataUtility.IsRequirementCleared(Requirements, difficulty);
    }
}

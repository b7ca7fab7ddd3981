/// <summary>
/// One wave of a stage: its creeps, the pickups that may spawn during it and its background.
/// </summary>
[System.Serializable]
public class StageCreepWaveData
{
    public CreepUnitData[] Creeps;
    public StageDepositData[] Deposits;
    public string BgPrefab;
}

/// <summary>
/// A pickup that a wave may spawn each turn: the prefab under Resources/deposits and its chance
/// on a 0..100 scale.
/// </summary>
[System.Serializable]
public class StageDepositData
{
    public string PrefabName;
    public float PercentChance;
}

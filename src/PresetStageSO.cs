using UnityEngine;

/// <summary>
/// A stage and team set up ahead, for the demo battle of the tutorial.
/// </summary>
public class PresetStageSO : ScriptableObject
{
    public StageData StageData;
    public UserUnitData[] UserUnits;
}

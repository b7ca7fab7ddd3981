/// <summary>
/// A unit that defeating a creep may capture, with its chance (0..1).
/// </summary>
[System.Serializable]
public class CreepUnitCaptureData
{
    public int UnitNum;
    public float Chance;
}

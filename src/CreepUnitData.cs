/// <summary>
/// One creep of a wave: which unit it is, where it stands, its collider, the stats added to the
/// unit's own, its skills and what killing or capturing it yields.
/// </summary>
[System.Serializable]
public class CreepUnitData
{
    public int UnitNum;
    public int Lvl;
    public int X;
    public int Y;
    public bool IsBoss;
    public bool UsePortrait;
    public bool HFlip;

    public ColliderTypeEnum ColliderType;
    public float Radius;
    // Zero for circles.
    public float HalfHeight;
    public float SpriteRadius;

    public int HP;
    public int Atk;
    public int Rec;

    public CreepUnitFSData[] FS;
    // Added to every attack's first cooldown.
    public int InitialAddCd;
    public CreepUnitPassiveData[] Passives;

    public int KillExp;
    // Up to KillGem gems drop with a chance of GemChance (0..1).
    public int KillGem;
    public float GemChance;
    public int KillBonusCoin;
    public float BonusCoinChance;
    public CreepUnitCaptureData[] CaptureData;

    public CreepUnitData Clone()
    {
        // Shallow copy; the skill and capture arrays stay shared with the original.
        return MemberwiseClone() as CreepUnitData;
    }
}

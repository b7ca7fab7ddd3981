/// <summary>
/// Static definition of one unit, as the server sends it (dataUnits.php). A stat at level L is
/// Base + Gain * (L - 1); blessings add their points times the BlessMult.
/// </summary>
[System.Serializable]
public class UnitData
{
    public int Id;
    public string Name;
    public string Race;
    // Description text shown with the unit's stats.
    public string Lore;
    public ElementEnum Elem;
    public int Rarity;
    public int Cost;
    public int MaxLvl;
    public int ExpCurve;
    public int FusionExp;
    public int SellValue;
    public int SellValueLvl;
    public int IsToastWhenSummon;
    public float Radius;
    // Prefab under Resources/hitFx played when the unit strikes.
    public string HitEffect;

    public int HPBase;
    public float HPGain;
    public float HPBlessMult;
    public int AtkBase;
    public float AtkGain;
    public float AtkBlessMult;
    public int SpdBase;
    public float SpdGain;
    public float SpdBlessMult;
    public int RecBase;
    public float RecGain;
    public float RecBlessMult;

    // Skill names, loaded from the skill bundles.
    public string SS;
    public string FS;
    public string[] Passives;

    public EvolveData[] EvolvedForms;

    // Which art bundle holds the unit, and that bundle's version.
    public int PortraitBundle;
    public int PortraitBundleVersion;
    public int IconBundle;
    public int IconBundleVersion;
    public int CreepBundle;
    public int CreepBundleVersion;
    public int DiscBundle;
    public int DiscBundleVersion;
    public int SSBundleVersion;
    public int FSBundleVersion;
    public int PSBundleVersion;
}

/// <summary>
/// Damage-over-time status. At each turn start it builds a damage object worth DamagePercent of the
/// affected unit's health, carrying the applier's element, then deals it and counts down its
/// duration.
/// </summary>
public class PoisonStatus : StatusData
{
    #region Private Members
    public ElementEnum OriginatorElem;
    public int DamagePercent = 5;
    #endregion

    #region Public Properties
    public override string Description
    {
        get { return DamagePercent + "% of this unit's maximum Health will be lost each turn."; }
    }

    public override string ShortForm
    {
        get { return "POI"; }
    }

    public override BuffTypeEnum BuffType
    {
        get { return BuffTypeEnum.Negative; }
    }
    #endregion

    #region Public Methods
    public override void CleanUp()
    {
        base.CleanUp();
    }

    public override void UpdateTurnStart()
    {
        if (!AffectedUnit)
            return;

        DamageObject dmgObj = new DamageObject();
        dmgObj.WorldPos = AffectedUnit.transform.position;
        dmgObj.Originator = null;
        dmgObj.Target = AffectedUnit;
        dmgObj.Element = OriginatorElem;
        // User units lose a share of UnitHp, which leaves out status bonuses, and other units lose
        // a share of TotalHp. At 5% of 240 HP that is 12.
        if (AffectedUnit as UserUnit != null)
            dmgObj.OriginalDmg = Utility.FloatToInt(AffectedUnit.UnitHp * (DamagePercent / 100f));
        else
            dmgObj.OriginalDmg = Utility.FloatToInt(AffectedUnit.TotalHp * (DamagePercent / 100f));
        
        dmgObj.AdditionalDmg = 0;

        // The unit deals this hit to itself, so its own critical roll, damage hooks and reductions
        // all apply.
        AffectedUnit.DealDamageToTargetInDmgObj(dmgObj);

        base.UpdateDuration();
    }
    #endregion
}

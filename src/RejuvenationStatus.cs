/// <summary>
/// Heal-over-time status. It fixes its heal amount once, as RejuvenationPercent of the unit's
/// TotalRec when applied. At each turn end it adds that amount to the unit's HP, shows a heal toast
/// and counts down the duration.
/// </summary>
public class RejuvenationStatus : StatusData
{
    #region Private Members
    public float RejuvenationPercent;
    private int _recoveryAmt;
    #endregion

    #region Public Properties
    
    public override string Description
    {
        get  { return RejuvenationPercent.ToString("#0.#%") + " of your REC will be restored as HP each turn"; }
    }

    public override string ShortForm
    {
        get { return "REJ"; }
    }

    public override BuffTypeEnum BuffType
    {
        get { return BuffTypeEnum.Positive; }
    }

    public int RecoveryAmt
    {
        get { return _recoveryAmt; }
        set { _recoveryAmt = value; }
    }

    #endregion

    #region Public Methods

    public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
    {
        base.Initialise(affectedUnit, originator, reinitFromSave);

        // Worked out once, so later REC changes don't alter the heal. 0.25 of 80 REC gives 20 per
        // turn.
        _recoveryAmt = Utility.FloatToInt(AffectedUnit.TotalRec * RejuvenationPercent);
    }

    public override void CleanUp()
    {
        base.CleanUp();
    }

    public override void UpdateTurnEnd()
    {
        // A unit at zero HP or below is not healed, and its duration is not counted down.
        if (AffectedUnit.CurHp <= 0)
            return;

        // A positive FesterStack blocks the heal, and a "0" toast is shown instead.
        if (AffectedUnit.StatusControl.Parameters.FesterStack > 0)
        {
            SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(AffectedUnit.transform.position, "0");
        }
        else
        {
            AffectedUnit.CurHp += _recoveryAmt;
            SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(AffectedUnit.transform.position, _recoveryAmt.ToString());
        }
        base.UpdateDuration();
    }
    #endregion
}

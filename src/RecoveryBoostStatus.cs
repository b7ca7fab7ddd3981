/// <summary>
/// Raises or lowers a unit's REC by a flat amount or a multiplier while the status lasts. It adds
/// its values into the unit's shared status Parameters, which TotalRec reads. ResetValue swaps
/// those values and CleanUp takes them back out, so the status must be initialised before either is
/// called. The duration counts down at turn end.
/// </summary>
public class RecoveryBoostStatus : StatusData
{
    #region Public Properties

    public int AddedREC;
    public float AddedRECMult;

    public override string Description
    {
        get
        {
            // A non-zero flat amount is shown instead of the multiplier. AddedREC 0 with
            // AddedRECMult 0.15 reads "+15% REC", and AddedREC -10 reads "-10 REC".
            if (AddedREC != 0)
                return (AddedREC > 0 ? "+" : string.Empty) + AddedREC + " REC";
            else
                return (AddedRECMult > 0 ? "+" : string.Empty) + AddedRECMult.ToString("0.#%") + " REC";
        }
    }

    public override string ShortForm
    {
        get { return "REC"; }
    }

    public override BuffTypeEnum BuffType
    {
        get 
        {
            // Both values at zero also count as Negative.
            if (AddedREC > 0 || AddedRECMult > 0)
                return BuffTypeEnum.Positive;
            else
                return BuffTypeEnum.Negative;
        }
    }

    #endregion

    #region Public Methods
    public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
    {
        base.Initialise(affectedUnit, originator, reinitFromSave);

        // Only a fresh application changes Parameters; a reinit from a save leaves them as they
        // are.
        if (!reinitFromSave)
        {
            AffectedUnit.StatusControl.Parameters.RecBonus += AddedREC;
            AffectedUnit.StatusControl.Parameters.RecMult += AddedRECMult;
        }
    }

    /// <summary>
    /// The old contribution comes out before the new one goes in, so flat and multiplier values are
    /// never both applied. The int form clears the multiplier.
    /// </summary>
    public void ResetValue(int amt)
    {
        AffectedUnit.StatusControl.Parameters.RecBonus -= AddedREC;
        AffectedUnit.StatusControl.Parameters.RecMult -= AddedRECMult;

        AddedREC = amt;
        AddedRECMult = 0f;

        AffectedUnit.StatusControl.Parameters.RecBonus += AddedREC;
        AffectedUnit.StatusControl.Parameters.RecMult += AddedRECMult;
    }

    public void ResetValue(float amt)
    {
        AffectedUnit.StatusControl.Parameters.RecBonus -= AddedREC;
        AffectedUnit.StatusControl.Parameters.RecMult -= AddedRECMult;

        AddedREC = 0;
        AddedRECMult = amt;

        AffectedUnit.StatusControl.Parameters.RecBonus += AddedREC;
        AffectedUnit.StatusControl.Parameters.RecMult += AddedRECMult;
    }

    public override void CleanUp()
    {
        AffectedUnit.StatusControl.Parameters.RecBonus -= AddedREC;
        AffectedUnit.StatusControl.Parameters.RecMult -= AddedRECMult;

        base.CleanUp();
    }

    public override void UpdateTurnEnd()
    {
        base.UpdateDuration();
    }
    #endregion
}

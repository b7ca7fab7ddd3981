/// <summary>
/// Changes a unit's SPD by a flat amount or a multiplier for the status's duration, feeding the
/// values into the shared status Parameters that TotalSpd reads. The values go in on a fresh
/// Initialise, are swapped by ResetValue and come out in CleanUp. The duration counts down at turn
/// end.
/// </summary>
public class SpeedBoostStatus : StatusData
{
    public int AddedSPD;
    public float AddedSPDMult;

    public override string Description
    {
        get
        {
            // The flat amount is shown whenever it is non-zero; otherwise the multiplier is shown
            // as a percent, so 0.1 gives "+10% SPD".
            if (AddedSPD != 0)
                return (AddedSPD > 0 ? "+" : string.Empty) + AddedSPD + " SPD";
            else
                return (AddedSPDMult > 0 ? "+" : string.Empty) + AddedSPDMult.ToString("0.#%") + " SPD";
        }
    }

    public override string ShortForm
    {
        get { return "SPD"; }
    }

    public override BuffTypeEnum BuffType
    {
        get
        {
            // Positive if either value is above zero; zero or negative values count as a debuff.
            if (AddedSPD > 0 || AddedSPDMult > 0)
                return BuffTypeEnum.Positive;
            else
                return BuffTypeEnum.Negative;
        }
    }

    public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
    {
        base.Initialise(affectedUnit, originator, reinitFromSave);

        if (!reinitFromSave)
        {
            AffectedUnit.StatusControl.Parameters.SpdBonus += AddedSPD;
            AffectedUnit.StatusControl.Parameters.SpdMult += AddedSPDMult;
        }
    }

    public void ResetValue(int amt)
    {
        AffectedUnit.StatusControl.Parameters.SpdBonus -= AddedSPD;
        AffectedUnit.StatusControl.Parameters.SpdMult -= AddedSPDMult;

        AddedSPD = amt;
        AddedSPDMult = 0f;

        AffectedUnit.StatusControl.Parameters.SpdBonus += AddedSPD;
        AffectedUnit.StatusControl.Parameters.SpdMult += AddedSPDMult;
    }

    /// <summary>
    /// Subtracts what was applied, sets only the multiplier, then re-adds. A flat 5 replaced by 0.2
    /// leaves SpdBonus 5 lower and SpdMult 0.2 higher.
    /// </summary>
    public void ResetValue(float amt)
    {
        AffectedUnit.StatusControl.Parameters.SpdBonus -= AddedSPD;
        AffectedUnit.StatusControl.Parameters.SpdMult -= AddedSPDMult;

        AddedSPD = 0;
        AddedSPDMult = amt;

        AffectedUnit.StatusControl.Parameters.SpdBonus += AddedSPD;
        AffectedUnit.StatusControl.Parameters.SpdMult += AddedSPDMult;
    }

    public override void CleanUp()
    {
        AffectedUnit.StatusControl.Parameters.SpdBonus -= AddedSPD;
        AffectedUnit.StatusControl.Parameters.SpdMult -= AddedSPDMult;

        base.CleanUp();
    }

    public override void UpdateTurnEnd()
    {
        base.UpdateDuration();
    }
}

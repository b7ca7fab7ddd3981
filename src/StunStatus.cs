/// <summary>
/// Stops a unit from acting by raising the shared StunStack counter while the status lasts and
/// lowering it again in CleanUp. The duration counts down at turn end.
/// </summary>
public class StunStatus : StatusData
{
    #region Public Properties

    public override string Description
    {
        // A Duration of 1 gives "turn."; 2 or more gives "turns."
        get { return "Unable to perform actions for " + Duration + (Duration > 1 ? " turns." : " turn."); }
    }

    public override string ShortForm
    {
        get { return "STUN"; }
    }

    public override string Name
    {
        get { return "Stunned"; }
        set
        {
            base.Name = value;
        }
    }

    public override BuffTypeEnum BuffType
    {
        get { return BuffTypeEnum.Negative; }
    }
    #endregion

    #region Public Methods
    public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
    {
        base.Initialise(affectedUnit, originator, reinitFromSave);

        // Unlike the stat boosts, this also runs on a reinit from a save.
        affectedUnit.StatusControl.Parameters.StunStack++;
    }

    public override void CleanUp()
    {
        AffectedUnit.StatusControl.Parameters.StunStack--;

        base.CleanUp();
    }

    public override void UpdateTurnEnd()
    {
        base.UpdateDuration();
    }
    #endregion
}

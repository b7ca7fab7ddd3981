/*
 * Shows a scrollable two-column list of the player's lifetime counters, followed by build and
 * connection details. AnimateIn runs the base animation and, on the first call only, hooks the
 * back button and lengthens the scroller's visible area on tall screens. It calls UpdateValues on
 * every open. UpdateValues builds a label string and a value string in lockstep so the two text
 * meshes line up row by row. It reads every counter from the persistent data controller each time,
 * so reopening the panel shows current values.
 */
using System;
using System.Text;
using UnityEngine;

public class PlayerInfoPanel : NonStackablePanel<PlayerInfoPanel>
{
    [SerializeField]
    private tk2dUIScrollableArea _scroller;
    [SerializeField]
    private tk2dTextMesh _descriptionTextMesh;
    [SerializeField]
    private tk2dTextMesh _valuesTextMesh;

    /// <summary>
    /// Guards the one-time setup in AnimateIn. Without it, each reopen would add another
    /// back-button handler and grow the visible area by another 200 units.
    /// </summary>
    private bool _isInitialised = false;

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);

        if (!_isInitialised)
        {
            _isInitialised = true;
            // The back button opens the settings panel instead of calling AnimateOut on this one,
            // unlike the back button in PreferencePanel.
            _backBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<SettingsPanel>.Instance.AnimateIn();
            };

            // A height-to-width ratio above 1.75 selects tall screens. For example, a 1080 by 1920
            // extent gives about 1.78 and adds 200 to the visible length, while 1080 by 1800 gives
            // about 1.67 and leaves it unchanged.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                _scroller.VisibleAreaLength += 200;
            }
        }

        UpdateValues();
    }

    void UpdateValues()
    {
        // Every label appended to descriptionTextSb has a matching value appended to valuesTextSb,
        // and every row after the first starts with a newline in both builders. Adding or removing
        // a row in one builder without the other shifts every later row out of line.
        StringBuilder descriptionTextSb = new StringBuilder();
        StringBuilder valuesTextSb = new StringBuilder();

        // The first row has no leading newline, so neither text begins with a blank line.
        descriptionTextSb.Append("Days Logged In");
        valuesTextSb.Append(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UniqueDaysLoggedIn);

        descriptionTextSb.Append("\nConsecutive Logins");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.LargestConsecLoginStreak);

        descriptionTextSb.Append("\nTotal coins earned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalCoinsGained);

        descriptionTextSb.Append("\nTotal coins used");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalCoinsUsed);

        descriptionTextSb.Append("\nCoins earned from selling units");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.CoinsFromSellingUnits);

        descriptionTextSb.Append("\nCoins earned from stages");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.CoinsFromStages);

        descriptionTextSb.Append("\nTotal orbs earned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalOrbsGained);

        descriptionTextSb.Append("\nTotal orbs used");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalOrbsUsed);

        descriptionTextSb.Append("\nGems earned from stages");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.GemsFromStages);

        descriptionTextSb.Append("\nTotal Units Aquired");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalUnitsEverOwned);

        descriptionTextSb.Append("\nFire Units Summoned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.FireUnitsSummoned);

        descriptionTextSb.Append("\nFire Units Captured");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.FireUnitsCaptured);

        descriptionTextSb.Append("\nWater Units Summoned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.WaterUnitsSummoned);

        descriptionTextSb.Append("\nWater Units Captured");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.WaterUnitsCaptured);

        descriptionTextSb.Append("\nGrass Units Summoned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.GrassUnitsSummoned);

        descriptionTextSb.Append("\nGrass Units Captured");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.GrassUnitsCaptured);

        descriptionTextSb.Append("\nLight Units Summoned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.LightUnitsSummoned);

        descriptionTextSb.Append("\nLight Units Captured");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.LightUnitsCaptured);

        descriptionTextSb.Append("\nDark Units Summoned");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.DarkUnitsSummoned);

        descriptionTextSb.Append("\nDark Units Captured");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.DarkUnitsCaptured);

        descriptionTextSb.Append("\nTotal Fusions");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.LevelUpFusions);

        descriptionTextSb.Append("\nUnits used in Fusion");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UnitsFusedForLeveling);

        descriptionTextSb.Append("\nTotal Evolutions");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.EvolveFusions);

        descriptionTextSb.Append("\nUnits used in Evolution");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UnitsFusedForEvolution);

        descriptionTextSb.Append("\nTotal Units defeated");
        // From here on, the counters come from the ClientUpdated records instead of the
        // ServerUpdated ones.
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.TotalUnitsDefeated);

        descriptionTextSb.Append("\nActive Skill Activations");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.ActiveSkillActivations);

        descriptionTextSb.Append("\nMost damage in one turn");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostDamage);

        descriptionTextSb.Append("\nMost hits in one turn");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostHits);

        descriptionTextSb.Append("\nMost Support Skills in one stage");
        valuesTextSb.Append("\n" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostFriendsActivated);

        descriptionTextSb.Append("\nFacebook Link");
        // A FacebookId that is null or shorter than 10 characters shows as not linked. For
        // example, a 15-character id reads Linked and a 5-character id reads Not linked.
        // SettingsPanel's link button uses a different threshold and treats any id longer than 2
        // characters as already bound.
        valuesTextSb.Append("\n" + ( 
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId == null || SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId.Length<10 ? 
            "Not linked" : 
            "Linked"));

        descriptionTextSb.Append("\nBuild Version");
        valuesTextSb.Append("\n" + GameGlobals.Build);

        descriptionTextSb.Append("\nServer Version");
        valuesTextSb.Append("\n" + GameGlobals.PhotonBuildString);


        // The staging row is added only for that connection type, so the row count, and with it
        // the measured content length, depends on the connection.
        if (GameGlobals.ConnectionType == GameGlobals.ConnectionTypeEnum.Staging)
        {
            descriptionTextSb.Append("\nConnected to");
            valuesTextSb.Append("\nSTAGING");
        }
        _descriptionTextMesh.text = descriptionTextSb.ToString();
        _valuesTextMesh.text = valuesTextSb.ToString();
        // Rebuilds the values mesh immediately, so its new size is in place before the content
        // length is measured on the next line.
        _valuesTextMesh.ForceBuild();

        // Resets the scroll length to fit the rebuilt content, so a longer or shorter list still
        // scrolls exactly to its end.
        _scroller.ContentLength = _scroller.MeasureContentLength();
    }
}

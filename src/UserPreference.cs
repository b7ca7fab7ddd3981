/*
 * Holds the player's sound and notification switches, tutorial and first-run flags, last-visited
 * positions, timestamps and inventory filter as public fields with their defaults.
 */
using System;

[Serializable]
public class UserPreference
{
    public bool BGMOn = true;
    public bool SoundOn = true;
    public bool NotificationOn = true;
    
    public bool WentThroughDemoGame = false;
    public bool WentThroughTeamEquipTutorial = false;
	public bool WentThroughArenaTutorial = false;
    public bool MeasuredFirstLaunch = false;
    public bool MeasuredRegistration = false;
    public int LastVisitedWorld = 1;
    public int LastVisitedChapter = 1;
	public int LastChatChannel = -1;
   
    /// <summary>
    /// Sort order for the unit inventory. UserData.SortUnits(filter) writes it; when unset it is
    /// the enum value 0.
    /// </summary>
    public InventoryFilterEnum InventoryFilter;
    public string DeviceToken = "-1";
    public int LastIAPPackagePromptTimestamp;
    public int NewsPanelLastViewTimestamp = 0;
    public int MissionPanelLastViewTimestamp = 0;
    public bool FirstLoad;
    public bool FirstDynamicAssetsLoad;
    public bool FirstUnitSelection;
    public bool FirstUsernameSelection;
    public int LockPurchaseExpiry;
    public int AskForReviewHibernateTimestamp = 0;
}

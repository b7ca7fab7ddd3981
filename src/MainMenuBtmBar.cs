/*
 * Drives the main menu's bottom bar. Once persistent data is initialised, it wires each button to
 * open its panel and keeps a friend-request badge in step with UserDataService. It marks the
 * active button by swapping background sprites. The Buttons enum order doubles as the index into
 * BtnsBg, which HighlightBtn relies on.
 */
using UnityEngine;
using System.Collections;

public class MainMenuBtmBar : SolvaraMonoSingleton<MainMenuBtmBar>
{
    /// <summary>
    /// Values 0 to 5 match BtnsBg positions, so the two must keep the same order for highlighting
    /// to pick the right background.
    /// </summary>
    public enum Buttons {Home, Units, Shop, Summon, Social, Settings }

    public tk2dUIItem HomeBtn;
    public tk2dUIItem UnitsBtn;
    public tk2dUIItem ShopBtn;
    public tk2dUIItem SummonBtn;
    public tk2dUIItem FriendsBtn;
    public tk2dUIItem SettingsBtn;
    public tk2dSprite[] BtnsBg;

    [SerializeField] private AdventureMapAdditionalUI _additionalUIBtnUI;
    [SerializeField] private GameObject _friendRequestOutstandingGO;
    [SerializeField] private tk2dTextMesh _friendRequestOutstandingTextmesh;

    public AdventureMapAdditionalUI AdditionalUI { get { return _additionalUIBtnUI; } }

    // i cant create a prefab with a custom tk2dDynamicsprite inherited class with serialize fields without breaking the prefab!!
    private int _unselectedSpriteId = -1;
    /// <summary>
    /// Both ids start at -1 and are looked up by name in HighlightBtn on first use, then cached.
    /// </summary>
    private int _selectedSpriteId = -1;

    #region Unity Methods

    /// <summary>
    /// Runs as a coroutine, yielding each frame until persistent data is initialised, since the
    /// badge reads the user's pending friend approvals.
    /// </summary>
    private IEnumerator Start()
    {
        while (!PersistentDataController.Instance.IsInitialised)
        {
            yield return null;
        }

        _additionalUIBtnUI.Initialise();
        UserDataService.Instance.OnFriendDataChanged += HandleOnFriendDataChanged;
        // The badge shows only when at least one request awaits the user's approval, with the
        // count as its text; HandleOnFriendDataChanged repeats this on each change.
        _friendRequestOutstandingGO.SetActive(PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count > 0);
        _friendRequestOutstandingTextmesh.text = PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count.ToString();

        // Home closes any open non-stackable panel, highlights itself and recentres the adventure
        // map; the other buttons only bring their panel in.
        HomeBtn.OnClick += () =>
                               {
                                   if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel)
                                   {
                                       NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.AnimateOut(true);
                                   }

                                   HighlightBtn(Buttons.Home);
                                   AdventureMap.Instance.CenterOnPlayerCurrentPosition();
                               };
        UnitsBtn.OnClick += () => UnitsPanel.Instance.AnimateIn();
        ShopBtn.OnClick += () =>
                               {
                                   ShopPanel.Instance.AnimateIn();
                                   ShopPanel.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Main);
                               };
        SummonBtn.OnClick += () => SummonPanel.Instance.AnimateIn();
        FriendsBtn.OnClick += () => SocialPanel.Instance.AnimateIn();
        SettingsBtn.OnClick += () => SettingsPanel.Instance.AnimateIn();
        // Oncesettingpanel back gets clicked.
        HighlightBtn(Buttons.Home);
    }

    protected override void OnDestroy()
    {
        // Unsubscribes only when UserDataService.Reference is non-null, undoing the subscription
        // made in Start.
        if (UserDataService.Reference)
        {
            UserDataService.Reference.OnFriendDataChanged -= HandleOnFriendDataChanged;
        }
        base.OnDestroy();
    }

    private void HandleOnFriendDataChanged()
    {
        _friendRequestOutstandingGO.SetActive(PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count>0);
        _friendRequestOutstandingTextmesh.text = PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count.ToString();
    }

    #endregion

    /// <summary>
    /// Unlike the Home button, this acts only when a panel is open, and it does not recentre the
    /// map.
    /// </summary>
    public void TriggerHomeBtn() 
    {
        if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel)
        {
            NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.AnimateOut(true);
            HighlightBtn(Buttons.Home);
        }
    }

    public void HighlightBtn(Buttons btnType) 
    {
        // Both lookups use BtnsBg[0]'s sprite collection, so every background must share that
        // collection for the ids to be valid.
        if (_unselectedSpriteId < 0)
        {
            _unselectedSpriteId = BtnsBg[0].GetSpriteIdByName("buttonBottomBar");
        }

        if (_selectedSpriteId < 0)
        {
            _selectedSpriteId = BtnsBg[0].GetSpriteIdByName("buttonBottomBarSelected");
        }

        int btnTypeInt = (int)btnType;
        // Exactly one background gets the selected sprite, the one whose index equals the enum
        // value; for example, Shop (2) selects BtnsBg[2] and all others are reset.
        for (int i = 0; i < BtnsBg.Length; i++)
        {
            if (btnTypeInt == i)
            {
                BtnsBg[i].spriteId = _selectedSpriteId;
            }
            else
            {
                BtnsBg[i].spriteId = _unselectedSpriteId;
            }
        }
    }
}

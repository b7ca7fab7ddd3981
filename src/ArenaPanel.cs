/*
 * Main arena screen with a top bar (league, rating, tickets, valor), three tabs and a shop
 * shortcut. Opening it needs three ArenaService lists: weekly rewards, top rankings and opponents.
 * Each missing list is fetched, and every fetch callback re-runs HandleLoadIfReady, so the panel
 * shows once all three are present. While the panel is showing, a coroutine regenerates arena
 * tickets from server time every half second, updates the counter and timer, and reschedules the
 * "tickets full" local notification.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ArenaPanel : NonStackablePanel<ArenaPanel>
{
  #region inspector fields

  #region TopBar
  [SerializeField]
  private tk2dUIItem _leagueSpriteUIItem;
  [SerializeField]
  private tk2dSprite _leagueSprite;
  [SerializeField]
  private tk2dUIItem _ratingUIItem;
  [SerializeField]
  private tk2dTextMesh _ratingTextMesh;
  [SerializeField]
  private tk2dUIItem _staminaUIItem;
  [SerializeField]
  private tk2dTextMesh _staminaTextMesh;
  [SerializeField]
  private tk2dTextMesh _staminaTimerTextMesh;
  [SerializeField]
  private tk2dUIItem _valorUIItem;
  [SerializeField]
  private tk2dTextMesh _valorTextMesh;

  [SerializeField]
  private tk2dUIItem _battlersBtn;
  [SerializeField]
  private tk2dSlicedSprite _battlersBtnFrame;
  [SerializeField]
  private tk2dUIItem _rankingsBtn;
  [SerializeField]
  private tk2dSlicedSprite _rankingsBtnFrame;
  [SerializeField]
  private tk2dUIItem _weeklyRewardsBtn;
  [SerializeField]
  private tk2dSlicedSprite _weeklyRewardsBtnFrame;
  [SerializeField]
  private tk2dUIItem _shopBtn;
  #endregion

  [SerializeField]
  private BattlersTab _battlersTab;
  [SerializeField]
  private RankingsTab _rankingsTab;
  [SerializeField]
  private WeeklyRewardsTab _weeklyRewardsTab;

  [SerializeField]
  private GameObject _hintGO;
  [SerializeField]
  private tk2dTextMesh _hintTextMesh;
  #endregion

  /// <summary>
  /// Guards the one-time handler wiring so reopening the panel adds no duplicate handlers.
  /// </summary>
  bool _isInitialised = false;

  enum Tabs
  {
    Null,
    Battlers,
    Rankings,
    WeeklyRewards
  }
  /// <summary>
  /// Starts as Tabs.Null, the enum's default value, which makes the first HandleSetTab reset all
  /// three tabs.
  /// </summary>
  Tabs _activeTab;

  /// <summary>
  /// Sprite ids are looked up once from the battlers frame's collection and then applied to all
  /// three tab frames.
  /// </summary>
  int _selectedFrameId; 
  int _nonSelectedFrameId;

  public override void AnimateIn(float offset = 0f)
  {
    if (!_isInitialised)
    {
      _isInitialised = true;
      _backBtn.OnClick += () => AnimateOut();
      _leagueSpriteUIItem.OnClick += () =>
      {
        // MyLeague is used as an index into the weekly rewards list, so that list must hold an
        // entry at that index.
        _hintTextMesh.text = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[SolvaraMonoSingleton<ArenaService>.Instance.MyLeague].Name;
        Vector3 hintPos = tk2dCamera.Instance.ScreenCamera.ScreenToWorldPoint(Input.mousePosition);
        _hintGO.transform.position = new Vector3(hintPos.x, hintPos.y, _hintGO.transform.position.z);
        _hintGO.SetActive(true);
        StartCoroutine(SetInactiveOnClickCoroutine());
      };
      _ratingUIItem.OnClick += () =>
      {
        _hintTextMesh.text = "Arena Rating";
        Vector3 hintPos = tk2dCamera.Instance.ScreenCamera.ScreenToWorldPoint(Input.mousePosition);
        _hintGO.transform.position = new Vector3(hintPos.x, hintPos.y, _hintGO.transform.position.z);
        _hintGO.SetActive(true);
        StartCoroutine(SetInactiveOnClickCoroutine());
      };
      _staminaUIItem.OnClick += () =>
      {
        _hintTextMesh.text = "Arena Tickets";
        Vector3 hintPos = tk2dCamera.Instance.ScreenCamera.ScreenToWorldPoint(Input.mousePosition);
        _hintGO.transform.position = new Vector3(hintPos.x, hintPos.y, _hintGO.transform.position.z);
        _hintGO.SetActive(true);
        StartCoroutine(SetInactiveOnClickCoroutine());
      };
      _valorUIItem.OnClick += () =>
      {
        _hintTextMesh.text = "Valor Points";
        Vector3 hintPos = tk2dCamera.Instance.ScreenCamera.ScreenToWorldPoint(Input.mousePosition);
        // Clamps x to 280 units left of the screen's right extent, unlike the other hints, which
        // sit at the raw touch point.
        _hintGO.transform.position = new Vector3(Mathf.Min( hintPos.x, (tk2dCamera.Instance).ScreenExtents.xMax -280f), hintPos.y, _hintGO.transform.position.z);
        _hintGO.SetActive(true);
        StartCoroutine(SetInactiveOnClickCoroutine());
      };
      _hintGO.SetActive(false);

      _battlersBtn.OnClick += () => HandleSetTab(Tabs.Battlers);
      _rankingsBtn.OnClick += () => HandleSetTab(Tabs.Rankings);
      _weeklyRewardsBtn.OnClick += () => HandleSetTab(Tabs.WeeklyRewards);

      _shopBtn.OnClick += () => 
      {
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0f);
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Valor);
      };

      _selectedFrameId = _battlersBtnFrame.GetSpriteIdByName("sliceSpriteArenaTabSelected");
      _nonSelectedFrameId = _battlersBtnFrame.GetSpriteIdByName("sliceSpriteArenaTabDeselect");
    }
      
    if(HandleLoadIfReady())
    {
      base.AnimateIn(0f);
    }
    else
    {
      // The spinner stays up until HandleLoadIfReady sees all three lists. Only lists still
      // missing are requested, and whichever callback arrives last completes the show.
      SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();

      if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList == null)
      {
        SolvaraMonoSingleton<ArenaService>.Instance.GetRankingRewards(() => HandleLoadIfReady());
      }
      if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaRankingTopList == null)
      {
        SolvaraMonoSingleton<ArenaService>.Instance.GetArenaTopRankings((a) => HandleLoadIfReady());
      }
      if (SolvaraMonoSingleton<ArenaService>.Instance.OpponentList == null)
      {
        SolvaraMonoSingleton<ArenaService>.Instance.GetArenaOpponents(false, () => HandleLoadIfReady());
      }
    }
  }

  /// <summary>
  /// Succeeds only when all three lists are non-null. It then hides the spinner, shows the panel,
  /// starts the ticket timer, fills the top bar from ArenaService and user currencies, and selects
  /// the Battlers tab. It returns false with no side effects otherwise.
  /// </summary>
  bool HandleLoadIfReady()
  {
    if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaRankingTopList != null &&
        SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList != null &&
        SolvaraMonoSingleton<ArenaService>.Instance.OpponentList != null)
    {
      //Animate in
      SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();
      base.AnimateIn(0f);
      StartCoroutine(StaminaTimerCoroutine());

      // Initialise TopBar
      _ratingTextMesh.text = SolvaraMonoSingleton<ArenaService>.Instance.MyRating.ToString();
      _valorTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ValorPoints.ToString();
      _leagueSprite.SetSprite("iconLeague" + SolvaraMonoSingleton<ArenaService>.Instance.MyLeague);

      HandleSetTab(Tabs.Battlers);

      return true;
    }
    else
      return false;
  }

  void HandleSetTab(Tabs tab)
  {
    // First deselects whatever is active. The Null case covers the first call after startup, when
    // no tab has been set up yet, and hides all three.
    switch (_activeTab)
    {
      case Tabs.Battlers:
        _battlersBtnFrame.SetSprite(_nonSelectedFrameId);
        _battlersTab.gameObject.SetActive(false);
        break;
      case Tabs.Rankings:
        _rankingsBtnFrame.SetSprite(_nonSelectedFrameId);
        _rankingsTab.gameObject.SetActive(false);
        break;
      case Tabs.WeeklyRewards:
        _weeklyRewardsBtnFrame.SetSprite(_nonSelectedFrameId);
        _weeklyRewardsTab.gameObject.SetActive(false);
        break;
      case Tabs.Null:
        _battlersBtnFrame.SetSprite(_nonSelectedFrameId);
        _battlersTab.gameObject.SetActive(false);
        _rankingsBtnFrame.SetSprite(_nonSelectedFrameId);
        _rankingsTab.gameObject.SetActive(false);
        _weeklyRewardsBtnFrame.SetSprite(_nonSelectedFrameId);
        _weeklyRewardsTab.gameObject.SetActive(false);
        break;
    }

    _activeTab = tab;
    switch (_activeTab)
    {
      case Tabs.Battlers:
        _battlersBtnFrame.SetSprite(_selectedFrameId);
        _battlersTab.gameObject.SetActive(true);
        _battlersTab.Initialise();
        break;
      case Tabs.Rankings:
        // Rankings refetches the top list on every selection, and its frame and content become
        // active only inside the fetch callback, behind the spinner.
        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();

        SolvaraMonoSingleton<ArenaService>.Instance.GetArenaTopRankings(
          (a) => 
          {
            _rankingsBtnFrame.SetSprite(_selectedFrameId);
            _rankingsTab.gameObject.SetActive(true);
            _rankingsTab.Initialise();

            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();
          });        
        break;
      case Tabs.WeeklyRewards:
        _weeklyRewardsBtnFrame.SetSprite(_selectedFrameId);
        _weeklyRewardsTab.gameObject.SetActive(true);
        _weeklyRewardsTab.Initialise();
        break;
    }
  }

  /// <summary>
  /// Runs while IsShowing, polling every 0.5 seconds. displayedTixValue starts at -1 so the first
  /// pass always writes the ticket text and schedules the notification.
  /// </summary>
  IEnumerator StaminaTimerCoroutine()
  {
    int displayedTixValue = -1;
    UserData userData = SolvaraMonoSingleton<PersistentDataController>.Instance.User;

    int currArenaTix = userData.Currencies.ArenaTickets;
    int lastArenaTixRegen = userData.Currencies.LastArenaTicketsRefresh;
    int curTime = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
    // Seconds until the next ticket: the interval minus the time elapsed since the last refresh.
    int timeToNextTixGain = GameGlobals.ArenaStaminaGainInterval - (curTime - lastArenaTixRegen);

    while (IsShowing)
    {
      currArenaTix = userData.Currencies.ArenaTickets;
      if (currArenaTix < GameGlobals.ArenaStaminaCap)
      {
        lastArenaTixRegen = userData.Currencies.LastArenaTicketsRefresh;
        curTime = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
        timeToNextTixGain = GameGlobals.ArenaStaminaGainInterval - (curTime - lastArenaTixRegen);
        // Example for a non-negative remainder: 125 seconds left shows "(2:05)".
        if (timeToNextTixGain >= 0)
        {
          int min = timeToNextTixGain / 60;
          int secs = timeToNextTixGain % 60;
          _staminaTimerTextMesh.text = "(" + min.ToString() + ":" + secs.ToString("00") + ")";
        }
        else
        {
          // Gain life by # of intervals passed
          int timePassedLastTixRegen = curTime - lastArenaTixRegen;
          // Whole intervals elapsed. A negative remainder means at least one full interval has
          // passed, so this is at least 1.
          int tixGained = timePassedLastTixRegen / GameGlobals.ArenaStaminaGainInterval;
          if (tixGained + currArenaTix >= GameGlobals.ArenaStaminaCap)
          {
            // Just set to full straight up
            userData.Currencies.ArenaTickets = GameGlobals.ArenaStaminaCap;
            currArenaTix = GameGlobals.ArenaStaminaCap;

            // Update last arena tickets refresh to current time
            userData.Currencies.LastArenaTicketsRefresh = curTime;
            lastArenaTixRegen = curTime;
            if (Debug.isDebugBuild)
              Debug.Log("Regen arena tickets to full");
          }
          else
          {
            // Update last arena tickets refresh to time when we're supposed to get the ticket
            int newTimeOfLastTixRegen = tixGained * GameGlobals.ArenaStaminaGainInterval + lastArenaTixRegen;
            userData.Currencies.LastArenaTicketsRefresh = newTimeOfLastTixRegen;
            lastArenaTixRegen = newTimeOfLastTixRegen;
            
            // Add whatever stamina we've gained
            userData.Currencies.ArenaTickets += tixGained;
            currArenaTix = userData.Currencies.ArenaTickets;
          }
        }
      }
      else
      {
        // At or above the cap the timer shows a full interval, whole minutes only, and nothing
        // regenerates.
        _staminaTimerTextMesh.text = "(" + GameGlobals.ArenaStaminaGainInterval / 60 + ":00)";
      }

      if (displayedTixValue != currArenaTix)
      {
        displayedTixValue = currArenaTix;
        _staminaTextMesh.text = userData.Currencies.ArenaTickets + "/" + GameGlobals.ArenaStaminaCap;
        if (currArenaTix >= GameGlobals.ArenaStaminaCap)
        {
          SolvaraLocalNotification.EmptyArenaLivesFullLocalNotification();
        }
        else
        {
          // Time until full is the remaining tickets times the interval, minus the time already
          // elapsed in the current interval. For example, cap 5, 3 tickets, interval 600 and 100
          // seconds elapsed give 1200 - 100 = 1100 seconds.
          int fullLifeTimeInSecs = GameGlobals.ArenaStaminaGainInterval * (GameGlobals.ArenaStaminaCap - currArenaTix);
          fullLifeTimeInSecs -= SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp - lastArenaTixRegen;
          SolvaraLocalNotification.QueueArenaLivesFullLocalNotification(fullLifeTimeInSecs);
        }
      }
      yield return new WaitForSeconds(0.5f);
    }
  }

  /// <summary>
  /// Polls each frame until the primary mouse button is held or the panel stops showing, then hides
  /// the hint.
  /// </summary>
  IEnumerator SetInactiveOnClickCoroutine()
  {
    while (!Input.GetMouseButton(0) && _isShowing)
    {
      yield return null;
    }
    _hintGO.SetActive(false);
  }
}

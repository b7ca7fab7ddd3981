/*
 * Runs the live duel lobby: a panel that switches between a main menu, a team picker and a
 * two-player room, and uses Photon to pair the local user with one opponent. Each menu button sets
 * _isHost and _randomMatchmake and then opens the team picker. Confirming a team publishes team,
 * name and exp as player custom properties and starts one of three coroutines: create a named
 * room, join a named room, or match by team strength. Photon callbacks reach the private handlers
 * because the panel adds its GameObject to SendMonoMessageTargets; they refresh the room view or
 * send the user back to Main. The host builds a CoreGameSetup from the cached teams, keeps it and
 * sends it by RPC, and the receiver mirrors team and player indexes before both sides load the
 * core game scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Newtonsoft.Json;
using System.Linq;
using Hashtable = ExitGames.Client.Photon.Hashtable;
 
public class LiveDuelPanel : NonStackablePanel<LiveDuelPanel>
{
    /// <summary>
    /// Each value keeps one of the three root nodes active in SetDisplayType; _curDisplayType
    /// stores the current one so the back button and Photon callbacks can act by state.
    /// </summary>
    public enum DisplayType
    {
        Main = 0,
        TeamSelect,
        Room,
    }

    #region Editor Properties

    [SerializeField]
    private PhotonView _photonView;
    [SerializeField]
    private GameObject _mainNode;

    [SerializeField]
    private GameObject _joinGameSelectTeam;
    [SerializeField]
    private GameObject _joinedRoomNode;
    [SerializeField]
    private tk2dUIItem _hostGameBtn;
    [SerializeField]
    private tk2dUIItem _joinGameBtn;
    [SerializeField]
    private tk2dUIItem _randomGameBtn;

    [SerializeField]
    private GameObject _hostNameInputGO;

    [SerializeField]
    private tk2dUITextInput _hostNameInput;
    [SerializeField]
    private tk2dTextMesh _selectedTeamSearchOrHostGameBtnTextmesh;
    [SerializeField]
    private tk2dUIItem _selectedTeamSearchOrHostGameBtn;

    [SerializeField]
    private Transform _teamSelectRootTransform;
    [SerializeField]
    private tk2dUIItem _teamSelectLeftBtn;
    [SerializeField]
    private tk2dUIItem _teamSelectRightBtn;
    [SerializeField]
    private tk2dUIScrollableArea _teamSelectScrollableArea;
    [SerializeField]
    private TeamPanelScrollItem _teamSelectScrollItemTemplate;
    /// <summary>
    /// One item per team: index 0 is the editor template itself, and the rest are clones made the
    /// first time the team picker opens.
    /// </summary>
    private TeamPanelScrollItem[] _scrollItems = new TeamPanelScrollItem[GameGlobals.NumTeamsTotal];
    [SerializeField]
    private int _teamSelectScrollItemXSpacing;

    [SerializeField]
    private TeamPanelScrollItem _hostTeamDisplay;
    [SerializeField]
    private TeamPanelScrollItem _challengerTeamDisplay;
    [SerializeField]
    private GameObject _waitingForPlayerTitleGO;
    [SerializeField]
    private tk2dUIItem _startBattleBtn;
    [SerializeField]
    private tk2dTextMesh _waitForHostTextmesh;
    
    [SerializeField]
    private AudioClip _startBattleSfx;

    [SerializeField]
    private tk2dSprite[] _panelBtnTexts;

    #endregion

    #region Runtime Properties

    /// <summary>
    /// Guards the one-time setup in AnimateIn: button subscriptions, message target registration
    /// and the Arabic sprite rename, which would append the suffix a second time if repeated.
    /// </summary>
    private bool _isInitialised;

    private DisplayType _curDisplayType;

    /// <summary>
    /// True for Host Game and for random matchmaking, false for Join Game; it picks the picker
    /// layout and button label, and whether the room view offers the start button.
    /// </summary>
    private bool _isHost;
    /// <summary>
    /// Index of the team under the picker; every change recomputes _scrollPercent as index /
    /// (NumTeamsTotal - 1).
    /// </summary>
    private int _curTeamShown;
    /// <summary>
    /// Host and challenger data are filled from player custom properties by UpdateRoomDisplay or
    /// the random matchmaking coroutine, and HostPrepareGame copies them into the game setup.
    /// </summary>
    private UserUnitData[] _hostTeamCache;
    private int _hostPlayerExp;
    private string _hostName;

    private UserUnitData[] _challengerTeamCache;
    private int _challengerPlayerExp;
    private string _challengerName;

    /// <summary>
    /// Also chooses the analytics label when a duel starts.
    /// </summary>
    private bool _randomMatchmake;

    private bool _teamSelectorInitialised;

    /// <summary>
    /// Target scroll value that the magnet coroutine eases the scroll area toward while the area is
    /// not pressed.
    /// </summary>
    private float _scrollPercent;
    /// <summary>
    /// Vector2.zero here means no press is being tracked; the first pressed frame records the start
    /// point and the release frame resets it to zero.
    /// </summary>
    private Vector2 _touchInitPosition;
    private int _initCurTeamShown;
    private Vector2 _lastTouchPosition;

    /// <summary>
    /// One job per flow, so starting a flow again can kill its own still-running predecessor.
    /// </summary>
    private Job _hostGameJob;
    private Job _searchForHostJob;
    private Job _randomMatchmakeJob;

    /// <summary>
    /// Cleared before each random join attempt and set by OnPhotonRandomJoinFailed, so the
    /// coroutine can stop waiting on a failed attempt.
    /// </summary>
    private bool _randomJoinRoomFailed;
    #endregion

    #region Editor Methods

    /// <summary>
    /// Exactly one of the three nodes stays active for each display type, and only TeamSelect runs
    /// extra setup.
    /// </summary>
    public void SetDisplayType(DisplayType type)
    {
        if (type == DisplayType.Main)
        {
            _mainNode.SetActive(true);
            _joinedRoomNode.SetActive(false);
            _joinGameSelectTeam.SetActive(false);
        }
        else if (type == DisplayType.TeamSelect)
        {
            _mainNode.SetActive(false);
            _joinedRoomNode.SetActive(false);
            _joinGameSelectTeam.SetActive(true);

            SetupTeamSelect();
        }
        else
        {
            _mainNode.SetActive(false);
            _joinedRoomNode.SetActive(true);
            _joinGameSelectTeam.SetActive(false);

        }


        // Stored after SetupTeamSelect has started the magnet coroutine; that coroutine waits a
        // frame before testing _curDisplayType, so the new value is already in place when its loop
        // checks it.
        _curDisplayType = type;
    }

    #endregion

    #region MonoSingletonPanel Methods

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);

        // The first opening does the one-time wiring; later openings skip straight to the Main
        // view.
        if (!_isInitialised)
        {
            _isInitialised = true; 
            // For Arabic, each button sprite is swapped for the sprite named with an _Arabic
            // suffix, e.g. a sprite named Host becomes Host_Arabic.
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
            {
                for (int i = 0; i < _panelBtnTexts.Length; i++)
                {
                    _panelBtnTexts[i].SetSprite(_panelBtnTexts[i].CurrentSprite.name + "_Arabic");
                }
            }


            _backBtn.OnClick += HandleOnBackBtnClick; 
            _hostGameBtn.OnClick += HandleHostGameBtnOnClick;
            _joinGameBtn.OnClick += HandleJoinGameBtnOnClick;
            _randomGameBtn.OnClick += HandleMatchmakeBtnOnClick;
            _selectedTeamSearchOrHostGameBtn.OnClick += HandleFinishTeamSelection;

            _startBattleBtn.OnClick += HandleStartBattleBtnOnClick;
            // Photon delivers callbacks such as OnPhotonPlayerConnected as messages to the
            // GameObjects in this set, so the private handlers below only fire after this
            // registration; the set is created if Photon has none yet.
            if (PhotonNetwork.SendMonoMessageTargets == null)
            {
                PhotonNetwork.SendMonoMessageTargets = new HashSet<GameObject>();
            }
            PhotonNetwork.SendMonoMessageTargets.Add(this.gameObject);
        }

        // Every opening returns to the main view, whatever state the panel was left in.
        SetDisplayType(DisplayType.Main); 
    }

    public override void AnimateOut(bool setInactiveAfterAnimateOut)
    {
        // Closing the panel drops the Photon connection; the dialog Disconnect shows is hidden
        // later by its queued condition.
        Disconnect();
        base.AnimateOut(setInactiveAfterAnimateOut);
    }

    protected override void OnDestroy()
    {
        // Only an initialised panel added itself to the message targets, so only then is there
        // anything to remove.
        if (_isInitialised)
        {
            PhotonNetwork.SendMonoMessageTargets.Remove(this.gameObject);
        }
        base.OnDestroy();
    }

    #endregion

    #region Rest of the Life

    /// <summary>
    /// The three menu buttons differ only in the flags they set before opening the picker: host
    /// (true, false), join (false, false), random (true, true).
    /// </summary>
    private void HandleHostGameBtnOnClick()
    {
        _isHost = true;
        _randomMatchmake = false;
        SetDisplayType(DisplayType.TeamSelect);
    }

    private void HandleJoinGameBtnOnClick()
    {
        _isHost = false;
        _randomMatchmake = false;
        SetDisplayType(DisplayType.TeamSelect);
    }

    private void HandleMatchmakeBtnOnClick()
    {
        _isHost = true;
        _randomMatchmake = true;
        SetDisplayType(DisplayType.TeamSelect);
    }

    /// <summary>
    /// Back steps one level up: Main closes the panel, TeamSelect returns to Main, and Room leaves
    /// the Photon room before returning to the picker.
    /// </summary>
    private void HandleOnBackBtnClick()
    {
        if (_curDisplayType == DisplayType.Main)
        {
            AnimateOut(true);
        }
        else if (_curDisplayType == DisplayType.TeamSelect)
        {
            SetDisplayType(DisplayType.Main);
        }
        else if(_curDisplayType == DisplayType.Room)
        {
            LeaveRoom();
            SetDisplayType(DisplayType.TeamSelect);
        }
    }

    public void HandleFinishTeamSelection()
    {
        // Joining by name needs a host name of at least 4 characters: "abc" is rejected with a
        // dialog, "abcd" passes. Hosting and random matchmaking skip the check, since the input is
        // hidden for them.
        if (!_isHost && _hostNameInput.Text.Length < 4)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Host's username should be more than 3 characters long.", "Ok", null, true);
            return;
        }
        
        // Team, name and exp are published before any flow starts because UpdateRoomDisplay, the
        // random coroutine and StartDuelGame read the other player's data from these keys.
        Hashtable customProperties = new Hashtable();
        string teamString = JsonConvert.SerializeObject(SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeam(_curTeamShown));
        customProperties.Add("team", teamString);
        customProperties.Add("name", SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name);
        customProperties.Add("exp", SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.Exp);
        PhotonNetwork.SetPlayerCustomProperties(customProperties);
        
        // Random matchmaking is tested first because it also sets _isHost. Each branch kills an
        // unfinished job of the same flow before making a new one, so two copies of that coroutine
        // never run together.
        if (_randomMatchmake)
        {
            if (_randomMatchmakeJob != null && !_randomMatchmakeJob.Completed)
            {
                _randomMatchmakeJob.Kill();
            }
            _randomMatchmakeJob = Job.Make(RandomMatchmakeCoroutine());
        }
        else if (_isHost)
        {
            if (_hostGameJob != null && !_hostGameJob.Completed)
            {
                _hostGameJob.Kill();
            }
            _hostGameJob = Job.Make(HostGameCoroutine());
        }
        else
        {
            if (_searchForHostJob != null && !_searchForHostJob.Completed)
            {
                _searchForHostJob.Kill();
            }
            _searchForHostJob = Job.Make(SearchForGamesCoroutine());
        }
    }

    #region TeamSelect

    private void SetupTeamSelect()
    {
        // Clones are made only once; later visits reuse them and only reset the selection, labels
        // and layout.
        if (!_teamSelectorInitialised)
        {
            _teamSelectorInitialised = true;

            _teamSelectLeftBtn.OnDown += OnLeftBtnClick;
            _teamSelectRightBtn.OnDown += OnRightBtnClick;

            _scrollItems[0] = _teamSelectScrollItemTemplate;
            for (int i = 1; i < GameGlobals.NumTeamsTotal; i++)
            {
                TeamPanelScrollItem newItem = Instantiate(_teamSelectScrollItemTemplate) as TeamPanelScrollItem;
                newItem.transform.parent = _teamSelectScrollItemTemplate.transform.parent;
                // Items sit in a row at x = i * spacing; with a spacing of 600 the third item (i =
                // 2) sits at 1200, keeping the template's y and z.
                newItem.transform.localPosition = new Vector3(i * _teamSelectScrollItemXSpacing, _teamSelectScrollItemTemplate.transform.localPosition.y, _teamSelectScrollItemTemplate.transform.localPosition.z);
                _scrollItems[i] = newItem;
            }
            // Content length is the whole row and the visible length is one item, so the scroll
            // value 0..1 spans from the first team to the last.
            _teamSelectScrollableArea.ContentLength = GameGlobals.NumTeamsTotal * _teamSelectScrollItemXSpacing;
            _teamSelectScrollableArea.VisibleAreaLength = _teamSelectScrollItemXSpacing;
        }

        // Starts on the user's active team; with 5 teams and active index 2 the percent is 2 / 4 =
        // 0.5, applied without firing the area's change event.
        _curTeamShown = SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex;
        _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);
        _teamSelectScrollableArea.SetScrollPercentWithoutEvent(_scrollPercent);

        // Every item shows 4 unit slots of the team matching its own index.
        for (int i = 0; i < _scrollItems.Length; i++)
        {
            _scrollItems[i].SetDisplayUnitCount(4);
            _scrollItems[i].SetDisplayTeam(i);
        }

        // The team picker root sits lower (y -545 instead of -245) when the host-name input is
        // shown for joining.
        if (_isHost)
        {
            _teamSelectRootTransform.localPosition = new Vector3(0,-245,0);
            _hostNameInputGO.SetActive(false);
            if (_randomMatchmake)
            {
                _selectedTeamSearchOrHostGameBtnTextmesh.text = "Find Opponent";
            }
            else
            {
                _selectedTeamSearchOrHostGameBtnTextmesh.text = "Host Game";
            }
        }
        else
        {
            _teamSelectRootTransform.localPosition = new Vector3(0, -545, 0);
            _hostNameInputGO.SetActive(true);
            _selectedTeamSearchOrHostGameBtnTextmesh.text = "Search for Host";
        }

        // Starts a magnet loop that runs while the panel shows and this view stays active.
        StartCoroutine(MagnetScrollableAreaCoroutine());
    }

    /// <summary>
    /// Arrow buttons only move the target index and percent, clamped to the first and last team;
    /// the magnet coroutine does the visible scrolling on the frames when the area is not pressed.
    /// </summary>
    private void OnRightBtnClick()
    {
        _curTeamShown++;
        _curTeamShown = Mathf.Clamp(_curTeamShown, 0, GameGlobals.NumTeamsTotal - 1);
        _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);
    }

    private void OnLeftBtnClick()
    {
        _curTeamShown--;
        _curTeamShown = Mathf.Clamp(_curTeamShown, 0, GameGlobals.NumTeamsTotal - 1);
        _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);
    }

    /// <summary>
    /// Hides the right arrow on the last team and the left arrow on the first; with 5 teams, index
    /// 4 shows only the left arrow.
    /// </summary>
    private void SetLeftRightBtnActive()
    {
        _teamSelectRightBtn.gameObject.SetActive(_curTeamShown + 1 < GameGlobals.NumTeamsTotal);
        _teamSelectLeftBtn.gameObject.SetActive(_curTeamShown > 0);
    }

    /// <summary>
    /// Snaps the freely scrolling area to whole teams each frame, and turns short swipes into a
    /// one-team step.
    /// </summary>
    IEnumerator MagnetScrollableAreaCoroutine()
    {
        //wait 1 frame before resuming
        yield return null;

        while (IsShowing && _curDisplayType == DisplayType.TeamSelect)
        {
            SetLeftRightBtnActive();

            if (_teamSelectScrollableArea.backgroundUIItem.IsPressed)
            {
                // While pressed, the nearest team comes from the raw scroll value: with 5 teams a
                // value of 0.6 gives round(2.4) = 2.
                _curTeamShown = Mathf.RoundToInt(_teamSelectScrollableArea.Value * (GameGlobals.NumTeamsTotal - 1));
                _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);

                // A zero start position marks the first pressed frame of a drag, which records the
                // team and position the drag began with.
                if (_touchInitPosition == Vector2.zero)
                {

                    _initCurTeamShown = _curTeamShown;
                    _touchInitPosition = Input.mousePosition;
                    _lastTouchPosition = Input.mousePosition;
                }
                _lastTouchPosition = Input.mousePosition;
            }
            else
            {
                // A release that did not change the nearest team still counts as a swipe when the
                // finger moved more than 15% of the screen width, e.g. 162 pixels on a 1080-wide
                // screen. Moving left goes to the next team and moving right to the previous one,
                // clamped at the ends; with no drag both positions are zero and nothing changes.
                if (_initCurTeamShown == _curTeamShown)
                {
                    if (_lastTouchPosition.x - _touchInitPosition.x < -Screen.width * 0.15f)
                    {
                        _curTeamShown = Mathf.Min(_curTeamShown + 1, GameGlobals.NumTeamsTotal - 1);
                        _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);
                    }
                    else if (_lastTouchPosition.x - _touchInitPosition.x > Screen.width * 0.15f)
                    {
                        _curTeamShown = Mathf.Max(_curTeamShown - 1, 0);
                        _scrollPercent = (float)_curTeamShown / (GameGlobals.NumTeamsTotal - 1);
                    }
                }

                // Zeroing the positions re-arms the first-press check, and zeroing the swipe
                // velocity stops the area's own inertia so only the lerp moves it. Each frame the
                // lerp covers 7 * deltaTime of the remaining gap, about 12% at 60 frames per
                // second.
                _touchInitPosition = Vector3.zero;
                _lastTouchPosition = Vector3.zero;
                _teamSelectScrollableArea.SwipeScrollingVelocity = 0f;
                _teamSelectScrollableArea.SetScrollPercentWithoutEvent(Mathf.Lerp(_teamSelectScrollableArea.Value, _scrollPercent, Time.deltaTime * 7));
                
            }
            yield return null;
        }
    }

    #endregion


    #region Room
    /// <summary>
    /// Outside a room nothing happens. Otherwise a wait dialog appears; the first lambda is true
    /// only once the room is gone and more than 0.7 seconds have passed since the dialog appeared,
    /// and the second hides the dialog.
    /// </summary>
    private void LeaveRoom()
    {
        if (PhotonNetwork.room != null)
        {
            PhotonNetwork.LeaveRoom();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Disconnecting.\nPlease wait...");
            float animateInTime = Time.timeSinceLevelLoad;
            ContinuationManager.Add(() => { return PhotonNetwork.room == null && Time.timeSinceLevelLoad - animateInTime > 0.7F; },
                () => { SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut(true); });
        }
    }

    /// <summary>
    /// Same pattern as LeaveRoom for the whole connection; it is skipped when not connected or
    /// already disconnecting, so a second close issues no second disconnect.
    /// </summary>
    private void Disconnect()
    {
        if (PhotonNetwork.connected && PhotonNetwork.connectionState != ConnectionState.Disconnecting)
        {
            PhotonNetwork.Disconnect();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Disconnecting.\nPlease wait...");
            float animateInTime = Time.timeSinceLevelLoad;
            ContinuationManager.Add(() => { return PhotonNetwork.connectionState == ConnectionState.Disconnected && Time.timeSinceLevelLoad - animateInTime > 0.7F; },
                () => { SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut(true); });
        }
    }

    /// <summary>
    /// Host flow: connect if needed, wait for the lobby, then create a hidden two-player room named
    /// after the user.
    /// </summary>
    IEnumerator HostGameCoroutine()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();

        // playerName is set to the user's MongoId before connecting; a detailed state of
        // Disconnected during the wait ends the flow with a failure dialog.
        if (!PhotonNetwork.connected)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Connecting to server...");

            PhotonNetwork.playerName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
            PhotonNetwork.ConnectUsingSettings(GameGlobals.PhotonBuildString);

            while (!PhotonNetwork.connectedAndReady)
            {
                yield return null;
                if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                    yield break;
                }
            }
        }

        // Polls each frame until the peer reports insideLobby, and ends the flow with a failure
        // dialog if the connection drops.
        while (!PhotonNetwork.networkingPeer.insideLobby)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Connected!\nAuthenticating...");

            yield return null;
            if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                yield break;
            }
        }

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Creating room...");
        // An invisible room is not listed in the lobby, so the challenger reaches it only by its
        // exact name: the user name plus "duel", e.g. "player1" gives "player1duel".
        RoomOptions options = new RoomOptions() { maxPlayers = 2, isVisible = false};
        PhotonNetwork.CreateRoom(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name +"duel", options, null);

        // Waits while the dialog stays up; if the dialog is closed, for example after a failure
        // message, the loop ends and the flow stops without a room.
        while (!PhotonNetwork.inRoom && SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
        {
            yield return null;
        }

        if (!PhotonNetwork.inRoom)
        {
            yield break;
        }
        // Reopens the panel if it was closed meanwhile, then shows the room view with the host's
        // own team.
        if(!IsShowing)
        {
            AnimateIn();
        }
        SetDisplayType(DisplayType.Room);
        UpdateRoomDisplay();

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut(true);
    }

    /// <summary>
    /// Only changes the dialog text; the host coroutine stops once that dialog is closed and no
    /// room was joined.
    /// </summary>
    private void OnPhotonCreateRoomFailed()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Failed to create room", "Ok");
    }

    /// <summary>
    /// Join flow: the same connect and lobby steps as hosting, then a join of the room named from
    /// the typed host name.
    /// </summary>
    IEnumerator SearchForGamesCoroutine()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        if (!IsShowing)
        {
            AnimateIn();
        }

        if (!PhotonNetwork.connected)
        {

            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Connecting to server...");

            PhotonNetwork.playerName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
            PhotonNetwork.ConnectUsingSettings(GameGlobals.PhotonBuildString);

            while (!PhotonNetwork.connectedAndReady)
            {
                yield return null;
                if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                    yield break;
                }
            }
        }

        while (!PhotonNetwork.networkingPeer.insideLobby)
        {
            yield return null;
            if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                yield break;
            }
        }

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Connected! Looking for host...");


        // Typing "player1" joins "player1duel", the room HostGameCoroutine creates for a user
        // named player1.
        PhotonNetwork.JoinRoom(_hostNameInput.Text+"duel");

        while (!PhotonNetwork.inRoom && SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
        {
            yield return null;
        }

        if (!PhotonNetwork.inRoom)
        {
            yield break;
        }
        // The dialog is hidden before the room view is set up, the reverse of the host flow's
        // order.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut(true);

        if (!IsShowing)
        {
            AnimateIn();
        }

        SetDisplayType(DisplayType.Room);

        UpdateRoomDisplay();
    }

    /// <summary>
    /// Random flow: scores the active team, searches an SQL lobby for rooms with a close score
    /// while widening the range, and creates its own room if none is found.
    /// </summary>
    IEnumerator RandomMatchmakeCoroutine()
    {
        int teamMetaScore = 0;
        UserUnitData[] userUnits = SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeam(SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex);
        // Empty slots are skipped. Each unit adds round(level * rarity / 2) + rarity * 10; level
        // 20 at rarity 3 adds 30 + 30 = 60.
        for (int i = 0; i < userUnits.Length; i++)
        {
              if(userUnits[i] == null)
            {
                continue;
            }
            UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(userUnits[i].UnitNum);
            int lvl = userUnits[i].CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl);

            teamMetaScore += Mathf.RoundToInt(lvl * unitData.Rarity / 2f) + unitData.Rarity * 10;
        }

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Connecting to server...");
        if (!IsShowing)
        {
            AnimateIn();
        }

        if (!PhotonNetwork.connected)
        {
            PhotonNetwork.playerName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
            PhotonNetwork.ConnectUsingSettings(GameGlobals.PhotonBuildString);

            while (!PhotonNetwork.connectedAndReady)
            {
                yield return null;
                if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                    yield break;
                }
            }
        }

        while (!PhotonNetwork.networkingPeer.insideLobby)
        {
            yield return null;
            if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Fail to join server!", "Ok");
                yield break;
            }
        }

        // join random room if there is one
        TypedLobby sqlLobby = new TypedLobby("myLobby", LobbyType.SqlLobby);

        // The search filter and the fallback room both use the same SQL lobby, where C0 holds the
        // room creator's team score.
        float metaScoreBounds = 0.15f;
        // Four attempts, with the bound doubling after each failure: 0.15, 0.3, 0.6, 1.2. For a
        // score of 100 the filters are C0 > 85 AND C0 < 115, then 70..130, 40..160 and -20..220,
        // all strict.
        for (int i = 0; i < 4; i++)
        {
            // The number of trailing dots grows with the attempt, from two to five, as a progress
            // hint.
            string lookingForHost = string.Empty;

            if (i == 0)
            {
                lookingForHost = "Connected! Looking for available game..";
            }
            else if (i == 1)
            {
                lookingForHost = "Connected! Looking for available game...";
            }
            else if (i == 2)
            {
                lookingForHost = "Connected! Looking for available game....";
            }
            else
            {
                lookingForHost = "Connected! Looking for available game.....";
            }
            

            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", lookingForHost);

            _randomJoinRoomFailed = false;
            int teamMetaScoreUpperBound = Mathf.RoundToInt(teamMetaScore * (1f + metaScoreBounds));
            int teamMetaScoreLowerBound = Mathf.RoundToInt(teamMetaScore * (1f - metaScoreBounds));

            string sqlLobbyFilter = "C0 > " + teamMetaScoreLowerBound + " AND C0 < " + teamMetaScoreUpperBound;

            PhotonNetwork.JoinRandomRoom(null, 2, MatchmakingMode.FillRoom, sqlLobby, sqlLobbyFilter);

            // An attempt ends on joining or when OnPhotonRandomJoinFailed sets the flag; a failed
            // attempt waits one second before the next.
            while (!PhotonNetwork.inRoom && !_randomJoinRoomFailed)
            {
                yield return null;
            }

            if (PhotonNetwork.inRoom)
            {
                break;
            }
            metaScoreBounds *= 2;

            yield return new WaitForSeconds(1);
        }

        // The player who joined a random room does not build the game; it waits for the
        // StartDuelGame RPC from the room's creator. This loop counts 15 seconds of frame time and
        // then asks the user to search again.
        if (PhotonNetwork.inRoom)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Opponent found! Starting game!");
            //wait 15 sec for the host to start game if it's taking too long
            float waitTime = 0;
            while(waitTime <15)
            {
                waitTime += Time.deltaTime;
                yield return null;
            }
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Taking too long to start! Please search again!", "Ok");
        }
        else
        {
            // No match after four attempts: create an open, visible two-player room whose C0 lobby
            // property is this team's score, so other searchers' filters can match it.
            RoomOptions newRoomOptions = new RoomOptions() { isOpen = true, isVisible = true, maxPlayers = 2 };
            newRoomOptions.customRoomProperties = new Hashtable() { { "C0", teamMetaScore} };
            newRoomOptions.customRoomPropertiesForLobby = new[] { "C0" };
            PhotonNetwork.CreateRoom(null, newRoomOptions, sqlLobby);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Looking for players..");

            while (!PhotonNetwork.inRoom)
            {
                yield return null;
            }

            //wait 15 sec for a challenger
            float waitTime = 0f;

            // Allows up to 15 seconds for a second player, with the dot count changing every 3
            // seconds.
            while (PhotonNetwork.room.playerCount <= 1 && waitTime < 15)
            {
                waitTime += Time.deltaTime;

                if (waitTime < 3)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Looking for players..");
                }
                else if (waitTime < 6)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Looking for players...");
                }else if (waitTime < 9)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Looking for players....");
                }
                else
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Looking for players.....");
                }
                yield return null;
            }
            // Still alone: leave the room and ask for a new search. Otherwise both players' data
            // are read lowest ID first, that player taken as host, and the game is started from
            // this side.
            if (PhotonNetwork.room.playerCount <= 1)
            {
                PhotonNetwork.LeaveRoom();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "No available games! Please search again!", "Ok");
            }
            else
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Opponent found! Starting game!");
                PhotonPlayer[] playerArr = PhotonNetwork.playerList;
                Array.Sort(playerArr, (x, y) => { return x.ID.CompareTo(y.ID); });

                Hashtable ht = playerArr[0].customProperties;
                _hostTeamCache = JsonConvert.DeserializeObject<UserUnitData[]>(ht["team"] as string);
                _hostName = ht["name"] as string;
                _hostPlayerExp = Convert.ToInt32(ht["exp"]);

                ht = playerArr[1].customProperties;
                _challengerTeamCache = JsonConvert.DeserializeObject<UserUnitData[]>(ht["team"] as string);
                _challengerName = ht["name"] as string;
                _challengerPlayerExp = Convert.ToInt32(ht["exp"]);

                //send over teams to challengers and start game
                HostPrepareGame();
            }
        }
    }

    private void OnPhotonJoinRoomFailed()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Unable to join room", "Ok");
    }

    /// <summary>
    /// Only the random flow reads this flag; named joins get a dialog from OnPhotonJoinRoomFailed
    /// instead.
    /// </summary>
    private void OnPhotonRandomJoinFailed()
    {
        _randomJoinRoomFailed = true;
    }

    private void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        // Room callbacks are ignored unless the room view is showing.
        if (_curDisplayType != DisplayType.Room)
        {
            return;
        }
        UpdateRoomDisplay();
    }

    private void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
    {
        if (_curDisplayType != DisplayType.Room)
        {
            return;
        }

        // If the player who left was the master client, the room is left and the user returns to
        // Main; any other departure only refreshes the view.
        if (otherPlayer.isMasterClient)
        {
            PhotonNetwork.LeaveRoom();
            SetDisplayType(DisplayType.Main);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "The host has left the game", "Ok");
        }
        else
        {
            UpdateRoomDisplay();
        }
    }

    private void OnMasterClientSwitched(PhotonPlayer masterPlayer)
    {
        // Inside the room view, any master client switch is treated as the host leaving.
        if (_curDisplayType != DisplayType.Room)
        {
            return;
        }

        PhotonNetwork.LeaveRoom();
        SetDisplayType(DisplayType.Main);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "The host has left the game", "Ok");
    }

    private void UpdateRoomDisplay()
    {
        PhotonPlayer[] players = PhotonNetwork.playerList;
        // Sorting by ID puts the first player to join at index 0 as host and the next at index 1
        // as challenger. The caches filled here are what HostPrepareGame later reads.
        Array.Sort(players, (x, y) => { return x.ID.CompareTo(y.ID); });
        // With no players the view falls back to the picker, and the size checks below then skip
        // both team displays.
        if(players.Length <=0)
        {
            SetDisplayType(DisplayType.TeamSelect);
        }

        if (players.Length > 0)
        {
            Hashtable ht = players[0].customProperties;
            _hostTeamCache = JsonConvert.DeserializeObject<UserUnitData[]>(ht["team"] as string);
            _hostName = ht["name"] as string;
            _hostPlayerExp = Convert.ToInt32(ht["exp"]);

            _hostTeamDisplay.SetDisplayUnitCount(4);
            _hostTeamDisplay.SetDisplayTeam(_hostTeamCache);
            _hostTeamDisplay.TeamTitleTextMesh.text = _hostName;
        }

        // A second player replaces the waiting title with the challenger's team; otherwise the
        // challenger display is hidden.
        if(players.Length > 1)
        {
            _waitingForPlayerTitleGO.SetActive(false);
            _challengerTeamDisplay.gameObject.SetActive(true);

            Hashtable ht = players[1].customProperties;
            _challengerTeamCache = JsonConvert.DeserializeObject<UserUnitData[]>(ht["team"] as string);
            _challengerName = ht["name"] as string;
            _challengerPlayerExp = Convert.ToInt32(ht["exp"]);

            _challengerTeamDisplay.SetDisplayUnitCount(4);
            _challengerTeamDisplay.SetDisplayTeam(_challengerTeamCache);
            _challengerTeamDisplay.TeamTitleTextMesh.text = _challengerName;
        }
        else
        {
            _waitingForPlayerTitleGO.SetActive(true);
            _challengerTeamDisplay.gameObject.SetActive(false);
        }


        // Only the host gets the start button; other players see the wait-for-host text.
        if(_isHost)
        {
            _startBattleBtn.gameObject.SetActive(true);

        }
        else
        {
            _startBattleBtn.gameObject.SetActive(false);
            _waitForHostTextmesh.gameObject.SetActive(true);
        }

    }

    private void OnDisconnectedFromPhoton()
    {
        // A dropped connection sends a visible panel back to Main.
        if (IsShowing) 
        {
            SetDisplayType(DisplayType.Main);
        }
    }

    private void HandleStartBattleBtnOnClick()
    {
        if (!_isHost)
        {
            return;
        }

        // A second player must be present. Closing the room before starting stops anyone else from
        // joining.
        if(PhotonNetwork.room.playerCount == 1)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Cannot start game with only 1 player", "Ok");
            return;
        }

        PhotonNetwork.room.open = false;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Facilitating other players. Please wait!");

        tk2dUIAudioManager.Instance.Play(_startBattleSfx);

        HostPrepareGame();
    }

    private void HostPrepareGame()
    {
        // Builds the shared game setup on the host. RandomSeed comes from the server timestamp and
        // travels inside the serialized setup, so both sides get the same seed.
        CoreGameSetup setup = new CoreGameSetup();
        setup.GameMode = GameModeEnum.Duel;
        setup.RandomSeed = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
        setup.ChapterName = "Live Duel";

        // PlayerIdx is the local player's position in PhotonNetwork.playerList, and it is also
        // written to the local player's playerIdx property.
        setup.TeamIdx = 1;
        PhotonPlayer[] plArr = PhotonNetwork.playerList;
        for (int i = 0; i < plArr.Length; i++)
        {
            if (plArr[i] == PhotonNetwork.player)
            {
                setup.PlayerIdx = i;
                break;
            }
        }

        Hashtable ht = PhotonNetwork.player.customProperties;
        if (!ht.ContainsKey("playerIdx"))
        {
            ht.Add("playerIdx", setup.PlayerIdx);
            PhotonNetwork.SetPlayerCustomProperties(ht);
        }
        else
        {
            ht["playerIdx"] = setup.PlayerIdx;            
        }
        PhotonNetwork.SetPlayerCustomProperties(ht);


        // Team 1 units get the host's index and team 2 units the other one: PlayerIdx 0 gives team
        // 2 index 1, and PlayerIdx 1 gives it 0.
        setup.Team1StartingUnits = _hostTeamCache;
        setup.Team1UnitsPlayerIdx = new int[_hostTeamCache.Length];
        for (int i = 0; i < setup.Team1UnitsPlayerIdx.Length; i++)
        {
            setup.Team1UnitsPlayerIdx[i] = setup.PlayerIdx;
        }

        setup.Team2StartingUnits = _challengerTeamCache;
        setup.Team2UnitsPlayerIdx = new int[_challengerTeamCache.Length];
        for (int i = 0; i < setup.Team2UnitsPlayerIdx.Length; i++)
        {
            setup.Team2UnitsPlayerIdx[i] = (setup.PlayerIdx == 1)? 0 : 1;
        }
        setup.OpponentName = _challengerName;
        // Opponent level is derived from the challenger's total exp by UserProgress; the leftover
        // exp value is not used.
        int challengerLevel = 0;
        int exp = 0;
        UserProgress.CalculateCurLvlAndExp(_challengerPlayerExp, ref challengerLevel, ref exp);
        setup.OpponentLevel = challengerLevel;
      
        // The local copy is stored before the RPC so the host's own scene gets the setup; the RPC
        // sends the same setup as JSON to every other player.
        CoreGameManager.Setup = setup;

        _photonView.RPC("StartDuelGame", PhotonTargets.Others, JsonConvert.SerializeObject(setup));
        setup.OpponentName = _challengerName;
        tk2dUIAudioManager.Instance.FadeBgm(1);
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.SceneToLoad = "CoreGameScene";
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AllowPause = false;

        // Analytics label the duel Random or Host, based on _randomMatchmake.
        if (GameGlobals.ActivateAnalytics)
        {
            if(_randomMatchmake)
            {
                GA.API.Design.NewEvent("Start Duel: Random");
                Mixpanel.SendEvent("Start Duel", new string[] { "Random" }, true);
            }
            else
            {
                GA.API.Design.NewEvent("Start Duel:Host");
                Mixpanel.SendEvent("Start Duel", new string[] { "Host" }, true);
            }
        }
    }

    /// <summary>
    /// Runs on the other players when the host calls StartDuelGame; msg.sender is the host, whose
    /// properties supply the opponent name and level.
    /// </summary>
    [RPC]
    private void StartDuelGame(string coreGameSetupString, PhotonMessageInfo msg)
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("LIVE DUEL", "Game is starting!");

        CoreGameSetup setup = JsonConvert.DeserializeObject<CoreGameSetup>(coreGameSetupString);
        // Mirrors the host's view: TeamIdx 1 becomes 2 and any other value becomes 1; PlayerIdx 1
        // becomes 0 and any other value becomes 1, so a host at 0 makes this player 1.
        setup.TeamIdx = (setup.TeamIdx == 1) ?  2 : 1;
        _hostName = msg.sender.customProperties["name"] as string;
        _hostPlayerExp = Convert.ToInt32(msg.sender.customProperties["exp"]);
        setup.OpponentName = _hostName;
        int challengerLevel = 0;
        int exp = 0;
        UserProgress.CalculateCurLvlAndExp(_hostPlayerExp, ref challengerLevel, ref exp);
        setup.OpponentLevel = challengerLevel; 
        setup.PlayerIdx = (setup.PlayerIdx == 1) ? 0 : 1;
        // The local playerIdx property is added or overwritten before the setup is stored and the
        // core scene loads.
        Hashtable ht = PhotonNetwork.player.customProperties;
        if (!ht.ContainsKey("playerIdx"))
        {
            ht.Add("playerIdx", setup.PlayerIdx);
        }
        else
        {
            ht["playerIdx"] = setup.PlayerIdx;
        }
        PhotonNetwork.player.SetCustomProperties(ht);

        CoreGameManager.Setup = setup;

        tk2dUIAudioManager.Instance.FadeBgm(1);
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.SceneToLoad = "CoreGameScene";
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AllowPause = false;

        if (GameGlobals.ActivateAnalytics)
        {
            // Analytics label Random or Challenger on this side.
            if (_randomMatchmake)
            {
                GA.API.Design.NewEvent("Start Duel: Random");
                Mixpanel.SendEvent("Start Duel", new string[] { "Random" }, true);
            }
            else
            {
                GA.API.Design.NewEvent("Start Duel:Challenger");
                Mixpanel.SendEvent("Start Duel", new string[] { "Challenger" }, false);
            }
        }
    }

    #endregion

    #endregion
}

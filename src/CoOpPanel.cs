/*
 * Drives a co-op lobby UI over Photon. The player either hosts a private room for the stage chosen
 * in the pre-battle panel, or picks one of their teams and joins a host by typing the host's
 * username. Both paths run as coroutine jobs: they connect, wait for the lobby, create or join a
 * room named after the host's username plus "coop", and then switch the panel to its room view. In
 * the room, each player's team and name travel as player custom properties, and
 * UpdateUnitsListingInRoom merges them into a shared five-slot party. When the host starts the
 * battle, the completion event of a user data service call builds a game setup; the host sends it
 * to the others by RPC, and host and receivers load the core game scene.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#region

using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Hashtable = ExitGames.Client.Photon.Hashtable;

#endregion

public class CoOpPanel : NonStackablePanel<CoOpPanel>
{
	/// <summary>
	/// The three screens of the panel; SetDisplayType maps each one to one of the three node
	/// objects.
	/// </summary>
	public enum DisplayType
	{
		Main,
		JoinGameSelectTeam,
		Room,
	}

	/// <summary>
	/// Used to send the start RPCs to the other clients in the room.
	/// </summary>
	[SerializeField] private PhotonView _photonView;

	[SerializeField] private GameObject _mainNode;
	[SerializeField] private GameObject _joinGameSelectTeam;
	[SerializeField] private GameObject _joinedRoomNode;

	[SerializeField] private tk2dUIItem _joinGameBtn;
	[SerializeField] private tk2dUITextInput _hostNameInput;
	[SerializeField] private tk2dUIItem _selectedTeamSearchGameBtn;

	[SerializeField] private tk2dUIItem _teamSelectLeftBtn;
	[SerializeField] private tk2dUIItem _teamSelectRightBtn;
	[SerializeField] private tk2dUIScrollableArea _teamSelectScrollableArea;
	[SerializeField] private TeamPanelScrollItem _teamSelectScrollItemTemplate;
	[SerializeField] private int _teamSelectScrollItemXSpacing;
	[SerializeField] private tk2dSprite _chapterIcon;
	[SerializeField] private tk2dTextMesh _stageNameTextmesh;

	/// <summary>
	/// List of party slots in the room view; rows past the fifth are hidden by
	/// HandleOnUpdateJoinedRoomScrollItem.
	/// </summary>
	[SerializeField] private tk2dUIQuickScrollableArea _joinedRoomQuickScroll;
	[SerializeField] private tk2dSlicedSprite _joinedRoomQuickScrollBg;
	[SerializeField] private Transform _joinRoomQuickScrollBtmMaskTransform;
	[SerializeField] private tk2dUIItem _startBattleBtn;
	[SerializeField] private tk2dTextMesh _waitForHostTextmesh;
	[SerializeField] private AudioClip _startBattleSfx;
	
	/// <summary>
	/// Sprites that swap to their "_Arabic" variants on the first AnimateIn when the user's
	/// language is Arabic.
	/// </summary>
	[SerializeField] private tk2dSprite[] _panelBtnTexts;

	/// <summary>
	/// Set on the first AnimateIn; it guards the one-time event hookups and decides whether
	/// OnDestroy has anything to undo.
	/// </summary>
	private bool _isInitialised;
	/// <summary>
	/// The Photon callbacks read this and ignore events unless the room view is showing; the team
	/// select coroutine reads it and stops once the screen changes.
	/// </summary>
	private DisplayType _curDisplayType;

	/// <summary>
	/// Only the host may start the battle. HandleJoinGameBtnOnClick clears this flag, and the room
	/// view uses it to show either the start button or the wait-for-host text.
	/// </summary>
	private bool _isHost;
	public bool IsHost
	{
		get
		{
			return _isHost;
		}
		set
		{
			_isHost = value;
		}
	}

	/// <summary>
	/// Activates exactly one of the three nodes. Only the team select screen does extra work: each
	/// time it is shown, it refreshes the selector and restarts its snapping coroutine.
	/// </summary>
	public void SetDisplayType(DisplayType type)
	{
		if (type == DisplayType.Main)
		{
			_mainNode.SetActive(true);
			_joinedRoomNode.SetActive(false);
			_joinGameSelectTeam.SetActive(false);
		}
		else if (type == DisplayType.JoinGameSelectTeam)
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

		// Stored after the nodes switch, so coroutines and callbacks see the new screen on their
		// next check.
		_curDisplayType = type;
	}

	/// <summary>
	/// The merged party, one unit per slot. UpdateUnitsListingInRoom rebuilds it and it is handed
	/// to the game setup; slots with no unit stay null.
	/// </summary>
	private UserUnitData[] _partyTeam = new UserUnitData[5];
	/// <summary>
	/// For each slot, the sorted player index whose unit fills it; empty slots keep 0.
	/// </summary>
	private int[] _partyTeamPlayerIdx = new int[5];

	#region Host game

	/// <summary>
	/// The host publishes its pre-battle team, its name and a fixed player index of 0 as custom
	/// properties before any room exists, so they are in place when joiners read them. It then
	/// restarts the hosting job.
	/// </summary>
	public void HandleHostFinishPrebattleSelection()
	{
		Hashtable customProperties = new Hashtable();
		string teamJson = JsonConvert.SerializeObject(SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.UserTeam);
		customProperties.Add("team", teamJson);
		customProperties.Add("name", SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name);
		customProperties.Add("playerIdx", 0);
		PhotonNetwork.SetPlayerCustomProperties(customProperties);

		// A hosting job that is still running is killed before a new one is made, so two create
		// attempts do not overlap.
		if (_hostGameJob != null && !_hostGameJob.Completed)
		{
			_hostGameJob.Kill();
		}
		_hostGameJob = Job.Make(HostGameCoroutine());
	}

	Job _hostGameJob;
	/// <summary>
	/// Connects if needed, waits for the lobby, creates an invisible five-player room and then
	/// shows the room view. Each wait loop gives up with an Ok dialog as soon as the peer reports
	/// Disconnected.
	/// </summary>
	IEnumerator HostGameCoroutine()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		if (!PhotonNetwork.connected)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Connecting to server...", null, null, true, false);
			// The player name is set to the user's id field before connecting, so the Photon names
			// collected in HandleStartBattleBtnOnClick are ids, not display names.
			PhotonNetwork.playerName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
			PhotonNetwork.ConnectUsingSettings(GameGlobals.PhotonBuildString);
			while (!PhotonNetwork.connectedAndReady)
			{
				yield return null;

				if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Fail to join server!", "Ok", null, true, false);
					yield break;
				}
			}
		}
		
		while (!PhotonNetwork.networkingPeer.insideLobby)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Connected!\nAuthenticating...", null, null, true, false);
			yield return null;

			if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Fail to join server!", "Ok", null, true, false);
				yield break;
			}
		}

		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Creating room...", null, null, true, false);
		RoomOptions options = new RoomOptions();
		options.maxPlayers = 5;
		Hashtable ht = new Hashtable();
		// Line breaks inside the chapter name become spaces, leaving one break between chapter and
		// stage. For example, "Dark\nWoods" and "Stage 3" become "Dark Woods\nStage 3".
		string stageNChapterName = SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData.Name.Replace('\n', ' ')
			+ "\n" + SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.StageData.Name;
		ht.Add("stageNChapterName", stageNChapterName);
		AdventureMapChapterBtn chapterBtn = SolvaraMonoSingleton<AdventureMap>.Instance.GetAdventureMapNode(SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.WorldData.Id, SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData.Id);
		// The icon property is added only when the adventure map has a button for this chapter;
		// otherwise joiners keep whatever icon sprite they already had.
		if (chapterBtn != null)
		{
			ht.Add("chapterIcon", chapterBtn.IconSprite.CurrentSprite.name);
		}
		options.customRoomProperties = ht;
		// An invisible room is not listed in the lobby, so joiners must know the exact name built
		// below from the host's username.
		options.isVisible = false;

		PhotonNetwork.CreateRoom(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name + "coop", options, null);
		// The wait also ends once the dialog stops showing, for example after
		// OnPhotonCreateRoomFailed turns it into an Ok prompt; the check below then quits without
		// a room.
		while (!PhotonNetwork.inRoom && SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
		{
			yield return null;
		}
		if (!PhotonNetwork.inRoom)
		{
			yield break;
		}

		// The panel may have been hidden while the host was in the pre-battle panel, so it is
		// brought back before the room view is shown.
		if (!IsShowing)
		{
			AnimateIn();
		}
		SetDisplayType(DisplayType.Room);
		UpdateUnitsListingInRoom();

		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();
	}

	/// <summary>
	/// Photon calls this by message. It replaces the progress text with an Ok dialog, and the wait
	/// loop in HostGameCoroutine ends once that dialog stops showing.
	/// </summary>
	private void OnPhotonCreateRoomFailed(object[] codeAndMsg)
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Failed to create room", "Ok", null, true, false);
	}

	#endregion

	#region Join game

	#region Team select
	/// <summary>
	/// One scroll item per team; slot 0 reuses the scene template and the rest are clones made
	/// once.
	/// </summary>
	private TeamPanelScrollItem[] _scrollItems = new TeamPanelScrollItem[GameGlobals.NumTeamsTotal];
	private bool _teamSelectorInitialised;
	private int _curTeamShown;
	/// <summary>
	/// The target scroll position the snapping coroutine eases toward; it is always curTeam /
	/// (NumTeamsTotal - 1).
	/// </summary>
	private float _scrollPercent;

	/// <summary>
	/// Builds the horizontal team carousel on first use, then points it at the user's active team
	/// on every visit.
	/// </summary>
	private void SetupTeamSelect()
	{
		if (!_teamSelectorInitialised)
		{
			_teamSelectorInitialised = true;
			_teamSelectLeftBtn.OnDown += OnLeftBtnClick;
			_teamSelectRightBtn.OnDown += OnRightBtnClick;

			_scrollItems[0] = _teamSelectScrollItemTemplate;
			for (int i = 1; i < GameGlobals.NumTeamsTotal; i++)
			{
				// Clones sit one spacing apart on the template's row, so item i is at x = i *
				// spacing.
				TeamPanelScrollItem instance = (TeamPanelScrollItem)Instantiate(_teamSelectScrollItemTemplate);
				instance.transform.parent = _teamSelectScrollItemTemplate.transform.parent;
				instance.transform.localPosition = new Vector3(
					i * _teamSelectScrollItemXSpacing,
					_teamSelectScrollItemTemplate.transform.localPosition.y,
					_teamSelectScrollItemTemplate.transform.localPosition.z);
				_scrollItems[i] = instance;
			}

			// The visible area is one item wide, so one team shows at a time and the scroll range
			// covers NumTeamsTotal - 1 steps.
			_teamSelectScrollableArea.ContentLength = GameGlobals.NumTeamsTotal * _teamSelectScrollItemXSpacing;
			_teamSelectScrollableArea.VisibleAreaLength = _teamSelectScrollItemXSpacing;
		}

		_curTeamShown = SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex;
		// Maps a team index to a scroll fraction. If NumTeamsTotal were 5, team 2 would give 2 / 4
		// = 0.5 and the last team 1.0.
		_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
		_teamSelectScrollableArea.SetScrollPercentWithoutEvent(_scrollPercent);
		for (int i = 0; i < _scrollItems.Length; i++)
		{
			_scrollItems[i].SetDisplayUnitCount(4);
			_scrollItems[i].SetDisplayTeam(i);
		}

		// Started on each visit; it waits one frame and then runs only while this screen stays
		// shown.
		StartCoroutine(MagnetScrollableAreaCoroutine());
	}

	/// <summary>
	/// The arrow buttons only move the target; the snapping coroutine animates the scroll there.
	/// The clamp keeps the index within the range of teams.
	/// </summary>
	private void OnRightBtnClick()
	{
		_curTeamShown++;

		_curTeamShown = Mathf.Clamp(_curTeamShown, 0, GameGlobals.NumTeamsTotal - 1);
		_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
	}

	private void OnLeftBtnClick()
	{
		_curTeamShown--;

		_curTeamShown = Mathf.Clamp(_curTeamShown, 0, GameGlobals.NumTeamsTotal - 1);
		_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
	}

	private void SetLeftRightBtnActive()
	{
		// The arrows hide at the ends: right is off on the last team and left is off on the first.
		_teamSelectRightBtn.gameObject.SetActive(_curTeamShown + 1 < GameGlobals.NumTeamsTotal);
		_teamSelectLeftBtn.gameObject.SetActive(_curTeamShown > 0);
	}

	/// <summary>
	/// Runs every frame while team select shows. While the background is pressed, the team follows
	/// the drag; on release, a swipe can step one team and the area eases toward the target.
	/// </summary>
	IEnumerator MagnetScrollableAreaCoroutine()
	{
		yield return null;
		while (IsShowing && _curDisplayType == DisplayType.JoinGameSelectTeam)
		{
			SetLeftRightBtnActive();
			if (_teamSelectScrollableArea.backgroundUIItem.IsPressed)
			{
				// Rounds the live scroll value to the nearest team. For example, a value of 0.6
				// with five teams gives round(2.4) = 2.
				_curTeamShown = Mathf.RoundToInt(_teamSelectScrollableArea.Value * (GameGlobals.NumTeamsTotal - 1));
				_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
				// A zero start position means no drag is in progress, so the first pressed frame
				// records where the drag began and which team was shown then.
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
				// A flick that did not drag into another team still steps one team if it moved
				// more than 15% of the screen width. On a 1000 pixel wide screen, a 200 pixel drag
				// to the left shows the next team, and one to the right shows the previous team.
				if (_initCurTeamShown == _curTeamShown)
				{
					if (_lastTouchPosition.x - _touchInitPosition.x < -Screen.width * 0.15f)
					{
						_curTeamShown = Mathf.Min(_curTeamShown + 1, GameGlobals.NumTeamsTotal - 1);
						_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
					}
					else if (_lastTouchPosition.x - _touchInitPosition.x > Screen.width * 0.15f)
					{
						_curTeamShown = Mathf.Max(_curTeamShown - 1, 0);
						_scrollPercent = _curTeamShown / ((float)GameGlobals.NumTeamsTotal - 1);
					}
				}
				// Resetting to zero ends the drag, so the next press starts a new one.
				_touchInitPosition = Vector3.zero;
				_lastTouchPosition = Vector3.zero;

				// Swipe velocity is zeroed so the area's own inertia does not fight the easing.
				// Each frame covers 7 * deltaTime of the remaining gap to the target.
				_teamSelectScrollableArea.SwipeScrollingVelocity = 0;
				_teamSelectScrollableArea.SetScrollPercentWithoutEvent(Mathf.Lerp(_teamSelectScrollableArea.Value, _scrollPercent, Time.deltaTime * 7f));
			}

			yield return null;
		}
	}

	/// <summary>
	/// Drag state for the swipe check; a zero value means no drag is in progress.
	/// </summary>
	private Vector2 _touchInitPosition;
	private int _initCurTeamShown;
	private Vector2 _lastTouchPosition;
	#endregion

	private Job _searchForGamesJob;
	/// <summary>
	/// Requires a host name of at least four characters, then publishes the team shown in the
	/// selector and the user name and restarts the search job. No player index is set here;
	/// StartCoOpGame writes it when the game begins.
	/// </summary>
	public void HandleFinishJoinGameTeamSelection()
	{
		if (_hostNameInput.Text.Length < 4)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Host's username should be more than 3 characters long.", "Ok", null, true, false);
			return;
		}

		Hashtable customProperties = new Hashtable();
		// The chosen team is the one centred in the carousel, not the user's active team.
		string teamJson = JsonConvert.SerializeObject(SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeam(_curTeamShown));
		customProperties.Add("team", teamJson);
		customProperties.Add("name", SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name);
		PhotonNetwork.SetPlayerCustomProperties(customProperties);

		if (_searchForGamesJob != null && !_searchForGamesJob.Completed)
		{
			_searchForGamesJob.Kill();
		}
		_searchForGamesJob = Job.Make(SearchForGamesCoroutine());
	}

	/// <summary>
	/// Uses the same connect and lobby waits as hosting, then joins the room named after the typed
	/// host plus "coop". A failed join leaves a dialog, and the wait ends once that dialog stops
	/// showing.
	/// </summary>
	private IEnumerator SearchForGamesCoroutine()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
		if (!IsShowing)
		{
			AnimateIn();
		}

		if (!PhotonNetwork.connected)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Connecting to server...", null, null, true, false);
			PhotonNetwork.playerName = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
			PhotonNetwork.ConnectUsingSettings(GameGlobals.PhotonBuildString);
			while (!PhotonNetwork.connectedAndReady)
			{
				yield return null;

				if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Fail to join server!", "Ok", null, true, false);
					yield break;
				}
			}
		}
		while (!PhotonNetwork.networkingPeer.insideLobby)
		{
			yield return null;

			if (PhotonNetwork.connectionStateDetailed == PeerState.Disconnected)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Fail to join server!", "Ok", null, true, false);
				yield break;
			}
		}

		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Connected! Looking for host...", null, null, true, false);
		// Must match the name HostGameCoroutine gives the room: the host's username plus "coop".
		PhotonNetwork.JoinRoom(_hostNameInput.Text + "coop");
		while (!PhotonNetwork.inRoom && SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
		{
			yield return null;
		}

		if (!PhotonNetwork.inRoom)
		{
			yield break;
		}
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();
		if (!IsShowing)
		{
			AnimateIn();
		}
		SetDisplayType(DisplayType.Room);
		UpdateUnitsListingInRoom();
	}

	private void OnPhotonJoinRoomFailed(object[] codeAndMsg)
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Unable to join room", "Ok", null, true, false);
	}

	#endregion

	#region Room
	/// <summary>
	/// A new player changes how the party is split, so the listing is rebuilt; the event is ignored
	/// outside the room view.
	/// </summary>
	private void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
	{
		if (_curDisplayType != DisplayType.Room)
		{
			return;
		}

		UpdateUnitsListingInRoom();
	}

	private void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
	{
		if (_curDisplayType != DisplayType.Room)
		{
			return;
		}

		// The host leaving ends the session for everyone else: this client leaves the room and
		// returns to the main screen with a notice.
		if (otherPlayer.isMasterClient)
		{
			PhotonNetwork.LeaveRoom();
			SetDisplayType(DisplayType.Main);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "The host has left the game.", "Ok", null, true, false);
		}
		else
		{
			UpdateUnitsListingInRoom();
		}
	}

	/// <summary>
	/// Any switch of master means the original host is gone, so it is handled like the host
	/// leaving.
	/// </summary>
	private void OnMasterClientSwitched(PhotonPlayer masterPlayer)
	{
		if (_curDisplayType != DisplayType.Room)
		{
			return;
		}


		PhotonNetwork.LeaveRoom();
		SetDisplayType(DisplayType.Main);
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "The host has left the game.", "Ok", null, true, false);

	}

	/// <summary>
	/// Reads the stage title and chapter icon from room properties, then deals the five party slots
	/// round-robin among players sorted by Photon id. With n players, player i fills slots i, i+n,
	/// i+2n and so on below 5, using units 0, 1, 2 and so on of their own team. With two players,
	/// player 0 fills slots 0, 2 and 4 and player 1 fills slots 1 and 3; with five players, each
	/// gives one unit.
	/// </summary>
	private void UpdateUnitsListingInRoom()
	{
		string str = null;
		object tmpObj = null;
		PhotonNetwork.room.customProperties.TryGetValue("stageNChapterName", out tmpObj);
		if (tmpObj != null)
		{
			str = tmpObj as string;
			if (str != null)
			{
				_stageNameTextmesh.text = str;
			}
		}
		tmpObj = null;
		PhotonNetwork.room.customProperties.TryGetValue("chapterIcon", out tmpObj);
		if (tmpObj != null)
		{
			str = tmpObj as string;
			if (str != null)
			{
				_chapterIcon.SetSprite(str);
			}
		}
		PhotonPlayer[] playerList = PhotonNetwork.playerList;
		// Sorting by id gives every client the same order, so the P1 to P5 labels, the slot owners
		// and the indexes written in StartCoOpGame all agree.
		Array.Sort(playerList, delegate (PhotonPlayer x, PhotonPlayer y)
		{
			return x.ID.CompareTo(y.ID);
		});
		// Cleared first so slots held by players who have left do not linger.
		for (int i = 0; i < _partyTeam.Length; i++)
		{
			_partyTeam[i] = null;
			_partyTeamPlayerIdx[i] = 0;
		}
		for (int i = 0; i < playerList.Length; i++)
		{
			var customProperties = playerList[i].customProperties;
			UserUnitData[] teamUnit = ParseTeam(customProperties["team"] as string);
			string playerName = customProperties["name"] as string;
			int listingIdx = 0;
			for (int r = i; r < _partyTeam.Length; r += playerList.Length, listingIdx++)
			{
				UserUnitData unitData = null;
				CoOpPanelJoinedRoomPlayerScrollItem scrollItem = _joinedRoomQuickScroll.ScrollListItemInstances[r] as CoOpPanelJoinedRoomPlayerScrollItem;
				if (listingIdx < 4)
				{
					// A lone player keeps only slot 0; the other slots show a waiting message and
					// hold no unit.
					if (playerList.Length == 1 && r > 0)
					{
						scrollItem.PlayerCountTextMesh.text = string.Empty;
						scrollItem.PlayerCountTextMesh.color = Color.white;
						scrollItem.UsernameTextMesh.text = "Waiting for players...";
						scrollItem.UsernameTextMesh.color = new Color(0.9f, 0.9f, 0.9f);
					}
					else
					{
						// A missing or short team leaves the slot empty instead of failing.
						unitData = (teamUnit != null && listingIdx < teamUnit.Length) ? teamUnit[listingIdx] : null;
						_partyTeam[r] = unitData;
						scrollItem.PlayerCountTextMesh.text = "P" + (i + 1);
						scrollItem.PlayerCountTextMesh.color = SolvaraColor.PlayersColor[i];
						scrollItem.UsernameTextMesh.text = playerName;
						scrollItem.UsernameTextMesh.color = SolvaraColor.PlayersColor[i];
					}
				}
				else
				{
					// A listing index of 4 is reached only when one player fills all five slots,
					// so slot 4 then shows the waiting message.
					if (playerList.Length == 1 && r > 0)
					{
						scrollItem.PlayerCountTextMesh.text = string.Empty;
						scrollItem.PlayerCountTextMesh.color = Color.white;
						scrollItem.UsernameTextMesh.text = "Waiting for players..";
						scrollItem.UsernameTextMesh.color = new Color(0.9f, 0.9f, 0.9f);
					}
					else
					{
						scrollItem.PlayerCountTextMesh.text = string.Empty;
						scrollItem.UsernameTextMesh.text = string.Empty;
					}
				}

				// Filled slots show the unit's icon and its current level from its experience
				// curve. Empty slots show the "blank" sprite from unit 1's icon collection.
				if (unitData != null)
				{
					_partyTeamPlayerIdx[r] = i;
					tk2dSpriteCollectionData unitIconSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(unitData.UnitNum);
					scrollItem.Icon.SetSprite(unitIconSpriteCollection, unitData.UnitNum.ToString());
					var unitJson = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitData.UnitNum);
					scrollItem.UnitLvlTextMesh.text = "LV " + unitData.CalculateCurLvl(unitJson.ExpCurve, unitJson.MaxLvl);
				}
				else
				{
					_partyTeamPlayerIdx[r] = 0;
					tk2dSpriteCollectionData unitIconSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
					scrollItem.Icon.SetSprite(unitIconSpriteCollection, "blank");
					scrollItem.UnitLvlTextMesh.text = string.Empty;
				}
			}
		}

		// The host sees the start button; everyone else sees the wait text.
		if (_isHost)
		{
			_startBattleBtn.gameObject.SetActive(true);
			_waitForHostTextmesh.gameObject.SetActive(false);
		}
		else
		{
			_startBattleBtn.gameObject.SetActive(false);
			_waitForHostTextmesh.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Returns null for an empty string or malformed JSON, so one bad player entry blanks that
	/// player's slots instead of stopping the whole listing.
	/// </summary>
	private static UserUnitData[] ParseTeam(string teamJson)
	{
		if (string.IsNullOrEmpty(teamJson))
		{
			return null;
		}
		try
		{
			return JsonConvert.DeserializeObject<UserUnitData[]>(teamJson);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Only five rows are shown, matching the five-slot arrays and the room's player cap.
	/// </summary>
	private void HandleOnUpdateJoinedRoomScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
	{
		if (rowIdx >= 5)
		{
			scrollItemBase.gameObject.SetActive(false);
		}
		else
		{
			scrollItemBase.gameObject.SetActive(true);
		}
	}
	#endregion

	/// <summary>
	/// Photon calls this by message; it drops back to the main screen if the panel is visible.
	/// </summary>
	private void OnDisconnectedFromPhoton()
	{
		if (IsShowing)
		{
			SetDisplayType(DisplayType.Main);
		}
	}

	/// <summary>
	/// Runs only for the host and needs at least two players. The room is hidden and closed so no
	/// one joins mid-start, then the service call begins and the others get a waiting dialog. The
	/// game itself starts in HandleOnStartCoOpGameComplete.
	/// </summary>
	private void HandleStartBattleBtnOnClick()
	{
		if (!_isHost)
		{
			return;
		}

		if (PhotonNetwork.room.playerCount == 1)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Cannot start game with only 1 player", "Ok", null, true, false);
			return;
		}

		PhotonNetwork.room.visible = false;
		PhotonNetwork.room.open = false;

		PhotonPlayer[] playerList = PhotonNetwork.playerList;
		string[] playerNames = new string[playerList.Length];
		for (int i = 0; i < playerList.Length; i++)
		{
			// These are Photon player names, which both connect paths set to the user's id field.
			playerNames[i] = playerList[i].name;
		}
		SolvaraMonoSingleton<UserDataService>.Instance.StartCoOpGame(
			SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.WorldData,
			SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData,
			SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.StageData,
			_partyTeam, playerNames);
		_photonView.RPC("PrepareStartCoOpGame", PhotonTargets.Others);

		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Facilitating other players. Please wait!", null, null, true, false);
		tk2dUIAudioManager.Instance.Play(_startBattleSfx);
	}

	/// <summary>
	/// Handles completion of the service call. On success, the host builds the game setup, stores
	/// it, sends it as JSON to the other clients and loads the core game scene.
	/// </summary>
	private void HandleOnStartCoOpGameComplete(bool success, UserDataService.StartGameReturnData returnData)
	{
		if (!success)
		{
			SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateOut();
			return;
		}

		if (!_isHost)
		{
			Debug.LogError("Non master should not reach here");
			SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateOut();
			return;
		}

		CoreGameSetup setup = new CoreGameSetup();
		setup.ChapterName = SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData.Name.Replace("\n", " ");
		setup.ChapterCreationTimestamp = SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData.CreationTimestamp;
		setup.GameInstanceId = returnData.GameInstanceId;
		setup.GameMode = GameModeEnum.Coop;
		setup.RoomName = PhotonNetwork.room.name;
		setup.RandomSeed = returnData.RandomSeed;
		setup.WorldType = SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.WorldData.Type;

		setup.StageData = returnData.StageData;
		setup.WorldId = returnData.WorldId;
		setup.ChapterId = returnData.ChapterId;
		setup.StageId = returnData.StageData.Id;
		setup.Difficulty = SolvaraMonoSingletonPanel<AdventurePanel>.Instance.SelectedDifficulty;

		// The host is player 0 on team 1; Team1UnitsPlayerIdx records which player owns each party
		// slot.
		setup.TeamIdx = 1;
		setup.PlayerIdx = 0;
		setup.Team1StartingUnits = _partyTeam;
		setup.Team1UnitsPlayerIdx = _partyTeamPlayerIdx;

		// A fixed 10% bonus to attack and health for co-op.
		setup.AtkBonusMultiplier = 0.1f;
		setup.HpBonusMultiplier = 0.1f;

		setup.CoopPlayerNames = new List<string>();
		PhotonPlayer[] playerList = PhotonNetwork.playerList;
		// Names are added in the same id order used for the slot owners, so index i in the names
		// list matches player index i.
		Array.Sort(playerList, delegate (PhotonPlayer x, PhotonPlayer y)
		{
			return x.ID.CompareTo(y.ID);
		});
		for (int i = 0; i < playerList.Length; i++)
		{
			var customProperties = playerList[i].customProperties;
			string playerName = customProperties["name"] as string;
			setup.CoopPlayerNames.Add(playerName);
		}

		CoreGameManager.Setup = setup;

		_photonView.RPC("StartCoOpGame", PhotonTargets.Others, JsonConvert.SerializeObject(setup));

		tk2dUIAudioManager.Instance.FadeBgm(1f);
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.SceneToLoad = "CoreGameScene";
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AllowPause = false;
	}

	#region RPCs
	/// <summary>
	/// Sent by the host before the service call so that guests wait behind a dialog.
	/// </summary>
	[RPC]
	void PrepareStartCoOpGame()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Host is starting the game. Please wait!", null, null, true, false);
	}

	/// <summary>
	/// Runs on guests with the host's setup. Each guest replaces PlayerIdx with its own position in
	/// the id-sorted player list, so guests at sorted positions 1 and 2 become players 1 and 2.
	/// </summary>
	[RPC]
	void StartCoOpGame(string coreGameSetupString, PhotonMessageInfo msg)
	{
		CoreGameSetup setup = JsonConvert.DeserializeObject<CoreGameSetup>(coreGameSetupString);

		PhotonPlayer[] playerList = PhotonNetwork.playerList;
		Array.Sort(playerList, delegate (PhotonPlayer x, PhotonPlayer y)
		{
			return x.ID.CompareTo(y.ID);
		});
		for (int i = 0; i < playerList.Length; i++)
		{
			if (playerList[i] == PhotonNetwork.player)
			{
				setup.PlayerIdx = i;
				break;
			}
		}
		CoreGameManager.Setup = setup;

		// The index is also published as the playerIdx custom property. It is added or overwritten
		// here because guests did not set it when joining.
		var customProperties = PhotonNetwork.player.customProperties;
		if (!customProperties.ContainsKey("playerIdx"))
		{
			customProperties.Add("playerIdx", setup.PlayerIdx);
		}
		else
		{
			customProperties["playerIdx"] = setup.PlayerIdx;
		}
		PhotonNetwork.player.SetCustomProperties(customProperties);

		SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.CoopModeAttempted++;

		tk2dUIAudioManager.Instance.FadeBgm(1f);
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.SceneToLoad = "CoreGameScene";
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AllowPause = false;

		if (GameGlobals.ActivateAnalytics)
		{
			// A start counts as farming when the stage was already cleared; the events carry the
			// stage id, that flag and the player count.
			bool isFarming = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.StagesCleared.ContainsKey(setup.StageId);
			GA.API.Design.NewEvent("Start Coop:" + setup.StageId + ":" + (isFarming ? "Farm" : "New"));
			Mixpanel.SendEvent(
				"Start Coop",
				new string[] { "Id", "IsFarming", "Players" },
				new object[] { setup.StageId, isFarming, playerList.Length });
		}
	}
	#endregion

	#region Unity methods
	/// <summary>
	/// The first call does one-time setup: language sprites, button and service subscriptions, the
	/// party list, Photon message registration and the tall-screen layout.
	/// </summary>
	public override void AnimateIn(float offset = 0)
	{
		base.AnimateIn(offset);
		if (!_isInitialised)
		{
			_isInitialised = true;
			if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
			{
				for (int i = 0; i < _panelBtnTexts.Length; i++)
				{
					_panelBtnTexts[i].SetSprite(_panelBtnTexts[i].CurrentSprite.name + "_Arabic");
				}
			}

			_backBtn.OnClick += HandleOnBackBtnClick;
			_joinGameBtn.OnClick += HandleJoinGameBtnOnClick;
			_selectedTeamSearchGameBtn.OnClick += HandleFinishJoinGameTeamSelection;
			_startBattleBtn.OnClick += HandleStartBattleBtnOnClick;

			_joinedRoomQuickScroll.Initialise();
			_joinedRoomQuickScroll.OnUpdateScrollItem += HandleOnUpdateJoinedRoomScrollItem;

			// Photon sends its callback messages to the objects in this set, which is how the
			// private On... methods here get called. The set is created if none exists yet.
			if (PhotonNetwork.SendMonoMessageTargets == null)
			{
				PhotonNetwork.SendMonoMessageTargets = new HashSet<GameObject>();
			}
			PhotonNetwork.SendMonoMessageTargets.Add(gameObject);

			SolvaraMonoSingleton<UserDataService>.Instance.OnStartCoOpGameComplete += HandleOnStartCoOpGameComplete;

			// On screens taller than 1.75:1, such as 1080 by 2160 at 2.0, the party list grows by
			// 240 units and the mask, start button and wait text move down by the same amount.
			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			{
				_joinedRoomQuickScroll.ScrollableArea.VisibleAreaLength += 240f;
				Vector2 dim = _joinedRoomQuickScrollBg.dimensions;
				dim.y += 240f;
				_joinedRoomQuickScrollBg.dimensions = dim;
				_joinRoomQuickScrollBtmMaskTransform.Translate(0, -240f, 0, Space.Self);
				_startBattleBtn.transform.Translate(0, -240f, 0, Space.Self);
				_waitForHostTextmesh.transform.Translate(0, -240f, 0, Space.Self);
			}
		}
	}

	/// <summary>
	/// Closing the panel runs Disconnect first, which clears the party and disconnects from Photon
	/// if still connected.
	/// </summary>
	public override void AnimateOut(bool setInactiveAfterAnimateOut = true)
	{
		Disconnect();
		base.AnimateOut(setInactiveAfterAnimateOut);
	}

	/// <summary>
	/// Undoes only what the first AnimateIn hooked up; the service is skipped when its Reference is
	/// no longer present.
	/// </summary>
	protected override void OnDestroy()
	{
		if (_isInitialised)
		{
			if (SolvaraMonoSingleton<UserDataService>.Reference)
			{
				SolvaraMonoSingleton<UserDataService>.Reference.OnStartCoOpGameComplete -= HandleOnStartCoOpGameComplete;
			}

			PhotonNetwork.SendMonoMessageTargets.Remove(gameObject);
		}
		base.OnDestroy();

	}

	#endregion

	/// <summary>
	/// Joining makes this client a guest.
	/// </summary>
	private void HandleJoinGameBtnOnClick()
	{
		_isHost = false;
		SetDisplayType(DisplayType.JoinGameSelectTeam);
	}

	/// <summary>
	/// Back steps one screen. From main it closes the panel; from team select it returns to main. A
	/// guest in a room leaves it and returns to team select, while the host reopens the pre-battle
	/// panel and stays in the room.
	/// </summary>
	private void HandleOnBackBtnClick()
	{
		if (_curDisplayType == DisplayType.Main)
		{
			AnimateOut();
		}
		else if (_curDisplayType == DisplayType.JoinGameSelectTeam)
		{
			SetDisplayType(DisplayType.Main);
		}
		else if (_curDisplayType == DisplayType.Room)
		{
			if (_isHost)
			{
				SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.AnimateIn();
			}
			else
			{
				LeaveRoom();
				SetDisplayType(DisplayType.JoinGameSelectTeam);
			}
		}
	}

	/// <summary>
	/// Shows a disconnecting dialog and hides it only once the room is gone and at least 0.7
	/// seconds have passed, so the dialog does not just flash.
	/// </summary>
	private void LeaveRoom()
	{
		if (PhotonNetwork.room != null)
		{
			PhotonNetwork.LeaveRoom();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Disconnecting.\nPlease wait...", null, null, true, false);
			float animateInTime = Time.timeSinceLevelLoad;
			ContinuationManager.Add(() =>
			{
				return PhotonNetwork.room == null && (Time.timeSinceLevelLoad - animateInTime) > 0.7f;
			}, () =>
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();
			});
		}
	}

	/// <summary>
	/// Skips the disconnect when already disconnected or disconnecting. Otherwise it waits until
	/// the state is Disconnected and at least 0.7 seconds have passed before hiding the dialog.
	/// </summary>
	private void Disconnect()
	{
		Array.Clear(_partyTeam, 0, _partyTeam.Length);
		if (PhotonNetwork.connected && PhotonNetwork.connectionState != ConnectionState.Disconnecting)
		{
			PhotonNetwork.Disconnect();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("CO-OP", "Disconnecting.\nPlease wait...", null, null, true, false);
			float animateInTime = Time.timeSinceLevelLoad;
			ContinuationManager.Add(() => 
			{
				return PhotonNetwork.connectionState == ConnectionState.Disconnected && (Time.timeSinceLevelLoad - animateInTime) > 0.7f;
			}, () =>
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();
			});
		}
	}
}

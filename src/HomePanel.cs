/*
 * Drives the home screen: after persistent data is ready it parents itself under the
 * unstackable-panel anchor and sets up a looping carousel of two mode icons, the active team's
 * portraits, and mail and mission badges. The carousel position is an integer index
 * _curScrollIdxShown whose scroll percent is index/100, and the mode it selects is that index mod
 * 2. A coroutine runs every frame while the panel shows: it follows drags, turns a long swipe into
 * a one-step index change, eases the scroll value toward the target, fades icons by distance from
 * the centre slot, shakes badged buttons and bobs the unit sprites. Clicking an icon opens either
 * the adventure map, after an inventory-space check, or the co-op panel. Mail and mission badges
 * refresh from service events subscribed in Start and removed in OnDestroy.
 */
using UnityEngine;
using System.Collections;

public class HomePanel : NonStackablePanel<HomePanel>
{
	[SerializeField] private tk2dTextMesh _teamTitle;
	[SerializeField] private TeamPanelUnitDisplay[] _displayedUnits;
	[SerializeField] private tk2dUIItem _teamChangeBtn;
	[SerializeField] private tk2dUIQuickScrollableArea _quickScrollArea;
	[SerializeField] private tk2dUIItem _leftBtn;
	[SerializeField] private tk2dUIItem _rightBtn;
	[SerializeField] private tk2dUIItem _mailBtn;
	[SerializeField] private GameObject _mailCountNode;
	[SerializeField] private tk2dTextMesh _mailCountTextMesh;
	[SerializeField] private tk2dUIItem _missionBtn;
	[SerializeField] private GameObject _missionCountNode;
	[SerializeField] private tk2dTextMesh _missionCountTextMesh;
	[SerializeField] private tk2dTextMesh _missionNewTextMesh;

	/// <summary>
	/// Inner area of the quick scroll; its Value, from 0 to 1, is read and written as the carousel
	/// position.
	/// </summary>
	private tk2dUIScrollableArea _scrollableArea;
	/// <summary>
	/// Sprite chosen for a carousel row is this array indexed by row mod its length.
	/// </summary>
	private readonly string[] _modesSpriteNames = new string[] {
		"iconCoop",
		"iconQuest",
	};
	/// <summary>
	/// Filled lazily on the first item update, using that item's sprite to turn names into ids.
	/// </summary>
	private int[] _modesSpriteIds;
	/// <summary>
	/// Starts mid-range at 50, matching scroll percent 0.5, so the carousel can move either way.
	/// </summary>
	private int _curScrollIdxShown = 50;
	/// <summary>
	/// Vector2.zero means no drag is in progress; both touch fields are reset on every unpressed
	/// frame.
	/// </summary>
	private Vector2 _touchInitPosition;
	private Vector2 _lastTouchPosition;
	private float _scrollPercent = 0.5f;
	/// <summary>
	/// Index when the current drag began; a release only counts as a swipe if the index is still
	/// this value.
	/// </summary>
	private int _initIdxShown = 50;
	private Vector3 _buf = Vector3.zero;
	/// <summary>
	/// Per-unit bob phases, indexed by display slot, so _displayedUnits may hold at most four
	/// entries.
	/// </summary>
	private float[] _floatRandomOffset = new float[4];
	private TweenConfig punchBtnTweenConfig = new TweenConfig().localRotation(new Vector3(0,0,20),false).setEaseType(EaseType.Punch);
	/// <summary>
	/// One throttle timer shared by the mail and mission shakes.
	/// </summary>
	private float _lastShakeMailIconTime;

	private int TotalModes { get { return _modesSpriteNames.Length; } }


	/// <summary>
	/// Runs as a coroutine: waits for persistent data, sets up the carousel and buttons, then waits
	/// for dynamic assets before filling team and badges and subscribing to services.
	/// </summary>
	private IEnumerator Start()
	{
		while (!PersistentDataController.Instance.IsInitialised) { yield return null; }
		_isShowing = true;
		transform.parent = CameraAnchor.Instance.UnstackablePanelAnchor.transform;
		transform.localPosition = new Vector3(0,0,-100);
		NonStackablePanelCurrentDisplay.CurrentDisplayedPanel = this;

		// Setup quick scroll area
		_scrollableArea = _quickScrollArea.ScrollableArea;

		_quickScrollArea.Initialise();
		_quickScrollArea.OnUpdateScrollItem += HandleOnUpdateQuickScrollItem;
		// Sets the middle position without raising the scroll event.
		_scrollableArea.SetScrollPercentWithoutEvent(0.5f);
		// Moves the carousel one spacing left; the alpha step adds that spacing back, so the item
		// at the unshifted spot is drawn fully opaque.
		_quickScrollArea.transform.Translate(-_quickScrollArea.SpacingBetwElements, 0, 0, Space.Self);
		_quickScrollArea.RefreshContent(true);
		// Every instance gets the same handler, which reads the mode from _curScrollIdxShown
		// rather than from the clicked item.
		for (int i=0;i < _quickScrollArea.ScrollListItemInstances.Length; i++)
		{
			HomePanelGameModeScrollItem scrollItem = _quickScrollArea.ScrollListItemInstances[i] as HomePanelGameModeScrollItem;
			scrollItem.Btn.OnClick += HandleGameModeIconOnClick;
		}

		// Setup buttons
		_teamChangeBtn.OnClick += delegate()
		{
			TeamPanel.Instance.AnimateIn();
		};
		// Steps the index by one with no clamp; the coroutine then eases toward it, so 50 becomes
		// 49 and target 0.49.
		_leftBtn.OnDown += delegate()
		{
			_curScrollIdxShown--;
			_scrollPercent = _curScrollIdxShown/100f;
			_quickScrollArea.RefreshContent(true);
		};
		_rightBtn.OnDown += delegate()
		{
			_curScrollIdxShown++;
			_scrollPercent = _curScrollIdxShown/100f;
			_quickScrollArea.RefreshContent(true);
		};
		_mailBtn.OnClick += delegate()
		{
			MailPanel.Instance.AnimateIn();
		};

		_missionBtn.OnClick += delegate()
		{
			MissionPanel.Instance.AnimateIn();
		};

		// Start smart coroutine to update the UI!
		StartCoroutine(MagnetScrollableAreaCoroutine());

		// Setup footer panel
		MainMenuBtmBar.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Home);

		// Portraits come from dynamic asset collections, so the team display waits for loading to
		// finish.
		while (!DynamicAssetsManager.Instance.IsLoadingComplete) { yield return null; }

		UpdateTeamDisplay();
		UpdateMailCount();
		UpdateMissionCount();

		// Setup listeners
		MailService.Instance.OnMailboxChangeComplete += HandleOnMailboxChangeComplete;
		MissionService.Instance.OnMissionListUpdateComplete += HandleOnMissionListUpdateComplete;
	}


	protected override void OnDestroy()
	{
		// Each unsubscribe runs only when the service's Reference object still exists.
		if (MailService.Reference) { MailService.Reference.OnMailboxChangeComplete -= HandleOnMailboxChangeComplete; }
		if (MissionService.Reference) { MissionService.Reference.OnMissionListUpdateComplete -= HandleOnMissionListUpdateComplete; }
		base.OnDestroy();
	}


	private void HandleOnMailboxChangeComplete(bool success, System.Collections.Generic.List<RewardData> rewards)
	{
		UpdateMailCount();
	}


	private void HandleOnMissionListUpdateComplete(bool success, System.Collections.Generic.List<RewardData> rewards)
	{
		UpdateMissionCount();
	}


	/// <summary>
	/// Always shows slot 0 of the active team; an empty slot returns without opening the
	/// description panel.
	/// </summary>
	private void HandleDisplayedUnitClick(tk2dUIItem uiItem)
	{
		int slotId = 0;
		int activeTeamIdx = PersistentDataController.Instance.User.ActiveTeamIndex;
		UserUnitData slotUnit = PersistentDataController.Instance.User.GetTeamSlot(activeTeamIdx, slotId);
		if (slotUnit == null) { return; }
		UnitDescriptionPanel.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
		UnitDescriptionPanel.Instance.UserUnitToShow = slotUnit;
		UnitDescriptionPanel.Instance.AnimateIn();
		UnitDescriptionPanel.Instance.BackBtnPanelToCall = this;
	}


	/// <summary>
	/// Resets the carousel to index 50 and restarts the magnet coroutine, which ends whenever
	/// IsShowing turns false.
	/// </summary>
	public override void AnimateIn(float offset = 0)
	{
		base.AnimateIn(offset);
		MainMenuBtmBar.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Home);

		_curScrollIdxShown = 50;
		_scrollPercent = 0.5f;
		_scrollableArea.SetScrollPercentWithoutEvent(0.5f);
		_quickScrollArea.RefreshContent(true);

		UpdateTeamDisplay();
		UpdateMailCount();
		UpdateMissionCount();

		StartCoroutine(MagnetScrollableAreaCoroutine());
	}

	public override void AnimateOut(bool setInactiveAfterAnimateOut)
	{
		// Fades every instance except (_curScrollIdxShown+1) mod instance count, the one treated
		// as centred, to transparent over 0.2 seconds.
		for (int i=0; i < _quickScrollArea.ScrollListItemInstances.Length; i++)
		{
			int rightItemIdx = (_curScrollIdxShown+1) % _quickScrollArea.ScrollListItemInstances.Length;
			if (i == rightItemIdx) {
				continue;
			}
			HomePanelGameModeScrollItem scrollItem = _quickScrollArea.ScrollListItemInstances[i] as HomePanelGameModeScrollItem;
			Go.to(scrollItem.IconSprite, 0.2f, new TweenConfig()
				.addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(SolvaraColor.Transparent))
				);
		}

		base.AnimateOut(setInactiveAfterAnimateOut);
	}


	private void HandleGameModeIconOnClick()
	{
		// Index 50 gives mode 0, the adventure-map path; index 51 gives mode 1, the co-op panel.
		int curRowIdxShow = _curScrollIdxShown % TotalModes;
		if (curRowIdxShow == 0)
		{
			// Check inventory limit
			if (PersistentDataController.Instance.User.Units.Count > PersistentDataController.Instance.User.Currencies.BoxSpace) {
				DialogPanel.Instance.AnimateIn();
				DialogPanel.Instance.UpdatePanel(
				"Inventory full",
				"You have too many units. Please free your inventory or increase space.",
				"Units",
				"Box",
				true,
				false
				);
				// Both handlers remove both subscriptions, so neither stays on the shared dialog
				// buttons after one is pressed.
				DialogPanel.Instance.OkBtn.OnClick += HandleFreeBoxSpaceOkOnClick;
				DialogPanel.Instance.CancelBtn.OnClick += HandleFreeBoxSpaceCancelOnClick;
				return;
			}
			// After a 0.2 second fade it opens the last visited world and chapter node, or the
			// tutorial chapter when that lookup returns null.
			FadeCamera.FadeOut(0.2f, delegate() {
				(AdventureMap.Instance.GetAdventureMapNode(PersistentDataController.Instance.UserPref.LastVisitedWorld, PersistentDataController.Instance.UserPref.LastVisitedChapter) ?? AdventureMap.Instance.TutorialChapter).HandleOnClick();
			});
		} else if (curRowIdxShow == 1)
		{
			CoOpPanel.Instance.AnimateIn();
		}
	}


	/// <summary>
	/// Opens the units panel; the cancel handler below opens the shop instead.
	/// </summary>
	private void HandleFreeBoxSpaceOkOnClick()
	{
		DialogPanel.Instance.OkBtn.OnClick -= HandleFreeBoxSpaceOkOnClick;
		DialogPanel.Instance.CancelBtn.OnClick -= HandleFreeBoxSpaceCancelOnClick;
		UnitsPanel.Instance.AnimateIn();
	}


	private void HandleFreeBoxSpaceCancelOnClick()
	{
		DialogPanel.Instance.OkBtn.OnClick -= HandleFreeBoxSpaceOkOnClick;
		DialogPanel.Instance.CancelBtn.OnClick -= HandleFreeBoxSpaceCancelOnClick;
		ShopPanel.Instance.AnimateIn();
	}


	/// <summary>
	/// Called as rows are refreshed; row 51 takes sprite index 51 mod 2, which is 1, the second
	/// name.
	/// </summary>
	private void HandleOnUpdateQuickScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		HomePanelGameModeScrollItem gameModeScrollItem = scrollItem as HomePanelGameModeScrollItem;
		tk2dSprite modeSprite = gameModeScrollItem.IconSprite;

		// Ids are resolved once from the first item's sprite, so all items are assumed to share
		// its collection.
		if (_modesSpriteIds == null)
		{
			_modesSpriteIds = new int[_modesSpriteNames.Length];
			for (int i=0; i < _modesSpriteIds.Length; i++)
			{
				_modesSpriteIds[i] = modeSprite.GetSpriteIdByName(_modesSpriteNames[i]);
			}
		}
		modeSprite.spriteId = _modesSpriteIds[rowIdx % _modesSpriteIds.Length];
	}


	/// <summary>
	/// Title shows the team index plus one; a null slot or a missing portrait collection hides that
	/// display.
	/// </summary>
	private void UpdateTeamDisplay()
	{
		int activeTeamIdx = PersistentDataController.Instance.User.ActiveTeamIndex;
		_teamTitle.text = "TEAM " + (activeTeamIdx + 1);
		UserUnitData[] teams = PersistentDataController.Instance.User.GetTeam(activeTeamIdx);
		// Fixed at four, so both the team array and _displayedUnits need at least four entries.
		for (int i=0; i < 4; i++)
		{
			if (teams[i] == null)
			{
				_displayedUnits[i].gameObject.SetActive(false);
				continue;
			}
			tk2dSpriteCollectionData portraitSc = null;
			portraitSc = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(teams[i].UnitNum);
			if (portraitSc != null)
			{
				_displayedUnits[i].gameObject.SetActive(true);
				_displayedUnits[i].Sprite.SetSprite(portraitSc, teams[i].UnitNum.ToString());
				Vector3 scale = _displayedUnits[i].Sprite.scale;
				// Shadow width is portrait untrimmed width over shadow width, times 1.2 and the
				// portrait's x scale: 100 over 50 at scale 1 gives 2.4; y and z keep the
				// portrait's scale.
				scale.x = (_displayedUnits[i].Sprite.CurrentSprite.untrimmedBoundsData[1].x / _displayedUnits[i].Shadow.CurrentSprite.untrimmedBoundsData[1].x) * 1.2f * _displayedUnits[i].Sprite.scale.x;
				_displayedUnits[i].Shadow.scale = scale;
			} else {
				_displayedUnits[i].gameObject.SetActive(false);
			}
		}
	}

	private void UpdateMailCount()
	{
		// Update mail UI
		if (MailService.Instance.MailList.Count > 0)
		{
			_mailCountNode.SetActive(true);
			_mailCountTextMesh.text = MailService.Instance.MailList.Count.ToString();
		} else {
			_mailCountNode.SetActive(false);
		}
		
	}

	private void UpdateMissionCount()
	{
		// Incomplete dailies raise the new label; completed but unclaimed dailies and lifetime
		// missions add to the badge count.
		int newMissionCt = 0;
		int missionTodoCt = 0;
		for (int i=0; i < PersistentDataController.Instance.User.DailyMissions.Count; i++)
		{
			if (!PersistentDataController.Instance.User.DailyMissions[i].IsComplete) {
				newMissionCt++;
				continue;
			}
			if (!PersistentDataController.Instance.User.DailyMissions[i].Claimed) {
				missionTodoCt++;
				continue;
			}
		}
		for (int i=0; i < PersistentDataController.Instance.User.LifetimeMissions.Count; i++)
		{
			if (PersistentDataController.Instance.User.LifetimeMissions[i].IsComplete && !PersistentDataController.Instance.User.LifetimeMissions[i].Claimed) {
				missionTodoCt++;
			}
		}

		if (newMissionCt > 0) {
			_missionNewTextMesh.gameObject.SetActive(true);
		} else {
			_missionNewTextMesh.gameObject.SetActive(false);
		}

		if (missionTodoCt > 0) 
		{
			_missionCountNode.SetActive(true);
			_missionCountTextMesh.text = missionTodoCt.ToString();
		} else {
			_missionCountNode.SetActive(false);
		}		
	}


	/// <summary>
	/// Loops once per frame until IsShowing becomes false.
	/// </summary>
	private IEnumerator MagnetScrollableAreaCoroutine()
	{
		// Fresh random phases from 0 to 10 each time the coroutine starts.
		for (int i=0; i < _floatRandomOffset.Length;i ++) _floatRandomOffset[i] = Random.Range(0f,10f);
		while (IsShowing)
		{
			if (_scrollableArea.backgroundUIItem.IsPressed)
			{
				// While pressed, the index follows the drag rounded to hundredths: Value 0.537
				// gives 54.
				_curScrollIdxShown = Mathf.RoundToInt(_scrollableArea.Value*100);
				_scrollPercent = _curScrollIdxShown/100f;

				// The first pressed frame records where the drag and its index began.
				if (_touchInitPosition == Vector2.zero) 
				{ 
					_initIdxShown = _curScrollIdxShown;
					_touchInitPosition = Input.mousePosition; 
					_lastTouchPosition = Input.mousePosition; 
				}
				_lastTouchPosition = Input.mousePosition;
			} else {
				// On release without an index change, a move over 15% of screen width counts as a
				// swipe: with width 1080 the threshold is 162 pixels, a leftward move adds one and
				// a rightward move subtracts one, clamped to 0 to 100.
				if (_initIdxShown == _curScrollIdxShown)
				{
					if (_lastTouchPosition.x - _touchInitPosition.x < -Screen.width*0.15f)
					{
						_curScrollIdxShown = Mathf.Min(_curScrollIdxShown+1,100);
						_scrollPercent = _curScrollIdxShown/100f;
					}
					else if (_lastTouchPosition.x - _touchInitPosition.x > Screen.width*0.15f)
					{
						_curScrollIdxShown = Mathf.Max(_curScrollIdxShown-1,0);
						_scrollPercent = _curScrollIdxShown/100f;
					}
				}

				// Cleared so the next press is seen as a new drag.
				_touchInitPosition = Vector3.zero;
				_lastTouchPosition = Vector3.zero;

				// Magnet to percentage
				_scrollableArea.SwipeScrollingVelocity = 0;
				// Inertia is zeroed first, then each frame closes 7 times deltaTime of the gap,
				// e.g. about 11% at 60 fps.
				_scrollableArea.SetScrollPercentWithoutEvent(Mathf.Lerp(_scrollableArea.Value, _scrollPercent, Time.deltaTime*7f));
				_quickScrollArea.RefreshContent(false);
			}

			// Update visible sprite alpha
			{
				Color c = Color.white;
				// Edge alpha is 0.5 with the panel at x 0 and falls to 0 at x 540; Lerp clamps, so
				// negative x stays 0.5.
				float lowPoint = Mathf.Lerp(0.5f,0,transform.localPosition.x/540);
				for (int i=0; i < _quickScrollArea.ScrollListItemInstances.Length; i++)
				{
					HomePanelGameModeScrollItem scrollItem = _quickScrollArea.ScrollListItemInstances[i] as HomePanelGameModeScrollItem;
					// Alpha is 1 at the centre slot and drops linearly to lowPoint one spacing
					// away: half a spacing off with lowPoint 0.5 gives 0.75.
					c.a = Mathf.Lerp(1,lowPoint,Mathf.Abs(_quickScrollArea.transform.position.x+_quickScrollArea.SpacingBetwElements-scrollItem.transform.position.x)/_quickScrollArea.SpacingBetwElements);
					scrollItem.IconSprite.color = c;
				}
			}

			// Shake icons to make them more apparent
			if (Time.time - _lastShakeMailIconTime > 1.5f)
			{
				// Mail shakes when there is mail and missions when their badge is active; either
				// resets the shared 1.5 second timer.
				if (MailService.Instance.MailList.Count > 0)
				{
					_lastShakeMailIconTime = Time.time;
					Go.to(_mailBtn.transform, 1f, punchBtnTweenConfig);
				}
				if (_missionCountNode.gameObject.activeSelf)
				{
					_lastShakeMailIconTime = Time.time;
					Go.to(_missionBtn.transform, 1f, punchBtnTweenConfig);
				}
			}

			// Flying units
			for (int i=0; i<_displayedUnits.Length; i++)
			{
				// Only y changes: a sine of amplitude 10 times y scale with phase 3t plus the slot
				// offset, raised by half the untrimmed sprite height.
				_buf = _displayedUnits[i].SpriteTransform.localPosition;
				_buf.y = Mathf.Sin(Time.timeSinceLevelLoad*3 + _floatRandomOffset[i])*10*_displayedUnits[i].Sprite.scale.y;
				_buf.y += _displayedUnits[i].Sprite.CurrentSprite.untrimmedBoundsData[1].y/2 * _displayedUnits[i].Sprite.scale.y;
				_displayedUnits[i].SpriteTransform.localPosition = _buf;
			}

			yield return null;
		}
	}


	/// <summary>
	/// Moves the centred item to zPos, parents the pointer to it so the pointer follows, and turns
	/// off background drag input so the carousel cannot be swiped.
	/// </summary>
	public void QuestTutorialSetup(float zPos, tk2dSprite pointerSprite)
	{
		_quickScrollArea.ScrollListItemInstances[(_curScrollIdxShown+1) % _quickScrollArea.ScrollListItemInstances.Length].transform.position = 
			new Vector3(_quickScrollArea.ScrollListItemInstances[(_curScrollIdxShown+1) % _quickScrollArea.ScrollListItemInstances.Length].transform.position.x, 
			            _quickScrollArea.ScrollListItemInstances[(_curScrollIdxShown+1) % _quickScrollArea.ScrollListItemInstances.Length].transform.position.y, zPos);
		pointerSprite.transform.parent = 
			_quickScrollArea.ScrollListItemInstances[(_curScrollIdxShown+1) % _quickScrollArea.ScrollListItemInstances.Length].transform;
		_quickScrollArea.ScrollableArea.backgroundUIItem.enabled = false;
	}
}

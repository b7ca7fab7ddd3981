/*
 * Runs the onboarding overlay. Start waits for persisted user data, then reads cleared stages,
 * owned units, gems, records and preferences to choose one guided walk-through coroutine and keeps
 * it in _tutorialJob. Each walk-through shows a character sprite and a typed-out dialog line via
 * TextAppearSlowlyCoroutine. It then moves a bouncing pointer onto the next button with
 * MovePointerToCoroutine, lifts that button to the dialog's depth, and polls other panels'
 * IsShowing until the player reaches them, restoring positions afterwards. Some walk-throughs
 * chain into another by reassigning _tutorialJob or starting a coroutine, and the final ones save
 * progress and animate the panel out.
 */
using UnityEngine;
using System.Collections;
using System.Text;

/// <summary>
/// Uses _isShowing, _stackId, _foregroundTransform, _backgroundFader and _animateTween, which are
/// not declared here and so come from the base class; AnimateIn fills them in and every
/// walk-through tweens the foreground's scale to show or hide the dialog.
/// </summary>
public class TutorialPanel : StackablePanel<TutorialPanel> {
	[SerializeField]
	private tk2dTextMesh _titleTextMesh;
	[SerializeField]
	private tk2dTextMesh _nameTextMesh;
	[SerializeField]
	private tk2dTextMesh _contentTextMesh;
	[SerializeField]
	private tk2dSprite _pointerSprite;
	[SerializeField]
	private tk2dSprite _tutorialSprite;
	/// <summary>
	/// Looping bounce of the pointer; MovePointerToCoroutine destroys a running one before starting
	/// a new one so two bounces never stack.
	/// </summary>
	private Tween _animatePtrTween;
	/// <summary>
	/// Static, so the sprite ids are looked up once and shared by all instances; a zero in slot 0
	/// is read as not filled yet.
	/// </summary>
	private static int[] _tutorialSpriteIds = new int[4];
	/// <summary>
	/// Walk-through that Start's F10 wait watches and OnDestroy kills; chaining walk-throughs
	/// overwrite it with their follow-on job.
	/// </summary>
	private Job _tutorialJob;
	/// <summary>
	/// Typing job of the latest dialog line; walk-throughs poll its Completed flag before taking
	/// the next step.
	/// </summary>
	private Job _textAppearSlowlyJob;
	private AdventureMapChapterBtn _tutorialChapterBtn;

	/// <summary>
	/// Typing speed for TextAppearSlowlyCoroutine: 0.1 s of unscaled time at 40 per second releases
	/// 4 characters.
	/// </summary>
	private float _charPerSec = 40f;
	/// <summary>
	/// Added to the foreground's start position in AnimateIn; stays zero unless Start finds a
	/// screen taller than 1.75 times its width.
	/// </summary>
	private Vector3 _offset;

	/// <summary>
	/// Called first by every walk-through so SetSprite below never reads an unfilled id; the lookup
	/// repeats only while slot 0 still holds zero.
	/// </summary>
	void InitialiseGraphics() {
		if(_tutorialSpriteIds[0] == 0) {
			_tutorialSpriteIds[0] = _tutorialSprite.GetSpriteIdByName("tutorialGirl1");
			_tutorialSpriteIds[1] = _tutorialSprite.GetSpriteIdByName("girlHappy");
			_tutorialSpriteIds[2] = _tutorialSprite.GetSpriteIdByName("girlAngry");
			_tutorialSpriteIds[3] = _tutorialSprite.GetSpriteIdByName("tutorialBob1");
		}
	}
		
	#region Unity

	/// <summary>
	/// Coroutine entry point, also re-run through Job.Make by the summon walk-through so the choice
	/// is made again from updated progress.
	/// </summary>
	IEnumerator Start() {
		// With a height/width ratio above 1.75 the dialog is shifted down 155 units through
		// _offset.
		if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			_offset = new Vector3(0,-155,0);

		// Everything below reads user progress, so the choice waits until the data controller
		// reports it is initialised.
		while (!PersistentDataController.Instance.IsInitialised) {
			yield return null;
		}

		// Branches follow stage order: the first of 1-1-1, 1-1-2, 1-1-3, 1-2-1 not yet cleared
		// decides which walk-through applies.
		if (!PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-1")) {
			_tutorialJob = Job.Make (StartAdventureTutorial(1));
		}
		else if(PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-1")
					&& !PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-2")){
			// Stage 1-1-1 cleared but not 1-1-2: owning the fusion tutorial unit starts the fusion
			// guide, otherwise the adventure guide for stage 2.
			bool hasExpUnit = false;
			for(int x=0; x<PersistentDataController.Instance.User.Units.Count;x++){
				if(PersistentDataController.Instance.User.Units[x].UnitNum == TutorialUnits.FUSION_UNIT){
					hasExpUnit = true;
					_tutorialJob = Job.Make (StartFusionTutorialCoroutine ());
					break;
				}
			}
			// Only reached without a break above, so the adventure guide never replaces an already
			// chosen fusion guide.
			if(!hasExpUnit)
			    _tutorialJob = Job.Make (StartAdventureTutorial(2));
		}
		else if(PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-2")
					&& !PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-3")){
			// Stage 1-1-2 cleared but not 1-1-3: the evolve guide needs both the evolve material
			// and the evolvable unit in the inventory.
			bool hasEvolveUnit = false;
			bool hasEvolvableUnit = false;
			for(int x=0; x<PersistentDataController.Instance.User.Units.Count;x++){
				if(PersistentDataController.Instance.User.Units[x].UnitNum == TutorialUnits.EVOLVE_MAT_1)
					hasEvolveUnit = true;
				if(PersistentDataController.Instance.User.Units[x].UnitNum == TutorialUnits.EVOLVE_UNIT)
					hasEvolvableUnit = true;

				// Checked inside the loop so it breaks on the first unit that completes the pair;
				// e.g. material at index 3 and evolvable unit at 7 starts the guide at x = 7.
				if(hasEvolveUnit && hasEvolvableUnit){
					_tutorialJob = Job.Make (StartEvolveTutorialCoroutine());
					break;
				}
			}
			// Either unit missing falls back to the adventure guide for stage 3.
			if(!hasEvolveUnit || !hasEvolvableUnit)
			    _tutorialJob = Job.Make (StartAdventureTutorial(3));
		}else if(PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-1-3")
			&& !PersistentDataController.Instance.User.Progression.StagesCleared.ContainsKey ("1-2-1")){
            // Stage 1-1-3 cleared but not 1-2-1: at least 50 gems with fewer than 50 ever spent on
            // summons starts the summon guide.
            if (PersistentDataController.Instance.User.Currencies.Gems >= 50 && PersistentDataController.Instance.User.Records.ServerUpdated.GemsUsedToSummonUnits < 50) {
                _tutorialJob = Job.Make(StartGachaTutorialCoroutine());
            }else if (PersistentDataController.Instance.User.Records.ServerUpdated.GemsUsedToSummonUnits >= 50 && PersistentDataController.Instance.User.ActiveTeamIndex == 0 && PersistentDataController.Instance.User.Units.Count > 2 && !PersistentDataController.Instance.UserPref.WentThroughTeamEquipTutorial) {
				int numberOfEquippedMonsters = 0;
				int openSlot = -1;
				int teamCost = 0;
				// Counts filled slots of team 0, sums their unit costs and keeps the first empty
				// index; slots [A, B, empty, empty] give 2 equipped and openSlot 2.
				for(int x=0; x<PersistentDataController.Instance.User.TeamData[0].Length; x++) {
					if(PersistentDataController.Instance.User.TeamData[0][x] != null) {
						numberOfEquippedMonsters++;
						teamCost += UnitDataService.Instance.GetLocalGameUnitData(PersistentDataController.Instance.User.GetTeamSlot(0, x).UnitNum).Cost;
					}
					else if(openSlot < 0) {
						openSlot = x;
					}
				}

				// A team of at most two units costing at most 15 in total gets the equip guide
				// aimed at the first empty slot; otherwise, with no achievement claimed yet, the
				// quest guide runs.
				if(numberOfEquippedMonsters <= 2 && teamCost <= 15) {
					_tutorialJob = Job.Make(StartEquipMonsterTutorial(openSlot));
				}else if(PersistentDataController.Instance.User.Records.ServerUpdated.AchievementsClaimed == 0){
					_tutorialJob = Job.Make(CollectAchievementTutorialCoroutine());
				}
			}else if(PersistentDataController.Instance.User.Progression.TutorialClearedTimestamp == 0){
				PersistentDataController.Instance.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
				PersistentDataController.Instance.SaveLocalData();
				UserUnitDataService.Instance.CompleteTutorial();
			}
		}else if(PersistentDataController.Instance.User.Progression.TutorialClearedTimestamp == 0){
			PersistentDataController.Instance.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
			PersistentDataController.Instance.SaveLocalData();
			UserUnitDataService.Instance.CompleteTutorial();
		}

		// Checked after the chain above, so from level 6 with no arena attempt and the arena guide
		// unseen, _tutorialJob is reassigned to the arena guide whatever was assigned before.
		if (!PersistentDataController.Instance.UserPref.WentThroughArenaTutorial
			&& PersistentDataController.Instance.User.Progression.CalculateCurLvl() >= 6
			&& PersistentDataController.Instance.User.Records.ServerUpdated.ArenaStagesAttempted <= 0) {
			_tutorialJob = Job.Make(StartArenaTutorialCoroutine());
		}

		// Ends when F10 is pressed, no job was chosen, or the tracked job stops; a chained
		// walk-through that reassigns _tutorialJob keeps this loop waiting on the new job.
		while(!Input.GetKeyDown(KeyCode.F10) && _tutorialJob != null && _tutorialJob.Running) {
			yield return null;
		}

		// A job still running here means F10 ended the wait: the job is stopped, the pointer is
		// hidden and put back under this panel, the character hidden and the panel animated out.
		if(_tutorialJob != null && _tutorialJob.Running) {
			_tutorialJob.Kill();
			_pointerSprite.gameObject.SetActive(false);
			_pointerSprite.transform.parent = transform;
			_tutorialSprite.gameObject.SetActive(false);
			AnimateOut(true);
		}
	}
		
	/// <summary>
	/// Stops the tracked walk-through before the base teardown so its polling loops stop touching
	/// other panels once this object is destroyed.
	/// </summary>
	protected override void OnDestroy() {
		if(_tutorialJob != null) {
			_tutorialJob.Kill();
		}

		base.OnDestroy();
	}
	#endregion

	#region Main Methods
	/// <summary>
	/// Walk-throughs call this repeatedly (the quest guide after the team guide, for example); the
	/// _isShowing guard makes the repeats do nothing.
	/// </summary>
	public override void AnimateIn(float offset = 0f) {
		if(_isShowing) {
			return;
		}
		_isShowing = true;
		/* Find a place to stay */
		int stackId;
		// Scans from the top for the highest free slot whose lower neighbour is taken (or slot 0);
		// with [A, empty, empty, empty] slots 3 and 2 fail on an empty neighbour and slot 1 is
		// chosen. When every slot is taken, _stackId keeps its old value and the panel is not
		// registered.
		for(stackId = StackablePanelStacks.Stacks.Length - 1; stackId >= 0; stackId--) {
			if(StackablePanelStacks.Stacks[stackId] == null &&
				(stackId == 0 || StackablePanelStacks.Stacks[stackId - 1] != null)) {
				_stackId = stackId;
				StackablePanelStacks.Stacks[stackId] = this;
				break;
			}
		}
		/* Initialise the panel */
		transform.parent = CameraAnchor.Instance.CenterAnchor.transform;
		// Each stack level sits 50 units nearer the camera; _stackId 1 with offset 0 gives z =
		// -550.
		transform.localPosition = new Vector3(0, 0, -500 - _stackId * 50 + offset);
		if(_foregroundTransform != null) {
			// The dialog starts below centre at zero scale so the scale tween below grows it into
			// view.
			_foregroundTransform.localPosition = new Vector3(0, -625, -1) + _offset;
			_foregroundTransform.localScale = Vector3.zero;
		}
		
		// Animate in.
		if (_animateTween != null && _animateTween.state == TweenState.Running) {
			_animateTween.destroy();
		}
		// Background fade and foreground growth start together at time 0 in one flow, stored as
		// _animateTween for the next call to cancel.
		TweenFlow tweenFlow = new TweenFlow();
		tweenFlow.insert(0f, _backgroundFader.gameObject.TweenTk2dInstancesAlphaRecursively(0.7f, 0f, 0.4f));
		if(_foregroundTransform != null) {
			tweenFlow.insert(0f, Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(new Vector3(1,1,1)).setEaseType(EaseType.QuintOut)));
		}
		tweenFlow.play();
		_animateTween = tweenFlow;

	}
	
	/// <summary>
	/// Guided adventure walk-through. stageNum (1 to 3) selects the dialog lines and the stage row in
	/// the adventure list. Every stage of this walk-through waits on a panel becoming visible or
	/// hidden rather than on a timer.
	/// </summary>
	private IEnumerator StartAdventureTutorial(int stageNum) {
		// Runs one guided pass for stageNum; the dialog lines and the stage row both depend on it.
		InitialiseGraphics();

		// Waits until the fusion animation and unit description panels are closed so the overlay
		// does not open over them.
		while(FusionAnimationPanel.Instance.IsShowing || UnitDescriptionPanel.Instance.IsShowing) {
			yield return null;
		}

		// Animate in.
		AnimateIn();

		_tutorialChapterBtn = AdventureMap.Instance.TutorialChapter;

		// MovePointerToCoroutine only reads each spline's second node: path bounces the pointer
		// toward (+x, -y), path1 toward (+x, +y).
		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});

		while (FusionAnimationPanel.Instance.IsShowing) {
			yield return null;
		}

		// While a non-stackable panel is open, the player is first led to the home button and the
		// guide waits until no such panel is displayed.
		if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) {
			_pointerSprite.gameObject.SetActive(false);
			_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);

			// The sprite at slot 3 of the id table is shown for the adventure guide.
			_tutorialSprite.SetSprite(_tutorialSpriteIds[3]);
			_tutorialSprite.transform.localPosition = new Vector3(250,300, _tutorialSprite.transform.localPosition.z);

			Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
			_foregroundTransform.gameObject.SetActive(true);
			_titleTextMesh.text = "ADVENTURE";

			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let's go back to the ^cff4fWorld Map^cffff."));
			while(!_textAppearSlowlyJob.Completed) {
				yield return null;
			}

			// GetMouseButtonDown needs a fresh press, so a click held from skipping the text does
			// not pass this wait.
			while(!Input.GetMouseButtonDown(0)) {
				yield return null;
			}

			Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
			yield return new WaitForSeconds(0.3f);

			// The button's world position is saved, the pointer attached to it and the button
			// moved to the dialog's z with x and y unchanged; the saved value puts it back once
			// the panel closes.
			Vector3 oldBtnPos = MainMenuBtmBar.Instance.HomeBtn.transform.position;
			_pointerSprite.transform.parent = MainMenuBtmBar.Instance.HomeBtn.transform;
			MainMenuBtmBar.Instance.HomeBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
			StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));
			
			while (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) {
				yield return null;
			}
			
			_pointerSprite.gameObject.SetActive(false);
			_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
			MainMenuBtmBar.Instance.HomeBtn.transform.position = oldBtnPos;
		}

		// Set again because the home-button branch above is skipped when no panel was open.
		_titleTextMesh.text = "ADVENTURE";
		_tutorialSprite.SetSprite(_tutorialSpriteIds[3]);
		_tutorialSprite.transform.localPosition = new Vector3(250,300, _tutorialSprite.transform.localPosition.z);
		_foregroundTransform.localScale = Vector3.zero;
		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));

		// The chapter button is lifted to the dialog's depth; chapterBtnPos restores it when the
		// stage list opens.
		Vector3 chapterBtnPos = _tutorialChapterBtn.transform.position;
		_tutorialChapterBtn.transform.position = new Vector3 (chapterBtnPos.x, chapterBtnPos.y, _foregroundTransform.position.z);
		// The UI camera for the pointer's control is switched off and the pointer put on the
		// AdventureMap layer so it draws with the map; both are reverted once the stage list is
		// showing.
		tk2dUICamera uiCamera = tk2dUIManager.Instance.Gettk2dUICameraForControl(_pointerSprite.gameObject);
		uiCamera.enabled = false;
		// The player sprite root is moved 600 units toward negative z.
		Vector3 pos = AdventureMap.Instance.PlayerSpriteRootTransform.localPosition;
		pos.z -= 600f;
		AdventureMap.Instance.PlayerSpriteRootTransform.localPosition = pos;
		_pointerSprite.gameObject.layer = LayerMask.NameToLayer ("AdventureMap");

		// The fader's renderer is hidden so the map stays visible behind the pointer.
		_backgroundFader.renderer.enabled = false;
		_pointerSprite.transform.parent = _tutorialChapterBtn.transform;
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(150,-150)));

		// Arena, event and co-op buttons are disabled while the chapter button is pointed at.
		AdventureMap.Instance._arenaBtn.enabled = false;
		AdventureMap.Instance._eventBtn.enabled = false;
		AdventureMap.Instance._coOpBtn.enabled = false;
		
		// Only 1 to 3 start a new line; any other value leaves the field on the previous, already
		// completed job, so the wait below passes at once.
		switch (stageNum) {
		case 1:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Hi, I'm Bob! Oh don't worry, we're just here to give you a few tips!"));
			break;
		case 2:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("You're awesome! Let's go on another adventure together!"));
			break;
		case 3:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("WOW! That was amazing! Don't forget little Bob when you're the top Battler in Spherea!"));
			break;
		}
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		// Waits for the player to open the chapter's stage list.
		while(!AdventurePanel.Instance.IsShowing) {
			yield return null;
		}
		_tutorialChapterBtn.transform.position = chapterBtnPos;
		_pointerSprite.gameObject.SetActive(false);

		// Scrolls the stage list to 1 so the row at index stageNum-1 is in view before it is
		// highlighted.
		AdventurePanel.Instance.StageQuickScroll.ScrollableArea.Value = 1;
		Go.to(_foregroundTransform, 0.1f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.1f);

		// Sprite slot 1 of the id table replaces the adventure picture for the stage-list step.
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		// The stage's row. The index is stageNum-1 because stageNum starts at 1.
		AdventurePanelStageScrollItem scrollItem = AdventurePanel.Instance.StageQuickScroll.ScrollListItemInstances[stageNum-1] as AdventurePanelStageScrollItem;

		// The row is lifted to the dialog's depth; it is set back to local z -1 after the stage
		// list closes.
		scrollItem.transform.position = new Vector3(scrollItem.transform.position.x, scrollItem.transform.position.y, _foregroundTransform.position.z);

		// The stage list is a UI panel, so the UI camera and MyUI layer are restored before
		// pointing inside it.
		uiCamera.enabled = true;
		_pointerSprite.gameObject.layer = LayerMask.NameToLayer ("MyUI");
		_backgroundFader.renderer.enabled = false;
		_pointerSprite.transform.parent = scrollItem.StartSPBtn.transform;
		// Co-op start is disabled so the row can only be started through the single-player button
		// the pointer marks.
		scrollItem.StartCoOpBtn.enabled = false;

		StartCoroutine(MovePointerToCoroutine(path, new Vector2(200,-100), AdventurePanel.Instance.TweenDuration));

		// Waits until the stage list closes before the friend-list step.
		while(AdventurePanel.Instance.IsShowing) {
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.one));
		// Puts the chosen row back at local z -1, undoing the lift above.
		AdventurePanel.Instance.StageQuickScroll.ScrollListItemInstances[stageNum-1].transform.localPosition = new Vector3(AdventurePanel.Instance.StageQuickScroll.ScrollListItemInstances[stageNum-1].transform.localPosition.x, AdventurePanel.Instance.StageQuickScroll.ScrollListItemInstances[stageNum-1].transform.localPosition.y, -1f);
		_pointerSprite.gameObject.SetActive(false);

		switch (stageNum) {
		case 1:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Ross helped us pick an ^cff4fally^cffff for our adventure! C'mon!"));
			break;
		case 2:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("There are tons of Battlers on Spherea that you can adventure with!"));
			break;
		case 3:
			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let's make even more ^cff4ffriends^cffff and grow powerful together!"));
			break;
		}

		// Hands the dialog's depth and the pointer to the friend list, which sets up its own
		// tutorial target.
		FriendListPanel.Instance.QuestTutorialSetup (_foregroundTransform.position.z, _pointerSprite);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(450,-140), FriendListPanel.Instance.TweenDuration));

		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		// Waits for the pre-battle panel, the last step of this walk-through.
		while (!PreBattlePanel.Instance.IsShowing) {
			yield return null;
		}

		_pointerSprite.gameObject.SetActive(false);
		_foregroundTransform.gameObject.SetActive (false);
		// The pointer is left on the start button; the coroutine ends here with the pointer still
		// bouncing.
		_pointerSprite.transform.parent = PreBattlePanel.Instance.StartBtn;
		PreBattlePanel.Instance.StartBtn.position = new Vector3(PreBattlePanel.Instance.StartBtn.position.x, PreBattlePanel.Instance.StartBtn.position.y, _foregroundTransform.position.z);

		StartCoroutine(MovePointerToCoroutine(path, new Vector2(280,-150), PreBattlePanel.Instance.TweenDuration));
	}

	/// <summary>
	/// Fusion guide: units button, then level-up, then picking a base unit and fodder, ending when
	/// the fusion animation starts.
	/// </summary>
	private IEnumerator StartFusionTutorialCoroutine() {
		InitialiseGraphics();

		// Animate in.
		AnimateIn();


		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});

		
		_pointerSprite.gameObject.SetActive(false);
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		_titleTextMesh.text = "FUSION";
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let me show you how to ^cff4flevel up^cffff your ^cff4fBattle Spheres^cffff!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		// Rotates the pointer 90 degrees for the bottom bar; it is reset to 0 once the units panel
		// opens.
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);
		
		Vector3 oldBtnPos = MainMenuBtmBar.Instance.UnitsBtn.transform.position;
		_pointerSprite.transform.parent = MainMenuBtmBar.Instance.UnitsBtn.transform;
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));
		
		while (!UnitsPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
		
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = oldBtnPos;

		// Both positions are kept: the world one to lift the button's z, the local one to restore
		// it after the inventory opens.
		Vector3 oldLvlUpBtnLocalPos = UnitsPanel.Instance.LevelUpBtn.transform.localPosition;
		oldBtnPos = UnitsPanel.Instance.LevelUpBtn.transform.position;
		_pointerSprite.transform.parent = UnitsPanel.Instance.LevelUpBtn.transform;
		UnitsPanel.Instance.LevelUpBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		// The inventory filter is set to TIME and units re-sorted before the inventory opens, so
		// its grid is in that order when the tutorial setup marks a unit.
		PersistentDataController.Instance.UserPref.InventoryFilter = InventoryFilterEnum.TIME;
		PersistentDataController.Instance.User.SortUnits ();
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(215,-150), UnitsPanel.Instance.TweenDuration));
		
		while (!UnitsInventoryPanel.Instance.IsShowing) {
			yield return null;
		}

		// The character switches to sprite slot 2 while the player chooses a unit.
		_tutorialSprite.SetSprite(_tutorialSpriteIds[2]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		_pointerSprite.gameObject.SetActive(false);

		UnitsPanel.Instance.LevelUpBtn.transform.localPosition = oldLvlUpBtnLocalPos;

		// The selection grid receives the dialog depth and the pointer to prepare its own tutorial
		// target.
		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite);

		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));

		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("First, select the ^cff4fBattle Sphere^cffff that you would like to ^cff4flevel up^cffff."));

		_foregroundTransform.gameObject.SetActive (true);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), UnitsInventoryPanel.Instance.TweenDuration));

		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
	
		while (!FusionPanel.Instance.IsShowing) {
			yield return null;
		}

		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		// A relative jump of 50 units up and back (two ping-pong iterations of 0.15 s) marks the
		// change of step.
		Go.to(_tutorialSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

		_pointerSprite.gameObject.SetActive(false);

		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Now, select the others that you want to ^cff4ffuse^cffff to the ^cff4fBattle Sphere^cffff."));
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), FusionPanel.Instance.TweenDuration));
		// The inventory grid's tutorial state is cleared once the fusion panel has taken over.
		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitCleanUp ();

		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		// The fuse button's parent is lifted, not the button, and its old world position is
		// restored at the end.
		Vector3 oldFuseBtnParentPos = FusionPanel.Instance.FuseBtn.transform.parent.position;
		FusionPanel.Instance.UnitsGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite);
		FusionPanel.Instance.FuseBtn.transform.parent.position = new Vector3(oldFuseBtnParentPos.x, oldFuseBtnParentPos.y, _foregroundTransform.position.z);
		// Fusing is blocked until a unit is selected, so the player cannot skip the selection
		// step.
		FusionPanel.Instance.FuseBtn.enabled = false;

		// Switches the pointer whenever the selection crosses zero: first pick enables fuse and
		// points at it, clearing all picks disables it and re-points at the grid. Runs until the
		// fusion animation panel shows.
		bool hasSelected = false;
		while(!FusionAnimationPanel.Instance.IsShowing) {
			if(!hasSelected && FusionPanel.Instance.SelectedUnits > 0) {
				hasSelected = true;
				FusionPanel.Instance.FuseBtn.enabled = true;
				
				_pointerSprite.transform.parent = FusionPanel.Instance.FuseBtn.transform;
				StartCoroutine(MovePointerToCoroutine(path, new Vector2(170,-130)));
			}else if(hasSelected && FusionPanel.Instance.SelectedUnits <= 0) {
				hasSelected = false;
				FusionPanel.Instance.FuseBtn.enabled = false;
				FusionPanel.Instance.UnitsGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite);
				StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145)));
			}
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		
		// tutorial part 2
		_tutorialJob = Job.Make(StartAdventureTutorial(2));
		FusionPanel.Instance.UnitsGrid.TutorialUnitCleanUp ();
		FusionPanel.Instance.FuseBtn.transform.parent.position = oldFuseBtnParentPos;
	}		
	
	/// <summary>
	/// Evolve guide with the same flow as the fusion guide, through the evolve button and evolve
	/// panel.
	/// </summary>
	private IEnumerator StartEvolveTutorialCoroutine() {
		
		InitialiseGraphics();
		
		// Animate in.
		AnimateIn();
		
		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});
		
		_pointerSprite.gameObject.SetActive(false);
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		_titleTextMesh.text = "EVOLVE";

		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let's find out how to ^cff4fevolve^cffff the ^cff4fBattle Spheres^cffff that you have!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		

		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);

		Vector3 oldBtnPos = MainMenuBtmBar.Instance.UnitsBtn.transform.position;
		_pointerSprite.transform.parent = MainMenuBtmBar.Instance.UnitsBtn.transform;
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));

		while (!UnitsPanel.Instance.IsShowing) {
			yield return null;
		}

		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
		
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = oldBtnPos;

		Vector3 oldEvolveBtnLocalPos = UnitsPanel.Instance.EvolveBtn.transform.localPosition;
		oldBtnPos = UnitsPanel.Instance.EvolveBtn.transform.position;
		_pointerSprite.transform.parent = UnitsPanel.Instance.EvolveBtn.transform;
		UnitsPanel.Instance.EvolveBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		PersistentDataController.Instance.UserPref.InventoryFilter = InventoryFilterEnum.TIME;
		PersistentDataController.Instance.User.SortUnits ();
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(215,-150), UnitsPanel.Instance.TweenDuration));
		
		while (!UnitsInventoryPanel.Instance.IsShowing) {
			yield return null;
		}

		_tutorialSprite.SetSprite(_tutorialSpriteIds[2]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		_pointerSprite.gameObject.SetActive(false);

		UnitsPanel.Instance.EvolveBtn.transform.localPosition = oldEvolveBtnLocalPos;

		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("First, select the ^cff4fBattle Sphere^cffff that you would like to ^cff4fevolve^cffff."));

		_foregroundTransform.gameObject.SetActive (true);
		// Here the grid setup comes after the dialog starts, unlike the fusion guide's order.
		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), UnitsInventoryPanel.Instance.TweenDuration));

		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		while(!EvolvePanel.Instance.IsShowing) {
			yield return null;
		}

		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		Go.to(_tutorialSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));
		
		_pointerSprite.gameObject.SetActive(false);
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Now, select the required number of other spheres to ^cff4ffuse^cffff."));

		// The inventory grid's tutorial state is cleared once the evolve panel is open.
		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitCleanUp ();

		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		_pointerSprite.gameObject.SetActive(false);
		
		Vector3 oldEvolveBtnParentPos = EvolvePanel.Instance.EvolveBtn.transform.parent.position;
		// The current selection is passed so the grid can take already chosen units into account
		// when placing the pointer.
		EvolvePanel.Instance.UnitsSelectionGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite, EvolvePanel.Instance.SelectedUnits);
		EvolvePanel.Instance.EvolveBtn.transform.parent.position = new Vector3(oldEvolveBtnParentPos.x, oldEvolveBtnParentPos.y, _foregroundTransform.position.z);
		EvolvePanel.Instance.EvolveBtn.enabled = false;

		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), EvolvePanel.Instance.TweenDuration));

		// A second press is required before selection tracking begins.
		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}

		// Holds the last seen selection count, starting at -1 so the first pass always acts: count
		// 0 points at the grid, count 2 enables evolve and points at it, and a later count of 3
		// re-points at evolve again.
		int hasSelected = -1;
		while(!FusionAnimationPanel.Instance.IsShowing) {
			if(EvolvePanel.Instance.SelectedUnits.Count >= 1 && hasSelected != EvolvePanel.Instance.SelectedUnits.Count) {
   				hasSelected = EvolvePanel.Instance.SelectedUnits.Count;
				EvolvePanel.Instance.EvolveBtn.enabled = true;
				_pointerSprite.transform.parent = EvolvePanel.Instance.EvolveBtn.transform;
				StartCoroutine(MovePointerToCoroutine(path, new Vector2(170,-130), EvolvePanel.Instance.TweenDuration));
			}else if(EvolvePanel.Instance.SelectedUnits.Count < 1 && hasSelected != EvolvePanel.Instance.SelectedUnits.Count) {
				hasSelected = EvolvePanel.Instance.SelectedUnits.Count;
				EvolvePanel.Instance.EvolveBtn.enabled = false;
				EvolvePanel.Instance.UnitsSelectionGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite, EvolvePanel.Instance.SelectedUnits);
				StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145)));
			}
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);

		// The panel animates out before the stage-3 adventure guide is chained, whose AnimateIn
		// then shows it again.
		AnimateOut (true);
		
		// tutorial part 2
		_tutorialJob = Job.Make(StartAdventureTutorial(3));

		EvolvePanel.Instance.UnitsSelectionGrid.TutorialUnitCleanUp ();
		EvolvePanel.Instance.EvolveBtn.transform.parent.position = oldEvolveBtnParentPos;

		// The fader object is reactivated after the chain.
		_backgroundFader.gameObject.SetActive (true);
	}

	/// <summary>
	/// Summon guide: summon button, then the premium summon item, ending when the summon animation
	/// shows.
	/// </summary>
	private IEnumerator StartGachaTutorialCoroutine() {
		
		InitialiseGraphics();
		
		// Animate in.
		AnimateIn();
		
		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});
		
		_pointerSprite.gameObject.SetActive(false);
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);
		
		_titleTextMesh.text = "SUMMONING";
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("WOW! You've earned 50 ^cff4fGems^cffff already! This will get you a powerful ^cff4fBattle Sphere^cffff for sure! C'mon!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		
		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}
		
		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);
		
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);
		
		Vector3 oldBtnPos = MainMenuBtmBar.Instance.SummonBtn.transform.position;
		_pointerSprite.transform.parent = MainMenuBtmBar.Instance.SummonBtn.transform;
		MainMenuBtmBar.Instance.SummonBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));
		
		while (!SummonPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
		
		MainMenuBtmBar.Instance.SummonBtn.transform.position = oldBtnPos;
		
		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("I heard the ^cff4fBattle Spheres^cffff from the ^cff4fPremium Summon^cffff are awesome!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		

		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}
		
		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		// The summon panel prepares its own tutorial state before the pointer is placed on its
		// summon button.
		SummonPanel.Instance.GachaTutorialSetup ();
		
		_pointerSprite.transform.parent = SummonPanel.Instance.SummonBtn.transform;
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(210,-130), SummonPanel.Instance.TweenDuration));
		
		// Local positions are saved before lifting so both objects return exactly to their places
		// after the animation starts.
		Vector3 oldSummonBtnLocalPos = SummonPanel.Instance.SummonBtn.transform.localPosition;
		Vector3 oldSummonScrollItemLocalPos = SummonPanel.Instance.ActiveSummonScrollItem.transform.localPosition;
		// Move summon scroll item and its button at the same pos to make them in center, making exception for z value.
		oldBtnPos = SummonPanel.Instance.SummonBtn.transform.position;
		SummonPanel.Instance.SummonBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		oldBtnPos = SummonPanel.Instance.ActiveSummonScrollItem.transform.position;
		SummonPanel.Instance.ActiveSummonScrollItem.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		
		
		// Waits until a summon actually plays.
		while(!SummonAnimationPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		
		AnimateOut (true);
		
		// tutorial part 2
		_tutorialJob = Job.Make(Start());

		SummonPanel.Instance.SummonBtn.transform.localPosition = oldSummonBtnLocalPos;
		SummonPanel.Instance.ActiveSummonScrollItem.transform.localPosition = oldSummonScrollItemLocalPos;
		
		// The summon panel is told the tutorial step is done after its objects are put back.
		SummonPanel.Instance.GachaTutorialCompleted ();
	}

	/// <summary>
	/// Team guide for openSlot, the first empty slot of team 0 found by Start; it chains into the
	/// quest guide.
	/// </summary>
	private IEnumerator StartEquipMonsterTutorial(int openSlot) {
		InitialiseGraphics();
		
		// Waits for the summon animation and unit description panels to close before showing.
		while(SummonAnimationPanel.Instance.IsShowing || UnitDescriptionPanel.Instance.IsShowing) {
			yield return null;
		}
		
		// Animate in.
		AnimateIn();
		
		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});
		
		_pointerSprite.gameObject.SetActive(false);
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);
		
		_titleTextMesh.text = "TEAM SETUP";
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let's learn how to place new ^cff4fBattle Sphere^cffff on your team!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		
		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}
		
		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);
		
		
		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);
		
		Vector3 oldBtnPos = MainMenuBtmBar.Instance.UnitsBtn.transform.position;
		_pointerSprite.transform.parent = MainMenuBtmBar.Instance.UnitsBtn.transform;
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));
		
		while (!UnitsPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
		
		MainMenuBtmBar.Instance.UnitsBtn.transform.position = oldBtnPos;
		
		// The team setup button's local position is saved for restoring after the team panel
		// opens.
		Vector3 oldTeamSetupBtnLocalPos = UnitsPanel.Instance.TeamSetupBtn.transform.localPosition;
		oldBtnPos = UnitsPanel.Instance.TeamSetupBtn.transform.position;
		_pointerSprite.transform.parent = UnitsPanel.Instance.TeamSetupBtn.transform;
		UnitsPanel.Instance.TeamSetupBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(215,-150), UnitsPanel.Instance.TweenDuration));
		
		while (!TeamPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[2]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);
		
		_pointerSprite.gameObject.SetActive(false);
		
		
		UnitsPanel.Instance.TeamSetupBtn.transform.localPosition = oldTeamSetupBtnLocalPos;
		
		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Tap on the empty slot to place your new ^cff4fBattle Sphere^cffff there."));
		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));


		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		
		while(!Input.GetMouseButtonDown(0)) {
			yield return null;
		}
		
		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);
		
		// Team scrolling is locked while the pointer sits on the open slot of team item 0 and
		// unlocked once the inventory opens.
		TeamPanel.Instance.ScrollableArea.enabled = false;
		TeamPanel.Instance.ScrollItems [0].UnitIcons [openSlot].transform.position = new Vector3(TeamPanel.Instance.ScrollItems [0].UnitIcons [openSlot].transform.position.x, TeamPanel.Instance.ScrollItems [0].UnitIcons [openSlot].transform.position.y, _foregroundTransform.position.z);

		_pointerSprite.transform.parent = TeamPanel.Instance.ScrollItems [0].UnitIcons [openSlot].transform;
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), TeamPanel.Instance.TweenDuration));
		
		// Units are sorted with the TIME filter before the inventory opens for the slot.
		PersistentDataController.Instance.UserPref.InventoryFilter = InventoryFilterEnum.TIME;
		PersistentDataController.Instance.User.SortUnits ();
		
		while (!UnitsInventoryPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);
		TeamPanel.Instance.ScrollableArea.enabled = true;

		// Every icon of team item 0 goes back to local z -1, covering the lifted open slot.
		for (int i = 0; i < TeamPanel.Instance.ScrollItems [0].UnitIcons.Length; i++) {
			TeamPanel.Instance.ScrollItems [0].UnitIcons [i].transform.localPosition = new Vector3(TeamPanel.Instance.ScrollItems [0].UnitIcons [i].transform.localPosition.x, TeamPanel.Instance.ScrollItems [0].UnitIcons [i].transform.localPosition.y, -1f);
		}

		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitSetup (_foregroundTransform.position.z, _pointerSprite);

		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Now, select your new ^cff4fBattle Sphere^cffff."));
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(125,-145), UnitsInventoryPanel.Instance.TweenDuration));
		

		
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		// Returning to the team panel means a unit was chosen for the slot.
		while (!TeamPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		UnitsInventoryPanel.Instance.UnitSelectionGrid.TutorialUnitCleanUp ();

		// Setting this preference keeps Start's team branch from choosing this guide again.
		PersistentDataController.Instance.UserPref.WentThroughTeamEquipTutorial = true;

		_pointerSprite.transform.parent = transform;
		_pointerSprite.gameObject.SetActive(false);

		_titleTextMesh.text = "TEAM SETUP";
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Your team looks so much stronger now!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		// GetMouseButton is true while the button is held, so a press still held from skipping the
		// text passes immediately.
		while(!Input.GetMouseButton(0)) {
			yield return null;
		}

		// The quest guide runs as a plain coroutine on this component, not through _tutorialJob,
		// so this job finishes as soon as it is started.
		StartCoroutine(CollectAchievementTutorialCoroutine());

		
	}

	/// <summary>
	/// Quest guide: back to home if needed, quest board, lifetime achievements, claiming one
	/// completed entry, then marking the tutorial cleared.
	/// </summary>
	private IEnumerator CollectAchievementTutorialCoroutine() {
		
		InitialiseGraphics();

		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});
		GoSpline path1 = new GoSpline(new Vector3[]{new Vector3(-10, -10, 0), new Vector3(10, 10, 0)});

		Vector3 oldBtnPos;
		// When a non-stackable panel is open the player is first led to the home button, as in the
		// adventure guide.
		if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) {
			_tutorialSprite.SetSprite(_tutorialSpriteIds[2]);
			_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

			_titleTextMesh.text = "QUESTS";

			_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Let's go collect your reward for completing the tutorial!"));
			while(!_textAppearSlowlyJob.Completed) {
				yield return null;
			}
			// A short pause after typing, so the skip click that filled the text has time to be
			// released before the held-button check.
			yield return new WaitForSeconds(0.3f);

			while(!Input.GetMouseButton(0)) {
				yield return null;
			}

			Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
			yield return new WaitForSeconds(0.3f);
			
			_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 90);
			oldBtnPos = MainMenuBtmBar.Instance.HomeBtn.transform.position;
			_pointerSprite.transform.parent = MainMenuBtmBar.Instance.HomeBtn.transform;
			MainMenuBtmBar.Instance.HomeBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
			StartCoroutine(MovePointerToCoroutine(path1, new Vector2(160,220)));
			
			while (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) {
				yield return null;
			}
			
			_pointerSprite.gameObject.SetActive(false);
			_pointerSprite.transform.eulerAngles = new Vector3 (0, 0, 0);
			MainMenuBtmBar.Instance.HomeBtn.transform.position = oldBtnPos;

			Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		}

		// Animate in.
		AnimateIn();

		_tutorialSprite.SetSprite(_tutorialSpriteIds[2]);

		_titleTextMesh.text = "QUESTS";

		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Look at the ^cff4fQuest Board^cffff to review your progress and claim awesome rewards!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		while(!Input.GetMouseButton(0)) {
			yield return null;
		}
		
		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));
		yield return new WaitForSeconds(0.3f);

		// The quest button sits in the bottom bar's additional UI and is lifted to the dialog's
		// depth like the other targets.
		oldBtnPos = MainMenuBtmBar.Instance.AdditionalUI.QuestBtn.transform.position;
		_pointerSprite.transform.parent = MainMenuBtmBar.Instance.AdditionalUI.QuestBtn.transform;
		MainMenuBtmBar.Instance.AdditionalUI.QuestBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(110,-130)));
		
		while (!MissionPanel.Instance.IsShowing) {
			yield return null;
		}
		
		_pointerSprite.gameObject.SetActive(false);

		MainMenuBtmBar.Instance.AdditionalUI.QuestBtn.transform.position = oldBtnPos;

		oldBtnPos = MissionPanel.Instance.AchievementBtn.transform.position;
		_pointerSprite.transform.parent = MissionPanel.Instance.AchievementBtn.transform;
		MissionPanel.Instance.AchievementBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(200,-100)));

		// Waits until the mission panel switches to its lifetime list.
		while (MissionPanel.Instance.MissionListType != MissionPanel.MissionListDisplay.Lifetime) {
			yield return null;
		}

		// Only z is reset, so any x or y change made to the button in the meantime is kept.
		MissionPanel.Instance.AchievementBtn.transform.position = new Vector3(
			MissionPanel.Instance.AchievementBtn.transform.position.x,
			MissionPanel.Instance.AchievementBtn.transform.position.y,
			oldBtnPos.z);

		MissionPanelScrollItem missionItem = null;
		MissionData missionData = null;
		// Scans the rows on display for the first active one whose mission is complete and
		// unclaimed, and points at its collect button; if none qualifies, missionData stays null
		// and the claim wait below is skipped.
		for (int i = 0; i < MissionPanel.Instance.QuickScrollableArea.ScrollListDisplayCount; i++) {
			missionItem = MissionPanel.Instance.QuickScrollableArea.ScrollListItemInstances [i] as MissionPanelScrollItem;
			if (missionItem.gameObject.activeSelf && missionItem.AttachedMission.IsComplete && !missionItem.AttachedMission.Claimed) {
				missionData = missionItem.AttachedMission;

				Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
				_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);

				_titleTextMesh.text = "ACHIEVEMENTS";
				
				_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Looks like we're done with this one... ^cff4fClaim your reward^cffff!"));

					oldBtnPos = missionItem.CollectBtn.transform.position;
					_pointerSprite.transform.parent = missionItem.CollectBtn.transform;
					missionItem.CollectBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
					StartCoroutine(MovePointerToCoroutine(path, new Vector2(150,-100)));
					break;
			}
		}
		
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}
		
		// When such a mission was found, finishing depends on the player claiming it.
		while(missionData != null && !missionData.Claimed) {
			yield return null;
		}

		_pointerSprite.gameObject.SetActive(false);
		// Only restored when a row was found, because oldBtnPos then holds that row's collect
		// button position.
		if (missionData != null)
			missionItem.CollectBtn.transform.position = oldBtnPos;
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);
		
		_titleTextMesh.text = "GOOD LUCK";
		// The player's name is inserted into the closing line.
		_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Awesome, ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff! I am sure you'll do well at the ^cff4f496th games^cffff! Time for you to be off on your own... don't worry Ross and I will be around!"));
		while(!_textAppearSlowlyJob.Completed) {
			yield return null;
		}

		// Waits for the reward collection panel to close before the last click.
		while(PanelRewardCollection.Instance.IsShowing) {
			yield return null;
		}
		
		while(!Input.GetMouseButton(0)) {
			yield return null;
		}

		// Records completion with server time, saves and reports it, the same steps Start uses
		// when no guide applies.
		PersistentDataController.Instance.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
		PersistentDataController.Instance.SaveLocalData();
		UserUnitDataService.Instance.CompleteTutorial();

		AnimateOut(true);

	}

	/// <summary>
	/// Arena guide shown from level 6: points at the map's arena button and keeps the camera on it
	/// until the arena panel opens.
	/// </summary>
	private IEnumerator StartArenaTutorialCoroutine() {
		InitialiseGraphics();

		// Waits until the news panel timestamp and server time give the same quotient after
		// integer division by 86400.
		while(PersistentDataController.Instance.UserPref.NewsPanelLastViewTimestamp / 86400 != GeneralService.Instance.TryGetServerTime / 86400) {
			yield return null;
		}
		// Animate in.
		AnimateIn();
		
		GoSpline path = new GoSpline(new Vector3[]{new Vector3(-10, 10, 0), new Vector3(10, -10, 0)});

		_tutorialSprite.SetSprite(_tutorialSpriteIds[1]);
		_tutorialSprite.transform.localPosition = new Vector3(250,350, _tutorialSprite.transform.localPosition.z);

		_foregroundTransform.localScale = Vector3.zero;
		Go.to(_foregroundTransform, 0.5f, new TweenConfig().scale(Vector3.one));
		_pointerSprite.gameObject.SetActive(false);

		_titleTextMesh.text = "ARENA";

			// English gets a line with the player's name and level; every other language gets a
			// shorter line with the level.
			if(PersistentDataController.Instance.User.PreferredLanguage == Language.English) {
				_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Wow, " + PersistentDataController.Instance.User.Name + ", I've never seen anyone reach level " + PersistentDataController.Instance.User.Progression.CalculateCurLvl() + " so fast! You can now do battle in the 496th games' preparatory ^cff4fArena^cffff!"));
				while(!_textAppearSlowlyJob.Completed) {
					yield return null;
				}
			}
			else {
				_textAppearSlowlyJob = Job.Make (TextAppearSlowlyCoroutine("Congratulations on reaching Level " + PersistentDataController.Instance.User.Progression.CalculateCurLvl() + " and unlocking the Arena! Let's make you the best Battler in all of Spherea!"));
				while(!_textAppearSlowlyJob.Completed) {
					yield return null;
				}
			}
		
		// The UI camera is switched off and the pointer put on the AdventureMap layer, as in the
		// adventure guide; both are reverted after the arena opens.
		tk2dUICamera uiCamera = tk2dUIManager.Instance.Gettk2dUICameraForControl(_pointerSprite.gameObject);
		uiCamera.enabled = false;
		Vector3 oldBtnPos = AdventureMap.Instance._arenaBtn.transform.position;
		_pointerSprite.transform.parent = AdventureMap.Instance._arenaBtn.transform;
		_pointerSprite.gameObject.layer = LayerMask.NameToLayer ("AdventureMap");


		// The fader is moved under the arena button at local z 1 on the map layer, its renderer
		// hidden; its old local position is kept for putting it back under this panel.
		Vector3 oldBgPos = _backgroundFader.transform.localPosition;
		_backgroundFader.renderer.enabled = false;
		_backgroundFader.transform.parent = AdventureMap.Instance._arenaBtn.transform;
		_backgroundFader.transform.localPosition = new Vector3 (0f, 0f, 1f);
		_backgroundFader.gameObject.layer = LayerMask.NameToLayer ("AdventureMap");


		// The player sprite root goes 600 units toward negative z and is moved back by the same
		// amount at the end.
		Vector3 pos = AdventureMap.Instance.PlayerSpriteRootTransform.localPosition;
		pos.z -= 600f;
		AdventureMap.Instance.PlayerSpriteRootTransform.localPosition = pos;
		AdventureMap.Instance._arenaBtn.transform.position = new Vector3(oldBtnPos.x, oldBtnPos.y, _foregroundTransform.position.z);
		StartCoroutine(MovePointerToCoroutine(path, new Vector2(150,-150)));
		

		// Each frame the camera x differs from the button's x, it is panned to the button, 250
		// units below it, until the arena panel shows.
		while(!ArenaPanel.Instance.IsShowing) {
			if(CameraPinchZoom.Instance.transform.localPosition.x != oldBtnPos.x){
				CameraPinchZoom.Instance.PanTo (new Vector2(oldBtnPos.x, oldBtnPos.y - 250f), true);
			}
			yield return null;
		}

		Go.to(_foregroundTransform, 0.3f, new TweenConfig().scale(Vector3.zero));

		uiCamera.enabled = true;
		_pointerSprite.gameObject.SetActive(false);
		_pointerSprite.gameObject.layer = LayerMask.NameToLayer ("MyUI");
			_pointerSprite.transform.parent = transform;
		_backgroundFader.transform.parent = transform;
		_backgroundFader.transform.localPosition = oldBgPos;
		_backgroundFader.gameObject.layer = LayerMask.NameToLayer ("MyUI");
		AdventureMap.Instance._arenaBtn.transform.position = oldBtnPos;
		pos = AdventureMap.Instance.PlayerSpriteRootTransform.localPosition;
		pos.z += 600f;
		AdventureMap.Instance.PlayerSpriteRootTransform.localPosition = pos;
		// The preference is saved so Start does not choose the arena guide again.
		PersistentDataController.Instance.UserPref.WentThroughArenaTutorial = true;
		PersistentDataController.Instance.SaveLocalData ();
		
		AnimateOut (true);
	}
	#endregion
	#region Coroutines - Helper
	/// <summary>
	/// Types contentText into the content mesh at _charPerSec, releasing characters in frame-sized
	/// batches; a click shows the whole text at once.
	/// </summary>
	private IEnumerator TextAppearSlowlyCoroutine(string contentText) {
		_contentTextMesh.text = string.Empty;
		StringBuilder sb = new StringBuilder();
		// The 0.3 s pause before typing lets the dialog's scale tween play first.
		yield return new WaitForSeconds(0.3f);

		int i = 0;
		float printTimePassed = 0;
		int charsToPrint = 0;

		while(i < contentText.Length) {
			// Checked once per batch: a held button fills in the full text, waits 0.3 s and ends
			// the typing.
			if(Input.GetMouseButton(0)) {
				_contentTextMesh.text = contentText;
				yield return new WaitForSeconds(0.3f);
				break;
			}

				printTimePassed = 0f;
				charsToPrint = 0;

				// Unscaled time builds up until at least one character is due, so time scale
				// changes do not alter the speed; at 60 frames per second 0.0167 s × 40 = 0.67
				// rounds to 1 after one frame.
				while(charsToPrint < 1) {
					yield return null;
					printTimePassed += Time.unscaledDeltaTime;
					charsToPrint = Mathf.RoundToInt(printTimePassed * _charPerSec);
				}

				// The batch end is clamped to the text length; with i = 0 and one character due, j
				// = 1.
				int j = Mathf.Clamp(i + charsToPrint, 0, contentText.Length);
				while(i < j) {
					// A '^' moves the end five characters further, so the caret and the five
					// characters after it are appended in the same batch; "^cff4fA" with j = 1
					// becomes j = 6 and appends six characters.
					if(contentText[i] == '^'){
						j += 5;
					}
					j = Mathf.Clamp(j, 0, contentText.Length);
					sb.Append(contentText[i]);
					i++;
				}
		
				// The mesh receives the full prefix built so far, not just the new batch.
				_contentTextMesh.text = sb.ToString();
		}
	}

	/// <summary>
	/// Places the pointer at toPos in its current parent's local space, so callers re-parent the
	/// pointer first; it returns after one frame while the bounce keeps looping.
	/// </summary>
	private IEnumerator MovePointerToCoroutine(GoSpline path, Vector2 toPos, float duration = 0f) {
		// An active bounce is destroyed so moving the pointer never leaves two tweens driving it.
		if (_animatePtrTween != null && _animatePtrTween.state == TweenState.Running) {
			_animatePtrTween.destroy();
		}

		_pointerSprite.transform.localScale = Vector3.one;
		// z -20 keeps the pointer in front of its parent; scale is reset in case a previous tween
		// left it changed.
		_pointerSprite.transform.localPosition = new Vector3(toPos.x, toPos.y, -20);
		_pointerSprite.gameObject.SetActive(true);

		// Bounces by twice the spline's second node relative to the start, endlessly back and
		// forth; path gives an offset of (20, -20, 0).
		_animatePtrTween = Go.to(_pointerSprite.transform, 0.6f,
		      new TweenConfig().localPosition(path.nodes[1]*2f, true).setIterations(-1, LoopType.PingPong)); 
		yield return null;
	}

	#endregion
} // End of TutorialPanel

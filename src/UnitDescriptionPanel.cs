/*
 * Displays one unit's name, number, portrait, rarity stars and stats, followed by a vertical
 * scroll list of skill, status and blessing cards. Callers set DisplayMode and either
 * UserUnitToShow or UnitEntityToShow before AnimateIn, which wires handlers once and then fills
 * the view through UpdateUIUserUnit or UpdateUIUnitEntity. Both fill methods lay out cards
 * top-down with a running nextPosY, reuse pooled cards from GetScrollItemAtIdx, hide unused ones
 * and set the scroll content length. Lock toggle changes are tracked and sent through
 * UpdateTeamSetup when the panel animates out. UnitDescriptionPanelSkillNStatusScrollItem fills
 * one card and sizes its background to the description.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System;

public class UnitDescriptionPanel : NonStackablePanel<UnitDescriptionPanel>
{
	#region Inspector Property
	[SerializeField]
	tk2dSlicedSprite _nameBackingSlicedSprite;
	[SerializeField]
	tk2dTextMesh _nameTextMesh;
	[SerializeField]
	tk2dTextMesh _unitNumTextMesh;
	[SerializeField]
	tk2dUIToggleButton _lockToggle;
	[SerializeField]
	ParticleSystem _particleSys;
	
	
	[SerializeField]
	tk2dSprite _unitSprite;
	[SerializeField]
	tk2dSprite _unitSpriteShadow;
	
	[SerializeField]
	tk2dTextMesh _statsAugmentTypeTextMesh;
	
	[SerializeField]
	tk2dTextMesh _raceTextMesh;
	
	[SerializeField]
	GameObject[] _rarityStarsGO;
	
	[SerializeField]
	UnitStatsPane _statsPane;

	[SerializeField]
	tk2dUIScrollableArea _scrollableArea;
	[SerializeField]
	UnitDescriptionPanelSkillNStatusScrollItem _scrollItemTemplate;
	[SerializeField]
	tk2dTextMesh _scrollItemStatusesTitle;
	[SerializeField]
	tk2dTextMesh _scrollItemAttackTitle;
	[SerializeField]
	tk2dUIItem _shareBtn;
	#endregion

	/// <summary>
	/// ShowUserUnit and ShowVirtualUnit both render UserUnitToShow through UpdateUIUserUnit;
	/// ShowCoreGameUnit renders UnitEntityToShow through UpdateUIUnitEntity.
	/// </summary>
	public enum DisplayModeEnum
	{
		ShowUserUnit,
		ShowCoreGameUnit,
		ShowVirtualUnit
	}

	public DisplayModeEnum DisplayMode 
	{
		get; set;
	}
	public UnitEntity UnitEntityToShow 
	{
		get; set;
	}
	public UserUnitData UserUnitToShow 
	{
		get; set;
	}

	/// <summary>
	/// One-shot back target: HandleBackBtn animates this panel in and then clears the reference, so
	/// the next back press closes this panel instead.
	/// </summary>
	public PanelBase BackBtnPanelToCall
	{
		get;set;
	}

	public bool ShowShareBtn {
		// Assigning any value shows the share button; first initialisation and AnimateOut hide it.
		set {_shareBtn.gameObject.SetActive(true);}//default false
	}

	bool _isInitialised = false;
	/// <summary>
	/// Flips on every user toggle, so an even number of toggles leaves it false and no server
	/// update is sent; UpdateUIUserUnit resets it to false for each newly shown unit.
	/// </summary>
	bool _isLockToggledToUpdateServer;

	/// <summary>
	/// Card pool: slot 0 is the inspector template itself, later slots are clones made on demand.
	/// Cards are reused across displays, and each fill hides every slot past the last one it used.
	/// </summary>
	List<UnitDescriptionPanelSkillNStatusScrollItem> _scrollItems = new List<UnitDescriptionPanelSkillNStatusScrollItem>();
	
	#region Init and Destroy
	public override void AnimateIn (float offset = 0)
	{	
		// Base class animation runs first; the view is then filled for the current DisplayMode.
		base.AnimateIn (offset);
		
		// Runs only once, so handlers are not subscribed again on each AnimateIn.
		if (!_isInitialised)
		{
			_isInitialised = true;
			
			_backBtn.OnClick += HandleBackBtn;
			// A tap on the scroll background counts as a back press, but a drag does not. OnDown
			// records where the touch started, OnDownAndHold marks a drag once the touch has moved
			// more than 15 units (squared distance over 225), and OnUp goes back only if no drag
			// was marked. For example, moving 10 right and 10 up gives 200, so releasing still
			// goes back.
			_scrollableArea.backgroundUIItem.OnDown += delegate(){_scrollAreaDownPosition = tk2dUIManager.Instance.ResultTouch.position;_userScrollSoShouldNotClosePanel = false;};
			_scrollableArea.backgroundUIItem.OnDownAndHold += delegate() {	if ((tk2dUIManager.Instance.ResultTouch.position - _scrollAreaDownPosition).sqrMagnitude > 15 * 15) _userScrollSoShouldNotClosePanel = true; };
			_scrollableArea.backgroundUIItem.OnUp += delegate(){if (!_userScrollSoShouldNotClosePanel){HandleBackBtn();}};
			_lockToggle.OnToggle += (a) => {
				// The toggle is ignored while no user unit is shown, for example after AnimateOut
				// has cleared UserUnitToShow.
				if(UserUnitToShow==null)
				{
					return;
				}
				UserUnitToShow.Lock = _lockToggle.IsOn;
				_isLockToggledToUpdateServer = !_isLockToggledToUpdateServer; //this is to ensure we update the lock state of the server and not already so casue the update teamsetup to continuously being called if the player toggles the lock back and forth back to the int state - this is not the most elegant solution, but the easiest
			};
			_shareBtn.OnClick += HandleShareBtnOnClick;
			_shareBtn.gameObject.SetActive(false);
			
			
			// Slot 0 is the template itself, so the first card never needs a clone.
			_scrollItems.Add(_scrollItemTemplate);

			// Checked only on the first AnimateIn. UpdateUIUserUnit later sets the toggle's
			// visibility itself, but UpdateUIUnitEntity leaves it as it is.
			if(DisplayMode == DisplayModeEnum.ShowCoreGameUnit || DisplayMode == DisplayModeEnum.ShowVirtualUnit)
			{
				_lockToggle.gameObject.SetActive(false);
			}

			// A screen taller than 1.75 times its width, such as 1920 by 1080 (ratio about 1.78),
			// or the CoreGameScene level gets 250 more visible scroll length. This is applied once
			// because it sits inside the initialisation block.
			float screenRatioYtoX  = tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width;
			if(screenRatioYtoX>1.75f)
			{
				_scrollableArea.VisibleAreaLength+=250;
			}
			else if(Application.loadedLevelName.Equals("CoreGameScene"))
			{
				_scrollableArea.VisibleAreaLength+=250;
			}
		}
		// ShowVirtualUnit shares the user-unit path, so it also needs UserUnitToShow to be set.
		if(DisplayMode == DisplayModeEnum.ShowUserUnit || DisplayMode == DisplayModeEnum.ShowVirtualUnit)
		{
			UpdateUIUserUnit();
		}
		else
		{
			UpdateUIUnitEntity();
		}
		// Resets the list to its top for each newly shown unit without raising scroll events.
		_scrollableArea.SetScrollPercentWithoutEvent(0);		
		
		_particleSys.Play();
	}
	
	/// <summary>
	/// Shared by the back button and by taps on the scroll background.
	/// </summary>
	void HandleBackBtn()
	{
		if(BackBtnPanelToCall != null)
		{
			BackBtnPanelToCall.AnimateIn();
			BackBtnPanelToCall = null;
		}
		else
		{
			AnimateOut(true);
		}
	}
	
	bool _userScrollSoShouldNotClosePanel = false;
	
	public override void AnimateOut(bool setInactiveAfterAnimateOut)
	{
		// The team setup is pushed only when the lock state differs from the state at display
		// time, and this happens before UserUnitToShow is cleared below.
		if(_isLockToggledToUpdateServer)
		{
			SolvaraMonoSingleton<UserUnitDataService>.Instance.UpdateTeamSetup();
		}
		_shareBtn.gameObject.SetActive(false);
		_particleSys.Stop();
		// Clearing this makes the lock toggle handler ignore toggles until another unit is shown.
		UserUnitToShow = null;
		base.AnimateOut (setInactiveAfterAnimateOut);		
	}
	
	#endregion

	#region UpdateUINonPanelware
	
	Vector2 _scrollAreaDownPosition;

	void UpdateUIUserUnit()
	{
		// A MongoId that is null or at most one character long gets no lock toggle. Otherwise the
		// toggle shows the unit's Lock value.
		if(UserUnitToShow.MongoId==null || UserUnitToShow.MongoId.Length<=1)
		{
			_lockToggle.gameObject.SetActive(false);
		}
		else
		{
			_lockToggle.gameObject.SetActive(true);
			_lockToggle.IsOn = UserUnitToShow.Lock;
			// Cleared after IsOn is assigned, so if that assignment raises OnToggle it does not
			// count as a user change.
			_isLockToggledToUpdateServer = false;
		}

		UnitData unitData= SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(UserUnitToShow.UnitNum);
		
		_nameTextMesh.text = (unitData.Name == null)?string.Empty:unitData.Name;
		Vector2 bkSlicedSprDimension = _nameBackingSlicedSprite.dimensions;
		Vector3 textMeshPos = _nameTextMesh.transform.localPosition;
		// Name backing width is the text width plus 100, clamped to 300..900. For example, a
		// 150-wide name gives 250, which is raised to 300; a 500-wide name gives 600.
		bkSlicedSprDimension.x = Mathf.Clamp(_nameTextMesh.GetEstimatedMeshBoundsForString(_nameTextMesh.text).size.x+100,300,900);
		_nameBackingSlicedSprite.dimensions = bkSlicedSprDimension;
		_nameTextMesh.transform.localPosition = textMeshPos;

		_unitNumTextMesh.text = "NO. " + UserUnitToShow.UnitNum;
		
		tk2dSpriteCollectionData tk2dSpriteCollection = null;
		
		tk2dSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(UserUnitToShow.UnitNum);
		if(tk2dSpriteCollection!=null)
		{
			_unitSprite.gameObject.SetActive(true);
			// Within the portrait collection, the sprite is looked up by the unit number as text.
			_unitSprite.SetSprite(tk2dSpriteCollection,UserUnitToShow.UnitNum.ToString());
			_unitSpriteShadow.gameObject.SetActive(true);
			Vector3 unitSpriteShadowScale = _unitSpriteShadow.scale;
			// Scales the shadow so it is 1.2 times the portrait's width from index 1 of each
			// sprite's bounds data. For example, a 400-wide portrait and a 200-wide shadow sprite
			// give scale.x 2.4, so the shadow spans 480.
			unitSpriteShadowScale.x = _unitSprite.CurrentSprite.boundsData[1].x/_unitSpriteShadow.CurrentSprite.boundsData[1].x*1.2f;
			_unitSpriteShadow.scale = unitSpriteShadowScale;
			
		}
		else
		{
			_unitSprite.gameObject.SetActive(false);
			_unitSpriteShadow.gameObject.SetActive(false);
		}
		
		
		// Underscores in the attribute enum name are shown as spaces.
		_statsAugmentTypeTextMesh.text = UserUnitToShow.AttrType.ToString().Replace('_',' ');
		_raceTextMesh.text = unitData.Race;
		
		for(int iStar = 0 ; iStar < _rarityStarsGO.Length ; iStar++)
		{
			// Star i is shown when i is less than Rarity. Rarity 3 with five stars shows the first
			// three; any rarity at or above the star count shows them all.
			_rarityStarsGO[iStar].SetActive(iStar < unitData.Rarity);
		}
		
		_statsPane.UpdateUIWithAddition(unitData,UserUnitToShow,0,0,0,0,0);
		// The experience section is shown for user units; UpdateUIUnitEntity hides it.
		_statsPane.ExpRootNode.SetActive(true);				
		
		//Scrollable area
		
		bkSlicedSprDimension = _statsPane.BackgroundSlicedSprite.dimensions;
		// Stats background height is 225 plus the lore text height. A 90-tall lore gives 315, so
		// the first card starts 325 down.
		bkSlicedSprDimension.y = 225+_statsPane.LoreTextMesh.GetEstimatedMeshBoundsForString(_statsPane.LoreTextMesh.text).size.y;
		_statsPane.BackgroundSlicedSprite.dimensions = bkSlicedSprDimension;
		
		// Holds the index of the last pool slot used, with -1 meaning none yet; each card
		// increments it before fetching.
		int scrollItemNextAvailableSlot = -1;
		// nextPosY is the distance down from the top. Each card is placed at y = -nextPosY, and
		// nextPosY then grows by the card height plus a 10 gap: a 185-tall card starting at 325
		// moves the next card to 520.
		float nextPosY = _statsPane.BackgroundSlicedSprite.dimensions.y+10;
		// The status and attack titles belong only to UpdateUIUnitEntity's layout.
		_scrollItemStatusesTitle.gameObject.SetActive(false);
		_scrollItemAttackTitle.gameObject.SetActive(false);

		//UnitBase Ss
		if(unitData.SS.Length>1)
		{
			// A skill name of length 0 or 1 is treated as no skill, for both SS and FS.
			scrollItemNextAvailableSlot++;
			
			UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
			unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
			unitDescSkillNStatusScrollItem.UpdateUI(SkillType.ss,unitData.SS, UserUnitToShow.SSLvl);
			Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
			eP.y = -nextPosY;
			unitDescSkillNStatusScrollItem.transform.localPosition = eP;
			nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
		}
		//UnitBase Fs
		if(unitData.FS.Length>1)
		{
			scrollItemNextAvailableSlot++;
			
			UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
			unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
			unitDescSkillNStatusScrollItem.UpdateUI(SkillType.fs,unitData.FS, UserUnitToShow.FSLvl);
			Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
			eP.y = -nextPosY;
			unitDescSkillNStatusScrollItem.transform.localPosition = eP;
			nextPosY += unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
		}

		//UnitBase Ps
		for(int psId = 0; psId<3; psId++)
		{
			// Shows at most three passives, however many the data lists.
			if(psId<unitData.Passives.Length)
			{
				scrollItemNextAvailableSlot++;
				
				UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
				// UpdateUI returns false when the skill can't be loaded. The card is then hidden
				// and the slot index is stepped back, so the next card reuses that slot and no gap
				// is left.
				if(unitDescSkillNStatusScrollItem.UpdateUI(SkillType.ps,unitData.Passives[psId], UserUnitToShow.GetPSLvl(psId)))
				{
					unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
					Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
					eP.y = -nextPosY;
					unitDescSkillNStatusScrollItem.transform.localPosition = eP;
					
					nextPosY += unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
				}
				else
				{
					unitDescSkillNStatusScrollItem.gameObject.SetActive(false);
					scrollItemNextAvailableSlot--;
				}
			}
		}
		
		// The blessing card appears only when the four blessing counts sum above zero; that sum is
		// also shown as its level.
		int blessLevel = UserUnitToShow.HpBless + UserUnitToShow.AtkBless + UserUnitToShow.SpdBless + UserUnitToShow.RecBless;
		if(blessLevel > 0)
		{
			scrollItemNextAvailableSlot++;
			UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
			unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
			// isFirstElement is true once any line has been written, so newlines go only between
			// lines. With HpBless 0 and AtkBless 2 at a multiplier of 1.5, the text is just "ATK
			// +3"; "0.##" keeps at most two decimals and drops trailing zeros.
			bool isFirstElement = false;
			System.Text.StringBuilder bless = new StringBuilder(64);
			if(UserUnitToShow.HpBless > 0)
			{
				bless.Append("HP +"+(UserUnitToShow.HpBless * unitData.HPBlessMult).ToString("0.##"));
				isFirstElement = true;
			}
			if(UserUnitToShow.AtkBless > 0)
			{
				if(isFirstElement)
					bless.Append('\n');
				bless.Append("ATK +"+(UserUnitToShow.AtkBless* unitData.AtkBlessMult).ToString("0.##"));
				isFirstElement = true;
			}
			if(UserUnitToShow.SpdBless > 0)
			{
				if(isFirstElement)
					bless.Append('\n');
				bless.Append("SPD +"+(UserUnitToShow.SpdBless* unitData.SpdBlessMult).ToString("0.##"));
				isFirstElement = true;
			}
			if(UserUnitToShow.RecBless > 0)
			{
				if(isFirstElement)
					bless.Append('\n');
				
				bless.Append("REC +"+(UserUnitToShow.RecBless* unitData.RecBlessMult).ToString("0.##"));
				isFirstElement = true;
			}
			unitDescSkillNStatusScrollItem.UpdateUI("PASSIVE","Spark's Blessings",bless.ToString(),"LV",blessLevel.ToString());
			Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
			eP.y = -nextPosY;
			unitDescSkillNStatusScrollItem.transform.localPosition = eP;
			nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
		}

		// Hides pool cards left over from a previous unit that needed more cards.
		for(int iScrollItem = scrollItemNextAvailableSlot+1; iScrollItem < _scrollItems.Count;iScrollItem++)
		{
			_scrollItems[iScrollItem].gameObject.SetActive(false);
		}

		// Content length is the final nextPosY, including the last card's trailing 10 gap.
		_scrollableArea.ContentLength = nextPosY;
	}
	
	/// <summary>
	/// Fills the view from UnitEntityToShow: a section of active statuses, then an attack section
	/// whose cards depend on whether the entity is a creep with attack skills or is read as a user
	/// unit.
	/// </summary>
	void UpdateUIUnitEntity()
	{
		UnitData unitData= UnitEntityToShow.AssignedUnitData;
		
		_nameTextMesh.text = (unitData.Name == null)?string.Empty:unitData.Name;
		Vector2 bkSlicedSprDimension = _nameBackingSlicedSprite.dimensions;
		Vector3 textMeshPos = _nameTextMesh.transform.localPosition;
		bkSlicedSprDimension.x = Mathf.Clamp(_nameTextMesh.GetEstimatedMeshBoundsForString(_nameTextMesh.text).size.x+100,300,900);
		_nameBackingSlicedSprite.dimensions = bkSlicedSprDimension;
		_nameTextMesh.transform.localPosition = textMeshPos;
		
		_unitNumTextMesh.text = "NO. " + UnitEntityToShow.AssignedUnitData.Id;
		
		tk2dSpriteCollectionData tk2dSpriteCollection = null;
		
		tk2dSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(unitData.Id);
		if(tk2dSpriteCollection!=null)
		{
			_unitSprite.gameObject.SetActive(true);
			_unitSprite.SetSprite(tk2dSpriteCollection,unitData.Id.ToString());
			_unitSpriteShadow.gameObject.SetActive(true);
			Vector3 unitSpriteShadowScale = _unitSpriteShadow.scale;
			// This path sizes the shadow from untrimmed bounds, while the user-unit path uses
			// trimmed bounds.
			unitSpriteShadowScale.x = _unitSprite.CurrentSprite.untrimmedBoundsData[1].x/_unitSpriteShadow.CurrentSprite.untrimmedBoundsData[1].x*1.2f;
			_unitSpriteShadow.scale = unitSpriteShadowScale;
		}
		else
		{
			_unitSprite.gameObject.SetActive(false);
			_unitSpriteShadow.gameObject.SetActive(false);
		}
		
		_raceTextMesh.text = unitData.Race;
		
		for(int iStar = 0 ; iStar < _rarityStarsGO.Length ; iStar++)
		{
			_rarityStarsGO[iStar].SetActive(iStar < unitData.Rarity);
		}
		
		// Entity view hides experience and lore and uses a fixed 200-tall stats background, so the
		// first section starts 210 down.
		_statsPane.ExpRootNode.SetActive(false);
		_statsPane.LoreTextMesh.gameObject.SetActive(false);
		
		//Scrollable area
		
		bkSlicedSprDimension = _statsPane.BackgroundSlicedSprite.dimensions;
		bkSlicedSprDimension.y = 200;
		_statsPane.BackgroundSlicedSprite.dimensions = bkSlicedSprDimension;
		
		int scrollItemNextAvailableSlot = -1;
		float nextPosY = _statsPane.BackgroundSlicedSprite.dimensions.y+10;


		//Statuses
		if(UnitEntityToShow.StatusControl.Statuses.Count>0)
		{
			// The statuses title takes 70 units, then one card follows for each current status, in
			// list order.
			_scrollItemStatusesTitle.gameObject.SetActive(true);
			Vector3 scrollItemStatusesTitlePos = _scrollItemStatusesTitle.transform.localPosition;
			scrollItemStatusesTitlePos.y = -nextPosY; 
			_scrollItemStatusesTitle.transform.localPosition = scrollItemStatusesTitlePos;
			nextPosY+= 70; //Title Height

			for(int buffId = 0 ; buffId < UnitEntityToShow.StatusControl.Statuses.Count;buffId++)
			{
				scrollItemNextAvailableSlot++;

				UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
				unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
				unitDescSkillNStatusScrollItem.UpdateUI(UnitEntityToShow.StatusControl.Statuses[buffId]);
				Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
				eP.y = -nextPosY;
				unitDescSkillNStatusScrollItem.transform.localPosition = eP;
				
				nextPosY+=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
			}
		}
		else
		{
			_scrollItemStatusesTitle.gameObject.SetActive(false);
		}

		//Attack
		_scrollItemAttackTitle.gameObject.SetActive(true);
		// The attack title is always shown, placed after any statuses.
		Vector3 scrollItemAttackTitlePos = _scrollItemAttackTitle.transform.localPosition;
		scrollItemAttackTitlePos.y = -nextPosY; 
		_scrollItemAttackTitle.transform.localPosition = scrollItemAttackTitlePos;
		nextPosY+= 70; //Title Height

		// The creep branch needs a CreepUnit with non-null FSSkills; any other entity falls to the
		// branch below, which reads it as a UserUnit.
		CreepUnit creepUnitEntity = UnitEntityToShow as CreepUnit;

		if(creepUnitEntity!=null && creepUnitEntity.FSSkills!=null) //CreepUnit
		{
			_statsAugmentTypeTextMesh.text = "???";
			_statsPane.UpdateUI(UnitEntityToShow);

			if(creepUnitEntity.FSSkills!=null)
			{
				for(int iSkill = 0 ; iSkill < creepUnitEntity.FSSkills.Length;iSkill++)
				{
					scrollItemNextAvailableSlot++;
					
					UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
					unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
					// Labels are 1-based ("ATTACK 1" for index 0). The level comes from the creep
					// data's FS at the same index and the value column shows that skill's
					// cooldown, so FSSkills, FS and AttackSkillsCooldown must line up by index.
					unitDescSkillNStatusScrollItem.UpdateUI("ATTACK "+(iSkill+1),creepUnitEntity.FSSkills[iSkill], creepUnitEntity.AssignedCreepUnitData.FS[iSkill].Lvl, creepUnitEntity.AttackSkillsCooldown[iSkill]);
					Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
					eP.y = -nextPosY;
					unitDescSkillNStatusScrollItem.transform.localPosition = eP;
					nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
				}
			}

			if(creepUnitEntity.AssignedCreepUnitData.Passives!=null)
			{
				//PassiveSkill
				for(int iPassiveSkill = 0 ; iPassiveSkill < creepUnitEntity.AssignedCreepUnitData.Passives.Length;iPassiveSkill++)
				{
					scrollItemNextAvailableSlot++;
					
					UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
					unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
					// A passive that fails to load is hidden and its slot is reused, as in
					// UpdateUIUserUnit.
					if(unitDescSkillNStatusScrollItem.UpdateUI(SkillType.ps, creepUnitEntity.AssignedCreepUnitData.Passives[iPassiveSkill].Name, creepUnitEntity.AssignedCreepUnitData.Passives[iPassiveSkill].Lvl))
					{
						Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
						eP.y = -nextPosY;
						unitDescSkillNStatusScrollItem.transform.localPosition = eP;
						
						nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
					}
					else
					{
						unitDescSkillNStatusScrollItem.gameObject.SetActive(false);
						scrollItemNextAvailableSlot--;
					}
				}
			}
		}
		else //UserUnit
		{
			UserUnit userUnitEntity = UnitEntityToShow as UserUnit;

			_statsAugmentTypeTextMesh.text = userUnitEntity.AssignedUserUnitData.AttrType.ToString();
			_statsPane.UpdateUI(userUnitEntity);

			//Unit Ss
			if(unitData.SS.Length>1)
			{
				scrollItemNextAvailableSlot++;
				
				UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
				unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
				unitDescSkillNStatusScrollItem.UpdateUI(SkillType.ss,unitData.SS, userUnitEntity.AssignedUserUnitData.SSLvl);
				Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
				eP.y = -nextPosY;
				unitDescSkillNStatusScrollItem.transform.localPosition = eP;
				nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
			}
			//Unit Fs
			if(unitData.FS.Length>1)
			{
				scrollItemNextAvailableSlot++;
				
				UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
				unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
				unitDescSkillNStatusScrollItem.UpdateUI(SkillType.fs,unitData.FS, userUnitEntity.AssignedUserUnitData.FSLvl);
				Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
				eP.y = -nextPosY;
				unitDescSkillNStatusScrollItem.transform.localPosition = eP;
				nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
			}


			//Unit Ps
			for(int psId = 0; psId<3; psId++)
			{
				if(psId<unitData.Passives.Length)
				{
					scrollItemNextAvailableSlot++;
					
					UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
					unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
					unitDescSkillNStatusScrollItem.UpdateUI(SkillType.ps, unitData.Passives[psId], userUnitEntity.AssignedUserUnitData.GetPSLvl(psId));
					Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
					eP.y = -nextPosY;
					unitDescSkillNStatusScrollItem.transform.localPosition = eP;
					
					nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
				}
			}

			UserUnitData userUnit = userUnitEntity.AssignedUserUnitData;
			int blessLevel = userUnit.HpBless + userUnit.AtkBless + userUnit.SpdBless + userUnit.RecBless;
			if(blessLevel > 0)
			{
				scrollItemNextAvailableSlot++;
				
				UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = GetScrollItemAtIdx(scrollItemNextAvailableSlot);
				unitDescSkillNStatusScrollItem.gameObject.SetActive(true);
				StringBuilder bless = new StringBuilder(64);
				// Unlike the user-unit path, all four stats go on one space-separated line, even
				// at zero, using default number formatting.
				bless.Append("HP +"+userUnit.HpBless * unitData.HPBlessMult);
				bless.Append(" ATK +"+userUnit.AtkBless* unitData.AtkBlessMult);
				bless.Append(" SPD +"+userUnit.SpdBless* unitData.SpdBlessMult);
				bless.Append(" REC +"+userUnit.RecBless * unitData.RecBlessMult);
				// The type label is "PASSIVE" followed by the passive count, for example
				// "PASSIVE3".
				unitDescSkillNStatusScrollItem.UpdateUI("PASSIVE"+unitData.Passives.Length,"Spark's Blessings",bless.ToString(),"LV",blessLevel.ToString());
				Vector3 eP = unitDescSkillNStatusScrollItem.transform.localPosition;
				eP.y = -nextPosY;
				unitDescSkillNStatusScrollItem.transform.localPosition = eP;
				nextPosY +=unitDescSkillNStatusScrollItem.Background.dimensions.y+10;
			}

		}
		
		for(int iScrollItem = scrollItemNextAvailableSlot+1; iScrollItem < _scrollItems.Count;iScrollItem++)
		{
			_scrollItems[iScrollItem].gameObject.SetActive(false);
		}
		
		_scrollableArea.ContentLength = nextPosY;
	}

	#endregion


	/// <summary>
	/// Grows the pool by cloning the template under the same parent at the template's position
	/// until idx exists, then returns that slot; idx must be zero or more. Callers set each clone's
	/// y afterwards.
	/// </summary>
	UnitDescriptionPanelSkillNStatusScrollItem GetScrollItemAtIdx(int idx)
	{
		while(idx >= _scrollItems.Count)
		{
			UnitDescriptionPanelSkillNStatusScrollItem unitDescSkillNStatusScrollItem = Instantiate(_scrollItemTemplate,_scrollItemTemplate.transform.position,Quaternion.identity) as UnitDescriptionPanelSkillNStatusScrollItem;
			unitDescSkillNStatusScrollItem.transform.parent = _scrollItemTemplate.transform.parent; 
			_scrollItems.Add(unitDescSkillNStatusScrollItem);
		}
		
		return _scrollItems[idx];
	}


	void HandleShareBtnOnClick ()
	{
		SolvaraMonoSingleton<SolvaraFacebook>.Instance.ShareScreenshot();
	}
}

/// <summary>
/// One card in the description list. Every UpdateUI overload ends in the five-string overload,
/// which sets the texts and resizes the background.
/// </summary>
public class UnitDescriptionPanelSkillNStatusScrollItem : SolvaraMonoBehaviour
{
	#region Inspector Property
	[SerializeField]
	tk2dSlicedSprite _background;
	[SerializeField]
	tk2dTextMesh _skillTypeTextMesh;
	[SerializeField]
	tk2dTextMesh _skillNameTextMesh;
	[SerializeField]
	tk2dTextMesh _durationOrSkillLevelTitleTextMesh;
	[SerializeField]
	tk2dTextMesh _durationOrSkillLevelTextMesh;
	[SerializeField]
	tk2dTextMesh _descriptionTextMesh;
	#endregion
	
	public tk2dSlicedSprite Background
	{
		get { return _background;}
	}
	
	#region UpdateUI

	/// <summary>
	/// Loads the skill by type and name and returns false when it can't be loaded, which tells the
	/// caller to hide the card. The type label is split over two lines and stays empty for any
	/// other skill type.
	/// </summary>
	public bool UpdateUI(SkillType skillType, string skillName, int lvl)
	{
		SkillBase skill = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(skillType, skillName) as SkillBase;
		if(!skill)
		{
			return false;
		}
		
		string skillTypeStr = string.Empty;
		if(skillType == SkillType.ss)
			skillTypeStr = "ACTIVE\nSKILL";
		else if(skillType == SkillType.fs)
			skillTypeStr = "SUPPORT\nSKILL";
		else if(skillType == SkillType.ps)
			skillTypeStr = "PASSIVE\nSKILL";
		
		return UpdateUI(skillTypeStr,skill,lvl);
	}

	/// <summary>
	/// Special skills get their cooldown appended to the description. A null skill still fills the
	/// card with an empty name and description and returns true.
	/// </summary>
	public bool UpdateUI(string skillType, SkillBase skill, int lvl)
	{
		if(skill)
		{
			SpecialSkillBase skillB =  skill as SpecialSkillBase;
			string description;
			if(skillB)
			{
				description = skill.GetDescription(lvl)+" (CD: "+ skillB.Cooldown+")";
			}
			else
			{
				description = skill.GetDescription(lvl);
			}

			return UpdateUI(skillType, skill.name, description,"Lv",lvl.ToString());
		}
		else
		{
			return UpdateUI(skillType, string.Empty,string.Empty,"LV",lvl.ToString());
		}
	}
	/// <summary>
	/// The value column shows the given cooldown under "TURN" instead of a level.
	/// </summary>
	public bool UpdateUI(string skillType, SkillBase skill, int lvl, int cooldown)
	{
		if(skill)
		{
			return UpdateUI(skillType, skill.name, skill.GetDescription(lvl),"TURN",cooldown.ToString());
		}
		else
		{
			return UpdateUI(skillType, string.Empty,string.Empty,"TURN",cooldown.ToString());
		}
	}

	public bool UpdateUI(StatusData status)
	{
		string remaining = string.Empty;
		// A negative Remaining shows as "INF"; 0 shows as "0". The type label is the upper-cased
		// buff type over "STATUS".
		if(status.Remaining >= 0)
		{
			remaining = status.Remaining.ToString();
		}
		else
		{
			remaining = "INF";
		}
		return UpdateUI(status.BuffType.ToString().ToUpper()+"\nSTATUS",status.Name,status.Description,"TURN",remaining);
	}

	public bool UpdateUI(string skillTypeName,string skillName, string description,string levelTitle, string levelValue)
	{
		_skillTypeTextMesh.text = skillTypeName;
		_skillNameTextMesh.text = skillName;
		_durationOrSkillLevelTitleTextMesh.text = levelTitle;
		_durationOrSkillLevelTextMesh.text = levelValue;
		_descriptionTextMesh.text = description;
		
		Vector2 bkSlicedSprDimension = _background.dimensions;
		// Background height is 85 plus the description height: a 100-tall description gives 185.
		// This overload always returns true, so false comes only from the skill-loading overload.
		bkSlicedSprDimension.y = 85+_descriptionTextMesh.GetEstimatedMeshBoundsForString(_descriptionTextMesh.text).size.y;
		_background.dimensions = bkSlicedSprDimension;
		return true;
	}
	#endregion
}

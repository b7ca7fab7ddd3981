/*
 * Runs the map's mail and mission buttons and three hotkeys that move the player to a map node and
 * then open a panel. Initialise wires the click handlers, paints both badges once and subscribes
 * to mail and mission service events. Each event later repaints the matching badge. OnDestroy
 * destroys any looping tweens and detaches the subscriptions.
 */
using UnityEngine;

using System.Collections.Generic;

public class AdventureMapAdditionalUI : SolvaraMonoBehaviour
{

	[SerializeField]
	tk2dUIItem _mailBtn;
	[SerializeField]
	GameObject _mailCountNode;
	[SerializeField]
	tk2dTextMesh _mailCountTextMesh;

	[SerializeField]
	tk2dUIItem _missionBtn;
	[SerializeField]
	GameObject _missionCountNode;
	[SerializeField]
	tk2dTextMesh _missionCountTextMesh;
	[SerializeField]
	tk2dTextMesh _missionEventTextMesh;
	
	[SerializeField]
	tk2dUIItem _coOpHotkey;
	[SerializeField]
	tk2dUIItem _eventsHotkey;
	[SerializeField]
	tk2dUIItem _arenasHotkey;

	/// <summary>
	/// Handles to endless punch tweens; a non-null value means the punch is already running, which
	/// keeps repeated updates from starting a second one.
	/// </summary>
	Tween _mailBtnPunchTween;
	Tween _missionBtnPunchTween;
	Tween _eventMissionTextPunchTween;

	public tk2dUIItem QuestBtn{
		get{
			return _missionBtn; 
		}
	}
	/// <summary>
	/// Handlers are added with +=, so every call adds one more subscription of each.
	/// </summary>
	public void Initialise()
	{
		this._mailBtn.OnClick += () => { 
			// Clicks are ignored while a non-stackable panel is showing or the first panel stack
			// holds anything, so mail opens only when both are empty.
			if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
			if ( StackablePanelStacks.Stacks[0] != null ) { return; }
			MailPanel.Instance.AnimateIn(0); 
		};
		this._missionBtn.OnClick += () => { 
			// Only the non-stackable panel is checked here, not the panel stacks.
			if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
			MissionPanel.Instance.AnimateIn(0); 
		};

		this._coOpHotkey.OnClick += () =>
		{
			if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
			if ( StackablePanelStacks.Stacks[0] != null ) { return; }
			// The panel is not opened directly; its AnimateIn call is handed to
			// HandlePlayerMoveToNode as a callback, together with the node's world and chapter
			// ids.
			AdventureMap.Instance.HandlePlayerMoveToNode( -1, 0, () => { CoOpPanel.Instance.AnimateIn(0); } );
		};
		this._eventsHotkey.OnClick += () =>
		{
			if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
			if ( StackablePanelStacks.Stacks[0] != null ) { return; }
			AdventureMap.Instance.HandlePlayerMoveToNode( 0, 100001, () => 
			{
				// Stays null if no world has Id 0, and the panel then receives a null
				// SelectedWorld.
				WorldData adventureWorld = null;
				for ( int i = 0; i < PersistentDataController.Instance.Worlds.Length; i++ ) {
					if ( PersistentDataController.Instance.Worlds[i].Id == 0 ) {
						adventureWorld = PersistentDataController.Instance.Worlds[i];
						break;
					}
				}
				AdventurePanel.Instance.SelectedWorld = adventureWorld;
				// A null chapter plus the event button's min and max chapter ids are the same
				// values the event button itself passes to the panel on click.
				AdventurePanel.Instance.SelectedChapter = null;
				AdventurePanel.Instance.MinChapterIdsToList = AdventureMap.Instance.EventBtn.MinChapterIdsToList;
				AdventurePanel.Instance.MaxChapterIdsToList = AdventureMap.Instance.EventBtn.MaxChapterIdsToList;
				AdventurePanel.Instance.AnimateIn(0);
			} );
		};
		this._arenasHotkey.OnClick += () =>
		{
			if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
			// A computed level of 5 shows the dialog and stops; 6 or higher moves to the arena
			// node. This hotkey does not check the panel stacks.
			if ( PersistentDataController.Instance.User.Progression.CalculateCurLvl() < 6 ) {
				DialogPanel.Instance.UpdatePanel("Arena", "You need to be level 6 before you can enter the Arena.", "OK", null, true, false);
				DialogPanel.Instance.AnimateIn();
			} else {
				AdventureMap.Instance.HandlePlayerMoveToNode( -2, 0, () => { ArenaPanel.Instance.AnimateIn(0); } );
			}
		};

		//bind to mailbox event
		UpdateMailCount();
		UpdateMissionCount();

		MailService.Instance.OnMailboxChangeComplete += this.HandleOnMailboxChangeComplete;
		MailService.Instance.OnMailAcceptComplete += this.HandleOnMailboxChangeComplete;
		MissionService.Instance.OnMissionListUpdateComplete += this.HandleOnMissionListUpdateComplete;
	}

	void OnDestroy()
	{
		if ( _eventMissionTextPunchTween != null ) { _eventMissionTextPunchTween.destroy(); }
		if ( _missionBtnPunchTween != null ) { _missionBtnPunchTween.destroy(); }
		if ( _mailBtnPunchTween != null ) { _mailBtnPunchTween.destroy(); }
		// Each service is checked through Reference before Instance is used, so teardown skips a
		// service whose Reference is already null.
		if ( MailService.Reference != null )
		{
			MailService.Instance.OnMailboxChangeComplete -= this.HandleOnMailboxChangeComplete;
			MailService.Instance.OnMailAcceptComplete -= this.HandleOnMailboxChangeComplete;
		}
		if ( MissionService.Reference != null )
		{
			MissionService.Instance.OnMissionListUpdateComplete -= this.HandleOnMissionListUpdateComplete;
		}
	}

	/// <summary>
	/// The success flag and rewards are ignored; the badge is recomputed from the current mail list
	/// either way.
	/// </summary>
	void HandleOnMailboxChangeComplete(bool success, List<RewardData> rewards)
	{
		UpdateMailCount();
	}

	void HandleOnMissionListUpdateComplete(bool success, List<RewardData> rewards)
	{
		UpdateMissionCount();
	}

	void UpdateMailCount()
	{
		if ( MailService.Instance.MailList.Count > 0 )
		{
			this._mailCountNode.SetActive(true);
			this._mailCountTextMesh.text = MailService.Instance.MailList.Count.ToString();
			// The tween is started once; later updates while mail remains only refresh the number.
			if ( this._mailBtnPunchTween == null )
			{
				this._mailBtnPunchTween = Go.to(this._mailBtn.transform, 1.5f, new TweenConfig().localRotation(new Vector3(0f, 0f, 5f), false ).setEaseType( EaseType.Punch ).setIterations(-1));
			}
		}
		else
		{
			// Completing before destroying ends the punch, and clearing the field lets the next
			// non-empty update start a fresh tween.
			if ( this._mailBtnPunchTween != null )
			{
				this._mailBtnPunchTween.complete();
				this._mailBtnPunchTween.destroy();
				this._mailBtnPunchTween = null;
			}
			this._mailCountNode.SetActive(false);
		}
	}

	public void UpdateMissionCount()
	{
		int unclaimedMissions = 0;
		int completedMissions = 0;
		
		// Only completed, unclaimed missions feed the badge. Example: daily missions that are
		// incomplete, complete-unclaimed and claimed, plus one unclaimed lifetime completion, show
		// 2.
		for ( int i = 0; i < PersistentDataController.Instance.User.DailyMissions.Count; i++ )
		{
			if ( !PersistentDataController.Instance.User.DailyMissions[i].IsComplete )
			{
				unclaimedMissions++;
				continue;
			}
			if ( !PersistentDataController.Instance.User.DailyMissions[i].Claimed )
			{
				completedMissions++;
			}
		}
		
		// EventMissions may be null; the check in the loop condition skips it then.
		for ( int i = 0; PersistentDataController.Instance.User.EventMissions != null && i < PersistentDataController.Instance.User.EventMissions.Count; i++ )
		{
			if ( PersistentDataController.Instance.User.EventMissions[i].IsComplete && !PersistentDataController.Instance.User.EventMissions[i].Claimed )
			{
				completedMissions++;
				continue;
			}
		}
		
		for ( int i = 0; i < PersistentDataController.Instance.User.LifetimeMissions.Count; i++ )
		{
			if ( PersistentDataController.Instance.User.LifetimeMissions[i].IsComplete && !PersistentDataController.Instance.User.LifetimeMissions[i].Claimed ) {
				completedMissions++;
				continue;
			}
		}
		
		// The event label depends only on whether any event missions exist, not on their state.
		if ( PersistentDataController.Instance.User.EventMissions != null && PersistentDataController.Instance.User.EventMissions.Count > 0 ) {
			this._missionEventTextMesh.gameObject.SetActive(true);
			if ( this._eventMissionTextPunchTween == null ) {
				this._eventMissionTextPunchTween = Go.to( this._missionEventTextMesh, 1, new TweenConfig().addTweenProperty (new SolvaraGoKitTk2dTextMeshScaleTweenProperty (new Vector3 (1f, 1f, 1f), false)).setEaseType (EaseType.Punch).setIterations (-1));
			}
		} else {
			this._missionEventTextMesh.gameObject.SetActive(false);
			if ( this._eventMissionTextPunchTween != null ) {
				this._eventMissionTextPunchTween.destroy();
				this._eventMissionTextPunchTween = null;
			}
		}
		
		if ( completedMissions > 0 )
		{
			this._missionCountNode.SetActive(true);
			this._missionCountTextMesh.text = completedMissions.ToString();
			if ( this._missionBtnPunchTween == null )
			{
				// Rotation is reset before the punch starts and after it is destroyed, so the
				// button rests upright.
				this._missionBtn.transform.localRotation = Quaternion.identity;
				this._missionBtnPunchTween = Go.to(this._missionBtn.transform, 1.5f, new TweenConfig().localRotation(new Vector3(0f, 0f, 5f), false ).setEaseType( EaseType.Punch ).setIterations(-1));
			}
		}
		else
		{
			if ( this._missionBtnPunchTween != null )
			{
				this._missionBtnPunchTween.destroy();
				this._missionBtnPunchTween = null;
				this._missionBtn.transform.localRotation = Quaternion.identity;
			}
			this._missionCountNode.SetActive(false);
		}
	}
}

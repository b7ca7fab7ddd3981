/*
 * Shows a map button for a range of chapters in world 0 and opens the adventure panel on that
 * range. Start waits for persistent data and hides the button when nothing in range is unlocked,
 * unless ShowEvenIfNoOpenStages is set. It marks the button when a chapter in range is open, then
 * hooks the click and starts a randomly offset bounce.
 */
using UnityEngine;

using System.Collections;

[SelectionBase]
public class AdventureMapEventBtn : SolvaraMonoBehaviour
{	
	public Animation AnimationComp;
	public tk2dUIItem UIItem;
	public tk2dSprite IconSprite;
	public tk2dTextMesh TextMesh;
	public tk2dTextMesh ModeTitle;
	public GameObject ModeTitleGO;
	public GameObject OutstandingStageNotificationGO;
	public Transform OutstandingStageNotificationTransform;
	public tk2dSprite OutstandingStageSprite;
	
	public string CustomTitle;
	/// <summary>
	/// Inclusive bounds on chapter ids; the minimum is also the chapter id used when moving the
	/// player.
	/// </summary>
	public int MinChapterIdsToList;
	public int MaxChapterIdsToList;
	public bool ShowEvenIfNoOpenStages;

	WorldData _world;

	static int _exclaimationIconSpriteId = -1;
	
	IEnumerator Start()
	{
		// Polls once per frame until the data is ready.
		while ( !PersistentDataController.Instance.IsInitialised ) { yield return null; }
		
		for ( int i = 0; i < PersistentDataController.Instance.Worlds.Length; i++ )
		{
			if ( PersistentDataController.Instance.Worlds[i].Id == 0 )
			{
				this._world = PersistentDataController.Instance.Worlds[i];
				break;
			}
		}
		if ( !this.ShowEvenIfNoOpenStages )
		{
			if ( this._world == null || !this.HasRequirements() )
			{
				// Deactivating does not end this pass; there is no yield after it, so the rest of
				// Start still runs this frame.
				this.gameObject.SetActive(false);
			}
		}
		if ( this.HasOpenStage() ) {
			this.AnimateHasOutstandingStage();
		}
		
		this.UIItem.OnClick += this.HandleOnClick;
		
		AnimationState animStateToUse = this.AnimationComp["MapIconBounce"];
		animStateToUse.time = Random.Range(0.0f, animStateToUse.length);
		this.AnimationComp.Play();
	}
	
	bool HasOpenStage()
	{
		// The first in-range chapter with an open cycle decides the result. Example with range 10
		// to 20: if chapter 12 is open and limited, and its started timer has 0 seconds left, this
		// returns false without looking at chapter 15.
		for ( int i = 0; i < this._world.Chapters.Length; i++ )
		{
			if ( this.MinChapterIdsToList <= this._world.Chapters[i].Id && this._world.Chapters[i].Id <= this.MaxChapterIdsToList )
			{
				ChapterData chapter = this._world.Chapters[i];
				
				if ( StageDataUtility.IsChapterCycleOpen(chapter) )
				{
					if ( chapter.IsLimitedTime )
					{
						bool hasTimerStarted;
						bool isTimerUp;
						int remainingSeconds;
						StageDataUtility.ProcessTimeLimitedEvent( this._world, chapter, out hasTimerStarted, out isTimerUp, out remainingSeconds );
						// A limited-time chapter counts as open unless its timer has started with no
						// time left.
						if ( !hasTimerStarted || (hasTimerStarted && remainingSeconds > 0) )
						{
							return true;
						}
						return false;
					}
					return true;
				}
			}
		}
		
		return false;
	}

	bool HasRequirements()
	{
		for ( int i = 0; i < this._world.Chapters.Length; i++ )
		{
			if ( this.MinChapterIdsToList <= this._world.Chapters[i].Id && this._world.Chapters[i].Id <= this.MaxChapterIdsToList )
			{
				ChapterData chapter = this._world.Chapters[i];
				// Returns true as soon as any in-range chapter has stages and its first stage's
				// requirements are cleared.
				if ( chapter.Stages.Length > 0 && StageDataUtility.IsRequirementCleared(chapter.Stages[0].Requirements, 0) )
				{
					return true;
				}
			}
		}
		
		return false;
	}
	
	void HandleOnClick()
	{
		if ( NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null ) { return; }
		if ( StackablePanelStacks.Stacks[0] != null ) { return; }
		AdventureMap.Instance.HandlePlayerMoveToNode( 0, this.MinChapterIdsToList, () =>
		{
			AdventurePanel.Instance.MinChapterIdsToList = this.MinChapterIdsToList;
			AdventurePanel.Instance.MaxChapterIdsToList = this.MaxChapterIdsToList;
			AdventurePanel.Instance.CustomTitle = this.CustomTitle;
			AdventurePanel.Instance.SelectedWorld = this._world;
			// The panel receives a null chapter along with the copied range and title.
			AdventurePanel.Instance.SelectedChapter = null;
			AdventurePanel.Instance.AnimateIn(0f);
		} );
	}
	
	void AnimateHasOutstandingStage()
	{
		this.OutstandingStageNotificationGO.SetActive(true);
		Go.to(this.OutstandingStageNotificationTransform, 2f, new TweenConfig().localRotation(new Vector3(0f, 0f, 10f), false ).setEaseType( EaseType.Punch ).setIterations(-1));
		// Uses its own cached id, separate from the chapter buttons' cache, and always switches to
		// the exclamation sprite.
		if ( _exclaimationIconSpriteId < 0 ) {
			_exclaimationIconSpriteId = this.OutstandingStageSprite.GetSpriteIdByName("speechBubbleIconExclaimation");
		}
		this.OutstandingStageSprite.SetSprite(_exclaimationIconSpriteId);
	}
}

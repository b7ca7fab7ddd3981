/*
 * Shows one chapter on the map, hidden unless the chapter's first stage is unlocked, and moves the
 * player there on click. Initialise sets the label, mode title, icon and a random bounce offset.
 * It marks the button when the first uncleared stage is already playable.
 */
using UnityEngine;

using System.Collections;

[SelectionBase]
public class AdventureMapChapterBtn : SolvaraMonoBehaviour
{
	public int ChapterId;
	public Animation AnimationComp;
	public tk2dUIItem UIItem;
	public tk2dSprite IconSprite;
	public tk2dTextMesh TextMesh;
	public tk2dTextMesh ModeTitle;
	public GameObject ModeTitleGO;
	public GameObject OutstandingStageNotificationGO;
	public Transform OutstandingStageNotificationTransform;
	public tk2dSprite OutstandingStageSprite;
	
	WorldData _world;
	ChapterData _chapter;

	/// <summary>
	/// The sprite id is looked up once and shared by every chapter button.
	/// </summary>
	static int _exclaimationIconSpriteId = -1;
	
	public void Initialise(WorldData associatedWorld, ChapterData associatedChapter)
	{
		this._world = associatedWorld;
		this._chapter = associatedChapter;
		if ( this._chapter != null && this._chapter.Stages.Length > 0 && StageDataUtility.IsRequirementCleared(this._chapter.Stages[0].Requirements, 0) )
		{
			this.gameObject.SetActive(true);
			this.TextMesh.text = this._chapter.Name;

			this.UIItem.OnClick += this.HandleOnClick;

			// Skips cleared stages in order. Example: four stages with the first two cleared give
			// i = 2, and the marker shows if stage 2's requirements are met; with all four
			// cleared, i = 4 and no marker appears.
			int i = 0;
			while ( i < this._chapter.Stages.Length && StageDataUtility.IsStageCleared(this._chapter.Stages[i], this._chapter.CreationTimestamp, 0) ) { i++; }
			if ( i < this._chapter.Stages.Length && StageDataUtility.IsRequirementCleared(this._chapter.Stages[i].Requirements, 0) ) {
				this.AnimateHasOutstandingStage();
			}

			if ( associatedChapter.ModeAllowed == MutiplayerModeType.MultiOnly )
			{
				this.ModeTitle.text = "CO OP";
			}
			else if ( associatedChapter.ModeAllowed == MutiplayerModeType.SingleOnly )
			{
				this.ModeTitle.text = "SP ONLY";
			}
			else
			{
				this.ModeTitleGO.SetActive(false);
			}

			if ( !string.IsNullOrEmpty(associatedChapter.Icon) )
			{
				this.IconSprite.SetSprite(associatedChapter.Icon);
			}
			
			AnimationState animStateToUse = this.AnimationComp["MapIconBounce"];
			// A random start time keeps buttons from bouncing in step.
			animStateToUse.time = Random.Range(0.0f, animStateToUse.length);
			this.AnimationComp.Play();
		}
		else
		{
			this.gameObject.SetActive(false);
		}
	}
	
	public void HandleOnClick()
	{
		AdventureMap.Instance.HandlePlayerMoveToNode( this._world.Id, this._chapter.Id, () =>
		{
			AdventurePanel.Instance.SelectedWorld = this._world;
			AdventurePanel.Instance.SelectedChapter = this._chapter;
			AdventurePanel.Instance.AnimateIn();
		} );
	}
	
	void AnimateHasOutstandingStage()
	{
		this.OutstandingStageNotificationGO.SetActive(true);
		Go.to(this.OutstandingStageNotificationTransform, 2f, new TweenConfig().localRotation(new Vector3(0f, 0f, 10f), false ).setEaseType( EaseType.Punch ).setIterations(-1));
		// The exclamation sprite is used only for world 0, or for a positive world with a chapter
		// id of 1000 or more; world 2 chapter 999 keeps the default sprite.
		if (this._world.Id == 0 || (this._world.Id > 0 && this._chapter.Id >=1000))
		{
			if (AdventureMapChapterBtn._exclaimationIconSpriteId < 0)
			{
				AdventureMapChapterBtn._exclaimationIconSpriteId = this.OutstandingStageSprite.GetSpriteIdByName("speechBubbleIconExclaimation");
			}
			this.OutstandingStageSprite.SetSprite(AdventureMapChapterBtn._exclaimationIconSpriteId);
		}
	}

	IEnumerator FloatWorldBtnCoroutine()
	{
		Transform t = this.IconSprite.transform;
		float timeOffset = Random.Range(0.0f, 100.0f);
		Vector3 buf = t.localPosition;
		while (this)
		{
			buf.y = Mathf.Sin(timeOffset + Time.timeSinceLevelLoad * 2.0f) * 7.0f;
			t.localPosition = buf;
			yield return null;
		}
	}

	void OnDrawGizmosSelected()
	{
		TextMesh.text = this.name;
		// Syncs from the object name in the editor: "1203" gives ChapterId 1203, and a non-numeric
		// name gives 0 because TryParse zeroes the value on failure.
		int.TryParse(this.name, out this.ChapterId);
	}
}

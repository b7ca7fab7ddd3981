/*
 * Plays scripted dialogue cutscenes for certain core-game stages as a stackable overlay panel. On
 * start it waits for persistent data, picks one cutscene coroutine by the static StageId, wraps it
 * in a Job and then clears StageId. Each cutscene coroutine calls InitialisePanel, arranges
 * portrait sprites while the panel is hidden, and then alternates AnimateIn, lines typed out by
 * TextAppearSlowlyCoroutine, and AnimateOut. Between these steps it pauses on helpers that hold
 * the game until the field is populated, the boss appears or the stage is cleared. Those helpers
 * raise flags on CoreGameManager that AnimateOut lowers again, so closing the panel, including
 * through the back button, releases any hold a cutscene raised.
 */
using System.Collections;
using System.Text;

using UnityEngine;

/// <summary>
/// Showing state, stack slot, back button, foreground, background fader and the base AnimateOut
/// come from the StackablePanel base. This class overrides AnimateIn to pick a stack slot and pop
/// the foreground in, and overrides AnimateOut to stop the shake and release the game holds.
/// </summary>
public class CutscenesPanel : StackablePanel<CutscenesPanel>
{
    /// <summary>
    /// Collection that the speech bubble and bubble icon sprites for slots 2 and 3 are looked up in
    /// by name.
    /// </summary>
    [SerializeField]
    tk2dSpriteCollectionData _guiSpriteCollection;
    /// <summary>
    /// Full-screen sprite that ScreenFadeToColour tints. AnimateIn deactivates it every time the
    /// panel appears.
    /// </summary>
    [SerializeField]
    tk2dSprite _screenFader;
    /// <summary>
    /// Shows the speaker's name. Each cutscene sets it before starting the matching line.
    /// </summary>
    [SerializeField]
    tk2dTextMesh _titleTextMesh;
    /// <summary>
    /// Receives the text that TextAppearSlowlyCoroutine builds up character by character.
    /// </summary>
    [SerializeField]
    tk2dTextMesh _contentTextMesh;
    /// <summary>
    /// Dialogue bubble behind the text. Its x scale is switched between 1 and -1 to mirror it
    /// horizontally when the speaking side changes.
    /// </summary>
    [SerializeField]
    tk2dBaseSprite _textBubble;
    /// <summary>
    /// Four slots are used. Slot 0 is the left character portrait at x -240. Slot 1 is the
    /// right-hand portrait: the stage boss, or a second character in some scenes. Slot 2 is a
    /// speech bubble and slot 3 is the icon drawn over it. InitialisePanel resolves sprite ids
    /// through slot 0.
    /// </summary>
    [SerializeField]
    tk2dSprite[] _cutsceneSprites;
    [SerializeField]
    ParticleSystem _shadowflameParticle;

    /// <summary>
    /// Static cache of portrait sprite ids. It is filled once per process by InitialisePanel and
    /// indexed by the cutscenes: 0 and 3 are single-character portraits, 1 and 2 are the paired
    /// happy and angry portraits, and 4 is the angry single portrait.
    /// </summary>
    static int[] _cutsceneSpriteIds = new int[8];

    /// <summary>
    /// The cutscene chosen in Start. The back button and OnDestroy kill it. It stays null when no
    /// cutscene matches the stage.
    /// </summary>
    Job _cutsceneJob;
    /// <summary>
    /// The line currently being typed. Cutscenes poll its Completed flag every frame before moving
    /// to the next step.
    /// </summary>
    Job _textAppearSlowlyJob;

    /// <summary>
    /// The current camera shake. ShakeScene completes it before starting a new one, and CancelShake
    /// completes it when the panel closes.
    /// </summary>
    Tween _shakeTween;

    /// <summary>
    /// Vertical shift for tall screens. InitialisePanel sets it once and applies it to the back
    /// button and foreground in opposite directions.
    /// </summary>
    Vector3 _offset = Vector3.zero;

    /// <summary>
    /// Typing speed in characters per second of unscaled time. TextAppearSlowlyCoroutine multiplies
    /// elapsed time by it.
    /// </summary>
    float _charPerSec = 40;
    /// <summary>
    /// Static, so it can be assigned from outside before this panel's Start runs. Start reads it
    /// once and then resets it to null, so a later panel does not replay the same cutscene.
    /// </summary>
    public static string StageId;

    /// <summary>
    /// Camera local position captured by the first ShakeScene call. A value of Vector3.zero means
    /// it has not been captured yet.
    /// </summary>
    Vector3 _initCam = Vector3.zero;

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so this method can wait across frames before
    /// choosing a cutscene.
    /// </summary>
    IEnumerator Start()
    {
        // Cutscene text reads the user's name from PersistentDataController, so selection waits
        // one frame at a time until that controller reports it is initialised.
        while(PersistentDataController.Instance.IsInitialised==false)
        {
            yield return null;
        }

        // No stage key means there is nothing to play. StageId is already null or empty, so
        // skipping the reset at the end changes nothing.
        if (string.IsNullOrEmpty(StageId))
        {
            yield break;
        }

        // The main menu branch selects no cutscene. Only CoreGameScene maps stage keys to
        // coroutines.
        if (Application.loadedLevelName.Equals("MainMenuScene"))
        {

        }
        else if (Application.loadedLevelName.Equals("CoreGameScene"))
        {
            // The stage key is compared against exact strings. An unlisted key starts nothing and
            // leaves _cutsceneJob null, which the null checks in the back handler and OnDestroy
            // allow for.
            if (StageId.Equals("1-2-1"))
            {
                _cutsceneJob = Job.Make(Cutscene1_2_1Coroutine());
            }
            else if (StageId.Equals("1-2-4"))
            {
                _cutsceneJob = Job.Make(Cutscene1_2_4Coroutine());
            }


            else if (StageId.Equals("1-3-1"))
            {
                _cutsceneJob = Job.Make(Cutscene1_3_1Coroutine());
            }
            else if (StageId.Equals("1-3-5"))
            {
                _cutsceneJob = Job.Make(Cutscene1_3_5Coroutine());
            }


            else if (StageId.Equals("1-4-1"))
            {
                _cutsceneJob = Job.Make(Cutscene1_4_1Coroutine());
            }
            else if (StageId.Equals("1-4-6"))
            {
                _cutsceneJob = Job.Make(Cutscene1_4_6Coroutine());
            }


            else if (StageId.Equals("1-5-1"))
            {
                _cutsceneJob = Job.Make(Cutscene1_5_1Coroutine());
            }
            else if (StageId.Equals("1-5-6"))
            {
                _cutsceneJob = Job.Make(Cutscene1_5_6Coroutine());
            }


			else if (StageId.Equals("1-6-1"))
			{
				_cutsceneJob = Job.Make(Cutscene1_6_1Coroutine());
			}
			else if (StageId.Equals("1-6-4"))
			{
				_cutsceneJob = Job.Make(Cutscene1_6_4Coroutine());
			}
			else if (StageId.Equals("1-6-6"))
			{
				_cutsceneJob = Job.Make(Cutscene1_6_6Coroutine());
			}


			else if (StageId.Equals("1-7-1"))
			{
				_cutsceneJob = Job.Make(Cutscene1_7_1Coroutine());
			}


			else if (StageId.Equals("1-8-6"))
			{
				_cutsceneJob = Job.Make(Cutscene1_8_6Coroutine());
			}


			else if (StageId.Equals("1-11-6"))
			{
				_cutsceneJob = Job.Make(Cutscene1_11_6Coroutine());
			}

        }
        // Reached for both scenes and for unmatched keys, so each StageId value is consumed by at
        // most one Start.
        StageId = null;
    }

    /// <summary>
    /// Every cutscene coroutine calls this as its first step. Each call shifts the back button and
    /// foreground by _offset again and adds another click handler, so it expects a single call per
    /// panel instance.
    /// </summary>
    public void InitialisePanel()
    {
        // Index 0 still being 0 is taken to mean the static cache is unfilled. Once filled, later
        // panels in the same process skip the eight name lookups.
        if (_cutsceneSpriteIds[0] == 0)
        {
            _cutsceneSpriteIds[0] = _cutsceneSprites[0].GetSpriteIdByName("rossHappy");
            _cutsceneSpriteIds[1] = _cutsceneSprites[0].GetSpriteIdByName("bobRossHappy");
            _cutsceneSpriteIds[2] = _cutsceneSprites[0].GetSpriteIdByName("bobRossAngry");
            _cutsceneSpriteIds[3] = _cutsceneSprites[0].GetSpriteIdByName("bobHappy");
            _cutsceneSpriteIds[4] = _cutsceneSprites[0].GetSpriteIdByName("rossAngry");
            _cutsceneSpriteIds[5] = _cutsceneSprites[0].GetSpriteIdByName("rossBigHappy");
            _cutsceneSpriteIds[6] = _cutsceneSprites[0].GetSpriteIdByName("rossBigAngry");
            _cutsceneSpriteIds[7] = _cutsceneSprites[0].GetSpriteIdByName("bobBigHappy");
        }

        // Screens taller than 1.75 times their width get the shift. For example, 1080x1920 gives
        // 1.78 and is shifted by 155 units, while 640x960 gives 1.5 and is left as is.
        if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f) {
            _offset = new Vector3(0, -155, 0);
        }

        // With _offset at (0,-155,0), subtracting it raises the back button by 155 while adding it
        // lowers the foreground by 155. Without the shift, _offset is zero and nothing moves.
        _backBtn.transform.position -= _offset;
        _foregroundTransform.position += _offset;

        // Tapping back kills the cutscene and any line being typed before closing. AnimateOut then
        // releases the stage holds, so the game continues even though the cutscene stopped
        // partway.
        _backBtn.OnClick += delegate {
            if ( _cutsceneJob != null && _cutsceneJob.Running)
            {
                _cutsceneJob.Kill();
            }
            if (_textAppearSlowlyJob != null && _textAppearSlowlyJob.Running )
            {
                _textAppearSlowlyJob.Kill();
            }
            AnimateOut(true);
        };
        // Kept hidden until the foreground pop-in tween in AnimateIn completes and reactivates it.
        _backBtn.gameObject.SetActive(false);
    }

    /// <summary>
    /// Kills the cutscene job before base cleanup, so the cutscene's remaining steps do not keep
    /// driving this panel after it is destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        if (_cutsceneJob != null)
        {
            _cutsceneJob.Kill();
        }
        base.OnDestroy();
    }

    /// <summary>
    /// The offset argument is added to the z position, on top of the z derived from the stack slot.
    /// </summary>
    public override void AnimateIn(float offset = 0)
    {
        // Repeated calls while the panel is showing, or any call while the game is being left, do
        // nothing. This keeps a second stack slot from being claimed.
        if (_isShowing || CoreGameManager.Instance.IsLeavingGame)
        {
            return;
        }

        _isShowing = true;

        // Searches from the top for the lowest empty slot directly above the occupied ones. With
        // four slots [A, B, null, null], i=3 is skipped because slot 2 is empty, and i=2 is taken
        // because slot 1 is filled. When every slot is full, _stackId keeps its previous value.
        for (int i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--)
        {
            if (StackablePanelStacks.Stacks[i] == null)
            {
                if (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)
                {
                    _stackId = i;
                    StackablePanelStacks.Stacks[i] = this;
                    break;
                }
            }
        }

        // Hides any fader left active by an earlier ScreenFadeToColour call before the panel
        // reappears.
        _screenFader.gameObject.SetActive(false);
        // Parents the panel to the camera's centre anchor so that its local coordinates are
        // relative to the screen centre.
        transform.parent = CameraAnchor.Instance.CenterAnchor.transform;
        // Each stack level moves 50 units further along negative z. For example, slot 0 sits at z
        // -500 and slot 2 at z -600 when offset is 0.
        transform.localPosition = new Vector3(0.0f, 0.0f, -500 - _stackId * 50 + offset);

        if (_foregroundTransform != null)
        {
            // The foreground starts at zero scale, so the tween below pops it out from nothing.
            _foregroundTransform.localScale = Vector3.zero;
        }

        // Stops an in-progress show or hide tween so the two tweens do not fight over the same
        // properties.
        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy ();
        }

        // Runs the background alpha tween and the 0.5-second QuintOut scale-up of the foreground
        // together, both inserted at time 0.
        TweenFlow tweenFlow = new TweenFlow ();
        tweenFlow.insert (0.0f, _backgroundFader.gameObject.TweenTk2dInstancesAlphaRecursively (0.7f, 0.0f, 0.7f));
        if (_foregroundTransform != null)
        {
            tweenFlow.insert (0.0f, Go.to (_foregroundTransform, 0.5f, new TweenConfig ().scale (1f, false).setEaseType (EaseType.QuintOut).onComplete ((AbstractTween a) => {
                // The back button only becomes clickable once the foreground has finished scaling
                // in.
                _backBtn.gameObject.SetActive (true);
            })));
        }
        tweenFlow.play ();
        // Stored so that the next AnimateIn can destroy it if it is still running.
        _animateTween = tweenFlow;
    }

    /// <summary>
    /// Completes any camera shake and hides the back button. It then clears all three stage holds
    /// that the wait helpers raise, before the base panel runs its own hide logic.
    /// </summary>
    public override void AnimateOut(bool setInactive)
    {
        CancelShake();
        _backBtn.gameObject.SetActive(false);
        // These flags are set by WaitForGameFieldSetCoroutine, WaitForVictoryCoroutine and
        // WaitForBossAppearCoroutine. Clearing them here lets the stage start, show its end panel,
        // or move the boss once the dialogue closes.
        CoreGameManager.Instance.HoldStageStart = false;
        CoreGameManager.Instance.HoldStageEndPanel = false;
        CoreGameManager.Instance.HoldBeforeBossMove = false;
        base.AnimateOut(setInactive);
    }

    /// <summary>
    /// Stage 1-2-1 intro: a single paired portrait in slot 0 and two lines, shown once the game
    /// field has creeps.
    /// </summary>
    IEnumerator Cutscene1_2_1Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        // Portrait and position are set while the panel is still hidden, so it appears already
        // arranged.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        // Holds the stage start and waits until creeps exist plus one second. The panel only
        // appears after that.
        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hey! What are you doing here?\n\nAnyway, this is the Veldt Prairie it's home to creatures aligned with ^cff4fNature^cffff!"));
        // This loop polls the line's Job every frame. With the default waitForMouseClick,
        // Completed becomes true only after the text is fully shown and the player presses again.
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Watch your step! Opponents aligned with ^cff4fNature^cffff have control over powers of the earth, the best way to beat them is to use your ^cff4fFire Spheres^cffff!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        // Closing here also clears HoldStageStart, which lets the stage begin.
        AnimateOut(true);
    }


    /// <summary>
    /// Stage 1-2-4: one line before play, then a three-line exchange after the stage is cleared.
    /// The victory wait raises HoldStageEndPanel, so the end panel waits for the final AnimateOut.
    /// </summary>
    IEnumerator Cutscene1_2_4Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[0]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 450, 0.5f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Whew! You've finally reached the edge of ^cff4fThe Prairie^cffff!\nThat wasn't too hard, was it?\nAlthough, the creatures do seem a little restless..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        // Closes mid-coroutine so play can begin. The coroutine keeps running and waits below for
        // the stage to be cleared.
        AnimateOut(true);

        yield return StartCoroutine(WaitForVictoryCoroutine());

        // Switches to the paired happy portrait and moves it 10 units lower while the panel is
        // hidden, ready for the post-victory lines.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
        AnimateIn();

        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Whoa! That was one fierce ^cff4fWisp^cffff! But not a problem for you I see..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Great job!\n\nLooks like you're definitely going to be a strong contender for the ^cff4f496th Games^cffff!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Yeaaah!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-3-1 intro: the left portrait and a second character in slot 1 take turns, with
    /// visibility toggled mostly through alpha.
    /// </summary>
    IEnumerator Cutscene1_3_1Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[0]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
        // Slot 1 is placed at (310,350) for the second character. It stays inactive until that
        // character first speaks.
        _cutsceneSprites[1].SetSprite(_cutsceneSpriteIds[3]);
        _cutsceneSprites[1].transform.localPosition = new Vector3(310, 350, 0.5f);

        // Only alpha differs between these two colours, so a slot can be hidden or shown without
        // changing its tint.
        var fullAlpha = new Color(1, 1, 1, 1);
        var invisible = new Color(1, 1, 1, 0);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = invisible;

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ahh! The majestic ^cff4fRiver Mistonia^cffff!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Remember, the ^cff4fwater creatures^cffff here will be weak to your ^cff4fNature aligend Spheres^cffff!\nYou'll move a lot faster with a few of those on your team!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].gameObject.SetActive(true);
        _cutsceneSprites[1].color = fullAlpha;

        // Mirroring is reset to scale 1 for the line spoken from the right-hand portrait.
        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Let's take a dip!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = fullAlpha;

        // Both portraits are visible and the bubble is mirrored back for the shared line.
        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Bob & Ross";
        // Passing false ends the Job as soon as typing finishes, without waiting for a click. The
        // sprite changes below then happen before the player dismisses the line.
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("No Bob! There isn't any time for fooling around! We have to...\n\n*Woohoo! Splash!*", false));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        // Bob's portrait leaves and Ross switches to the angry single portrait while the full text
        // is still on screen.
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[4]);
        // Waits for a fresh press, because this line was typed without its own click wait. If
        // typing was skipped by holding the button, the 0.3-second pause inside the typing
        // coroutine means that press is no longer reported as "down".
        while (!Input.GetMouseButtonDown(0))
        {
            yield return null;
        }
        _cutsceneSprites[0].color = fullAlpha;
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Sigh..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-3-5: a boss portrait is loaded from the stage data and the dialogue runs in three
    /// phases, before play, when the boss appears and after victory. Each phase ends with
    /// AnimateOut, which releases the hold the following wait raised.
    /// </summary>
    IEnumerator Cutscene1_3_5Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
        // Portrait collection and sprite name both come from the stage's BossUnitId. The sprite is
        // looked up by the id's decimal string.
        tk2dSpriteCollectionData _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(CoreGameManager.Setup.StageData.BossUnitId);
        _cutsceneSprites[1].SetSprite(_unitSpriteCol, CoreGameManager.Setup.StageData.BossUnitId.ToString());
        _cutsceneSprites[1].transform.localPosition = new Vector3(325, 135, 0.5f);
        // The boss portrait is drawn at double size, anchored lower-right at (325,135).
        _cutsceneSprites[1].scale = new Vector3(2, 2, 1);

        var fullAlpha = new Color(1, 1, 1, 1);
        var invisible = new Color(1, 1, 1, 0);
        // In this scene the opaque colour is a red tint (1,0.3,0.3) rather than grey.
        // darkInvisible is a near-black colour with zero alpha, so setting it hides the portrait.
        var fullBlackAlpha = new Color(1, 0.3f, 0.3f, 1);
        var darkInvisible = new Color(0.05f, 0.05f, 0.05f, 0f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _cutsceneSprites[0].color = fullAlpha;
        
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ack! My dress is Soaked!\n\nWell at least we're almost across... I hope there's nothing else in the way..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].gameObject.SetActive(true);
        _cutsceneSprites[1].color = fullBlackAlpha;
        // The bubble sits at z 0.5 and the icon at z -1 at the same x,y, which layers the icon on
        // the bubble.
        _cutsceneSprites[2].SetSprite(_guiSpriteCollection, "speechBubble");
        _cutsceneSprites[2].scale = new Vector3(1.2f, 1.2f, 1);
        _cutsceneSprites[2].transform.localPosition = new Vector3(324, 653, 0.5f);
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleAngryFace");
        _cutsceneSprites[3].transform.localPosition = new Vector3(324, 653, -1);
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Tiwulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Grrr... How dare you trespass! This river belongs to my master, ^cff4fKagan^cffff!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);
        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        // The boss is hidden through alpha rather than deactivation, so its sprite and placement
        // stay set for the boss phase.
        _cutsceneSprites[1].color = darkInvisible;

        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Wolves!! In the water?!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        // Ends when a wave starts containing the stage boss. That wait also raises
        // HoldBeforeBossMove until the next AnimateOut clears it.
        yield return StartCoroutine(WaitForBossAppearCoroutine());
        AnimateIn();

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        // The bubble keeps its earlier position and scale; only the icon is swapped.
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleSkull");
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Tiwulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Haha! ^cff4fKagan^cffff would have you suffer!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        // Ends on the next stage clear, which also raises HoldStageEndPanel so the end panel waits
        // for this final exchange.
        yield return StartCoroutine(WaitForVictoryCoroutine());
        AnimateIn();

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        // Slots 2 and 3 were left active after the boss line, so only the icon needs changing.
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleIconExclaimation");

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Tiwulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("^cff4fKagan^cffff... will finish my hunt..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = invisible;
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("This is really weird... Why would the ^cff4fWolves of Kagan^cffff venture this close to ^cff4fCollie Town^cffff? I thought the ^cff4fCouncil^cffff had dealt with them!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("We better get out of here!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-4-1 intro: four lines with one portrait. The last line inserts the user's name
    /// between markup sequences.
    /// </summary>
    IEnumerator Cutscene1_4_1Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ross? Are you sure we have to be here? It's SOOOO HOT!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ugh! I know... but that's what it says here on the Game Guide! LOOK!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("What rubbish... I don't like this one bit!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        _titleTextMesh.text = "Ross";
        // Reads User.Name when the line starts. Start already waited for the persistent data to be
        // initialised.
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Oh hey, ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff! Remember, ^cff4fWater aligned Spheres^cffff are strong against ^cff4fFire^cffff creatures... use them well!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-4-6: both portrait slots are active from the start, and the boss is hidden only by
    /// zero alpha until it speaks.
    /// </summary>
    IEnumerator Cutscene1_4_6Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(true);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
        tk2dSpriteCollectionData _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(CoreGameManager.Setup.StageData.BossUnitId);
        _cutsceneSprites[1].SetSprite(_unitSpriteCol, CoreGameManager.Setup.StageData.BossUnitId.ToString());
        _cutsceneSprites[1].transform.localPosition = new Vector3(325, 135, 0.5f);
        _cutsceneSprites[1].scale = new Vector3(2, 2, 1);

        var fullAlpha = new Color(1, 1, 1, 1);
        var invisible = new Color(1, 1, 1, 0);
        // Here the opaque colour is mid-grey (0.6) rather than the red tint used in 1-3-5.
        var fullBlackAlpha = new Color(0.6f, 0.6f, 0.6f, 1);
        var darkInvisible = new Color(0, 0, 0, 0);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _cutsceneSprites[0].color = fullAlpha;
        // The boss is made fully transparent before the first line, because slot 1 was activated
        // above.
        _cutsceneSprites[1].color = darkInvisible;

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("I see some low ground without any lava...\n\nLet’s head there!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        _cutsceneSprites[2].SetSprite(_guiSpriteCollection, "speechBubble");
        _cutsceneSprites[2].scale = new Vector3(1.2f, 1.2f, 1);
        _cutsceneSprites[2].transform.localPosition = new Vector3(324, 653, 0.5f);
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleAngryFace");
        _cutsceneSprites[3].transform.localPosition = new Vector3(324, 653, -1);
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Fewulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("ARH-WOOOOOOOOOOOOOOoooo!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = darkInvisible;
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("More wolves!!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        yield return StartCoroutine(WaitForBossAppearCoroutine());
        AnimateIn();

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleIconExclaimation");
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Fewulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("You...\n\nSo you are the ones who ended my brother's hunt! You will pay!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = darkInvisible;
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("We're participants of the ^cff4fCouncil's 496th Games^cffff! You're not supposed to attack us!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleSkull");
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Fewulf";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Defilers!!\n\nI will bring you to my master..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        // The bubble and icon are hidden after the panel closes, so they are not visible when it
        // reopens after victory.
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        yield return StartCoroutine(WaitForVictoryCoroutine());
        AnimateIn();

        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = invisible;

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Quick! Run for the low lands!\n\nThat was a little too close... We should really have a word with ^cff4fthe Council^cffff about this, huh Bob?"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        // Switches to the paired happy portrait for the closing line while the panel stays shown.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Phew! Yeah and we should warn the other participants not to venture so far out..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        AnimateOut(true);
        CoreGameManager.Instance.HoldStageEndPanel = false;
    }

    /// <summary>
    /// Stage 1-5-1 intro: the first line ends without a click so the portrait can change before the
    /// player moves on. The user's name is inserted into three lines.
    /// </summary>
    IEnumerator Cutscene1_5_1Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Ross";
        // With false, the angry portrait stays on screen while this line types and switches as
        // soon as it finishes.
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("What have we gotten ourselves into now, Bob...? This place gives me the creeps!\n\n^cff4f" + PersistentDataController.Instance.User.Name + "^cffff?? What are you doing here!?", false));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        // Waits for a new press before the next speaker, because the line above did not wait for
        // one.
        while (!Input.GetMouseButtonDown(0))
        {
            yield return null;
        }
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Err... maybe... we could get ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff to help us clear out this ^cff4fDark^cffff swamp?\n*nervous laugh*"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Great idea Bob!\nWould you? Please ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff?\n... ...\n\nOh, Okay? Great! Thank youuuu!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Be careful! ^cff4fLight aligned Spheres^cffff, like Bob here, are strong against ^cff4fDark^cffff creatures, but also weak to ^cff4fDark^cffff attacks!\nYou lead the way... Bob and I will follow...\n*nervous laugh*"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-5-6: the boss roars before play, then the boss portrait is removed after victory.
    /// </summary>
    IEnumerator Cutscene1_5_6Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(true);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
        tk2dSpriteCollectionData _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(CoreGameManager.Setup.StageData.BossUnitId);
        _cutsceneSprites[1].SetSprite(_unitSpriteCol, CoreGameManager.Setup.StageData.BossUnitId.ToString());
        _cutsceneSprites[1].transform.localPosition = new Vector3(325, 135, 0.5f);
        _cutsceneSprites[1].scale = new Vector3(2, 2, 1);

        var fullAlpha = new Color(1, 1, 1, 1);
        var invisible = new Color(1, 1, 1, 0);
        var fullBlackAlpha = new Color(0.6f, 0.6f, 0.6f, 1);
        var darkInvisible = new Color(0, 0, 0, 0);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = darkInvisible;

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ugh... I feel so weak... It's like the marsh is just draining my energy..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = invisible;
        _cutsceneSprites[1].color = fullBlackAlpha;
        _cutsceneSprites[2].SetSprite(_guiSpriteCollection, "speechBubble");
        // A negative x scale mirrors the bubble, and it is placed upper-left of the boss at
        // (27,677). The icon sits one z unit in front at -2.
        _cutsceneSprites[2].scale = new Vector3(-1.2f, 1.2f, 1);
        _cutsceneSprites[2].transform.localPosition = new Vector3(27, 677, -1);
        _cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleIconExclaimation");
        _cutsceneSprites[3].transform.localPosition = new Vector3(27, 677, -2);
        _cutsceneSprites[2].gameObject.SetActive(true);
        _cutsceneSprites[3].gameObject.SetActive(true);

        _textBubble.scale = new Vector3(1f, 1f, 1f);
        _titleTextMesh.text = "Qaelion";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("RAAWRRR!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].color = fullAlpha;
        _cutsceneSprites[1].color = darkInvisible;
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _textBubble.scale = new Vector3(-1f, 1f, 1f);
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("AHHHHHHH!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        yield return StartCoroutine(WaitForVictoryCoroutine());
        AnimateIn();

        _cutsceneSprites[0].color = fullAlpha;
        // Deactivated rather than faded, because no further boss lines follow in this scene.
        _cutsceneSprites[1].gameObject.SetActive(false);

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ugh... finally near the edge of the Selvim Marsh...\n\nI can feel my strength returning!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hmm... Why are all these creatures so riled up though??"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
        CoreGameManager.Instance.HoldStageEndPanel = false;
    }

    /// <summary>
    /// Stage 1-6-1 intro: slot 1 is used for a second character instead of a boss.
    /// </summary>
    IEnumerator Cutscene1_6_1Coroutine()
	{
		InitialisePanel();

		_cutsceneSprites[0].gameObject.SetActive(true);
		_cutsceneSprites[1].gameObject.SetActive(false);
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
		_cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

		yield return StartCoroutine(WaitForGameFieldSetCoroutine());

		AnimateIn();
		_titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Whoa! Look at these ancient ruins... beautiful!\n\nI like this place..."));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_titleTextMesh.text = "Bob";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("These must be the ruins of the legendary ^cff4fRygal Monastery^cffff!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		// Swaps slot 0 to the single Ross portrait and shows the single Bob portrait in slot 1 at
		// (290,440,0).
		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[0]);
		_cutsceneSprites[1].SetSprite(_cutsceneSpriteIds[3]);
		_cutsceneSprites[1].transform.localPosition = new Vector3(290, 440, 0);
		_cutsceneSprites[1].gameObject.SetActive(true);

		// The bubble is flipped to scale 1 while the right-hand character speaks. The title still
		// reads "Bob" from the previous line.
		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Oh look! A cave! Time to go relic hunting!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_textBubble.scale = new Vector3(-1f, 1f, 1f);
		_titleTextMesh.text = "Ross";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hey, I am sure you already know, but ^cff4fLight^cffff is the opposite of ^cff4fDark^cffff. Your ^cff4fDarkness aligned Spheres^cffff would do well here, but are also vulnerable to ^cff4fLight^cffff attacks!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}
		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_titleTextMesh.text = "Bob";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Be ready! There's no telling what we'll find in there!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		AnimateOut(true);
	}

	/// <summary>
	/// Stage 1-6-4: opens directly on the boss's line, and after victory a second creature loaded
	/// by a fixed unit id speaks.
	/// </summary>
	IEnumerator Cutscene1_6_4Coroutine()
	{
		InitialisePanel();

		_cutsceneSprites[0].gameObject.SetActive(true);
		_cutsceneSprites[1].gameObject.SetActive(true);
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
		_cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
		tk2dSpriteCollectionData _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(CoreGameManager.Setup.StageData.BossUnitId);
		_cutsceneSprites[1].SetSprite(_unitSpriteCol, CoreGameManager.Setup.StageData.BossUnitId.ToString());
		_cutsceneSprites[1].transform.localPosition = new Vector3(325, 135, 0.5f);
		_cutsceneSprites[1].scale = new Vector3(2, 2, 1);

		var fullAlpha = new Color(1, 1, 1, 1);
		var invisible = new Color(1, 1, 1, 0);
		var fullBlackAlpha = new Color(0.6f, 0.6f, 0.6f, 1);
		var darkInvisible = new Color(0, 0, 0, 0);

		yield return StartCoroutine(WaitForGameFieldSetCoroutine());

		AnimateIn();
		// Unlike the other boss scenes, the first speaker is the boss, so slot 0 is hidden and the
		// bubble is shown immediately.
		_cutsceneSprites[0].color = invisible;
		_cutsceneSprites[1].color = fullBlackAlpha;
		_cutsceneSprites[2].SetSprite(_guiSpriteCollection, "speechBubble");
		_cutsceneSprites[2].scale = new Vector3(1.2f, 1.2f, 1);
		_cutsceneSprites[2].transform.localPosition = new Vector3(324, 653, 0.5f);
		_cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleAngryFace");
		_cutsceneSprites[3].transform.localPosition = new Vector3(324, 653, -1);
		_cutsceneSprites[2].gameObject.SetActive(true);
		_cutsceneSprites[3].gameObject.SetActive(true);

		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_titleTextMesh.text = "Lowulf";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("So... you've made it this far, defilers!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = fullAlpha;
		_cutsceneSprites[1].color = darkInvisible;
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		_textBubble.scale = new Vector3(-1f, 1f, 1f);
		_titleTextMesh.text = "Ross";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Whoa! Wait till the ^cff4fCouncil^cffff hears about this!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = invisible;
		_cutsceneSprites[1].color = fullBlackAlpha;
		_cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleSkull");
		_cutsceneSprites[2].gameObject.SetActive(true);
		_cutsceneSprites[3].gameObject.SetActive(true);

		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_titleTextMesh.text = "Lowulf";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("No matter... We will silence you!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		AnimateOut(true);

		// Bubble slots are cleared after closing so the panel reopens without them after victory.
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		yield return StartCoroutine(WaitForVictoryCoroutine());
		AnimateIn();

		_cutsceneSprites[0].color = fullAlpha;
		// Uses cached index 3 for the post-victory line, and slot 1 is deactivated.
		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[3]);
		_cutsceneSprites[1].gameObject.SetActive(false);

		_textBubble.scale = new Vector3(-1f, 1f, 1f);
		_titleTextMesh.text = "Bob";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Uhh... I think maybe we should head back... I don't think I am so keen on that souvenir hunt after all..."));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = invisible;
        // Loads a portrait for unit 103 instead of the stage boss, using the same decimal-string
        // naming as the boss lookups.
        _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(103);
        _cutsceneSprites[1].SetSprite(_unitSpriteCol, "103");
		_cutsceneSprites[1].color = fullBlackAlpha;
		_cutsceneSprites[1].gameObject.SetActive(true);
		// The bubble is moved upper-left to (-33,715) and mirrored, with the icon one z unit in
		// front.
		_cutsceneSprites[2].transform.localPosition = new Vector3(-33, 715, -1);
		_cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleIconExclaimation");
		_cutsceneSprites[3].transform.localPosition = new Vector3(-33, 715, -2);
		_cutsceneSprites[2].scale = new Vector3(-1.2f, 1.2f, 1);
		_cutsceneSprites[2].gameObject.SetActive(true);
		_cutsceneSprites[3].gameObject.SetActive(true);

		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_titleTextMesh.text = "Unknown Creature";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("ARH-WOOOOOOooooOOOOoo... Growl!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = fullAlpha;
		_cutsceneSprites[1].color = darkInvisible;
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		// Switches to the paired angry portrait for the closing reaction.
		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
		_textBubble.scale = new Vector3(-1f, 1f, 1f);
		_titleTextMesh.text = "Ross";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("EEK! Too late..."));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		AnimateOut(true);
		CoreGameManager.Instance.HoldStageEndPanel = false;
	}


	/// <summary>
	/// Stage 1-6-6: pre-play lines, a boss taunt when the boss appears, and two closing lines after
	/// victory.
	/// </summary>
	IEnumerator Cutscene1_6_6Coroutine()
	{
		InitialisePanel();

		_cutsceneSprites[0].gameObject.SetActive(true);
		_cutsceneSprites[1].gameObject.SetActive(true);
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[3]);
		_cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);
		tk2dSpriteCollectionData _unitSpriteCol = DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(CoreGameManager.Setup.StageData.BossUnitId);
		_cutsceneSprites[1].SetSprite(_unitSpriteCol, CoreGameManager.Setup.StageData.BossUnitId.ToString());
		_cutsceneSprites[1].transform.localPosition = new Vector3(325, 135, 0.5f);
		_cutsceneSprites[1].scale = new Vector3(2, 2, 1);

		var fullAlpha = new Color(1, 1, 1, 1);
		var invisible = new Color(1, 1, 1, 0);
		var fullBlackAlpha = new Color(0.6f, 0.6f, 0.6f, 1);
		var darkInvisible = new Color(0, 0, 0, 0);

		yield return StartCoroutine(WaitForGameFieldSetCoroutine());

		AnimateIn();
		_cutsceneSprites[0].color = fullAlpha;
		_cutsceneSprites[1].color = darkInvisible;

		_titleTextMesh.text = "Bob";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Can we just get out of here?\n\nPlease?"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = invisible;
		_cutsceneSprites[1].color = fullBlackAlpha;
		_cutsceneSprites[2].SetSprite(_guiSpriteCollection, "speechBubble");
		// The bubble is placed upper-left and mirrored from the start, matching the later 1-6-4
		// layout.
		_cutsceneSprites[2].transform.localPosition = new Vector3(-33, 715, -1);
		_cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleAngryFace");
		_cutsceneSprites[3].transform.localPosition = new Vector3(-33, 715, -2);
		_cutsceneSprites[2].scale = new Vector3(-1.2f, 1.2f, 1);
		_cutsceneSprites[2].gameObject.SetActive(true);
		_cutsceneSprites[3].gameObject.SetActive(true);

		_textBubble.scale = new Vector3(1f, 1f, 1f);
		_titleTextMesh.text = "Lowulf";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Did you think ^cff4fKagan^cffff would let you get away so easily after what you have seen...?"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		_cutsceneSprites[0].color = fullAlpha;
		_cutsceneSprites[1].color = darkInvisible;
		_cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);

		_textBubble.scale = new Vector3(-1f, 1f, 1f);
		_titleTextMesh.text = "Ross";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Uh oh..."));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		AnimateOut(true);

		yield return StartCoroutine(WaitForBossAppearCoroutine());
		AnimateIn();

		_cutsceneSprites[0].color = invisible;
		_cutsceneSprites[1].color = fullBlackAlpha;
		_cutsceneSprites[3].SetSprite(_guiSpriteCollection, "speechBubbleSkull");
		_cutsceneSprites[2].gameObject.SetActive(true);
		_cutsceneSprites[3].gameObject.SetActive(true);

		_titleTextMesh.text = "Lowulf";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Haven't you heard? Curiosity killed the cat... Or in our case, the nosey little adventurers!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}

		// The bubble is hidden before closing, so the post-victory phase shows only the left
		// portrait.
		_cutsceneSprites[2].gameObject.SetActive(false);
		_cutsceneSprites[3].gameObject.SetActive(false);
		AnimateOut(true);

		yield return StartCoroutine(WaitForVictoryCoroutine());
		AnimateIn();

		_cutsceneSprites[0].color = fullAlpha;
		_cutsceneSprites[1].gameObject.SetActive(false);

		_titleTextMesh.text = "Ross";
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("This is getting really worrying... and still no word from the ^cff4fCouncil^cffff! Bob and I are going to take this up directly with ^cff4fLady Svara^cffff."));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}
		// A second line from the same speaker reuses the title set above.
		_textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("We'll catch up with you soon ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff!\n\nPlease don't get yourself hurt! I can tell Bob really likes you!"));
		while (!_textAppearSlowlyJob.Completed)
		{
			yield return null;
		}
		AnimateOut(true);
		CoreGameManager.Instance.HoldStageEndPanel = false;
	}



	/// <summary>
	/// Stage 1-7-1 intro: four lines with the angry paired portrait, the last one including the
	/// user's name.
	/// </summary>
	IEnumerator Cutscene1_7_1Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hmm... ^cff4fThe Council^cffff has just issued a decree that ^cff4f496th Games^cffff participants should neutralise all aggressive wildlife from ^cff4fCollie Town^cffff to the ^cff4fWyr Sanctuary^cffff..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Why would they allow something like that? There must be something they're not telling us!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Yeah... that's certainly out of character...\n\nBob! We have to get to the bottom of this!!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("^cff4f" + PersistentDataController.Instance.User.Name + "^cffff, it's not nice, but I guess you should do as the Council decrees for now...\n\nBob and I will be back soon..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-8-6: no pre-play dialogue. It calls neither InitialisePanel's companion field wait
    /// nor HoldStageStart; it waits straight for the stage clear and then plays the exchange before
    /// the end panel.
    /// </summary>
    IEnumerator Cutscene1_8_6Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        // With no field wait, HoldStageStart is never raised here. Only HoldStageEndPanel holds
        // the game while this panel shows.
        yield return StartCoroutine(WaitForVictoryCoroutine());
        AnimateIn();

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Ah! There you are, ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff...\n\nThis is so frustrating! Argh!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }
        // Ends without a click, so the portrait switches to angry as soon as the text finishes.
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("^cff4fLady Svara^cffff refuses to give a reason for the ^cff4fCouncil's^cffff order... And all these creatures are being quashed by ^cff4fBattlers^cffff like you!", false));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        // Needs a fresh press here, because the preceding line skipped its own click wait.
        while (!Input.GetMouseButtonDown(0))
        {
            yield return null;
        }
        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Calm down Ross! Don't take you anger out on ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff...\n\nIt -is- in the decree after all..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        // Returns to the paired happy portrait for Ross's apology.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[1]);
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("I guess you're right... Sorry, ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff...\n\nI've seen enough... Bob and I are gonna head back to the ^cff4fCouncil's Keep^cffff..."));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Stage 1-11-6: three lines before play and three after victory, with the slot 0 portrait
    /// swapped between speakers.
    /// </summary>
    IEnumerator Cutscene1_11_6Coroutine()
    {
        InitialisePanel();

        _cutsceneSprites[0].gameObject.SetActive(true);
        _cutsceneSprites[1].gameObject.SetActive(false);
        _cutsceneSprites[2].gameObject.SetActive(false);
        _cutsceneSprites[3].gameObject.SetActive(false);

        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _cutsceneSprites[0].transform.localPosition = new Vector3(-240, 440, 0.5f);

        yield return StartCoroutine(WaitForGameFieldSetCoroutine());

        AnimateIn();
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Can you believe it! The ^cff4fCouncil's Keep^cffff was locked! ... Abandoned!\n\nHow could they do this to us!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Bob";
        // The single Bob portrait is set just before Bob's line, while the previous text is
        // replaced.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[3]);
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Get your gameface on, ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff... I think Ross is about to take this into her own hands!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("You -are- coming with us, right?"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);

        yield return StartCoroutine(WaitForVictoryCoroutine());
        AnimateIn();

        // Resets to the angry paired portrait, because slot 0 still shows Bob from before play.
        _cutsceneSprites[0].SetSprite(_cutsceneSpriteIds[2]);
        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Well... We're at the edge of the ^cff4fWyr Sanctuary^cffff...\n\nThe ^cff4fCouncil^cffff said this was the boundary, but I say we press on!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Bob";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("*gulp*"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _titleTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Be prepared for anything ^cff4f" + PersistentDataController.Instance.User.Name + "^cffff... Something in the air is definitely amiss!"));
        while (!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        AnimateOut(true);
    }

    /// <summary>
    /// Types contentText into the content mesh at _charPerSec, using unscaled time so it keeps pace
    /// when gameplay time is scaled. Holding the mouse button shows the rest at once. The '^'
    /// character starts a six-character markup sequence that is added in one step. By default it
    /// then waits for a new click; with waitForMouseClick false it returns as soon as the full text
    /// is shown. An empty string types nothing.
    /// </summary>
    IEnumerator TextAppearSlowlyCoroutine(string contentText, bool waitForMouseClick = true)
    {
        // Clears the previous line immediately, before the start delay, so old text is not left on
        // screen.
        _contentTextMesh.text = string.Empty;
        var sb = new StringBuilder();

        // A button still held from the click that dismissed the previous line would otherwise skip
        // this line straight away.
        yield return new WaitForSeconds(0.3f);

        var i = 0;
        var printTimePassed = 0f;
        var charsToPrint = 0;
        // i is the next character to append. The builder always holds exactly contentText[0..i).
        while (i < contentText.Length)
        {
            // GetMouseButton is true while the button is held, so a long press also skips. The
            // full string replaces the partial text.
            if (Input.GetMouseButton(0))
            {
                _contentTextMesh.text = contentText;
                // Pauses so the press that skipped is no longer reported by GetMouseButtonDown
                // when the final click wait starts.
                yield return new WaitForSeconds(0.3f);
                break;
            }

            // The timer restarts for every batch, so fractional time left over from a batch is
            // discarded.
            printTimePassed = 0f;
            charsToPrint = 0;
            while (charsToPrint < 1)
            {
                yield return null;
                printTimePassed += Time.unscaledDeltaTime;
                // At 60 fps a frame adds about 0.0167 s, giving 0.67, which rounds to 1 character.
                // At 20 fps, 0.05 s gives 2 characters in one batch.
                charsToPrint = Mathf.RoundToInt(printTimePassed * _charPerSec);
            }


            // Clamped so a large batch near the end of the text never goes past the last
            // character.
            var j = Mathf.Clamp(i + charsToPrint, 0, contentText.Length);
            while (i < j)
            {
                if (contentText[i] == '^')
                {
                    // A '^' extends the batch by five, so the marker and the five characters after
                    // it are appended together. For "ab^12345c" with a batch end of 3, reaching
                    // '^' at index 2 moves the end to 8, and "^12345" is added in one step.
                    j = j + 5;
                }
                // Keeps the extended end within the string when a '^' sits within five characters
                // of the end.
                j = Mathf.Clamp(j, 0, contentText.Length);
                sb.Append(contentText[i]);
                ++i;
            }
            // The mesh is updated once per batch, with the text built so far.
            _contentTextMesh.text = sb.ToString();
        }
        if (waitForMouseClick)
        {
            // Ensures the complete string is shown whichever path ended the loop, before waiting
            // for the dismissing click.
            _contentTextMesh.text = contentText;
            // GetMouseButtonDown is only true on the frame of a new press, so the held press that
            // skipped typing does not also dismiss the line.
            while (!Input.GetMouseButtonDown(0))
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Raises HoldStageStart, then waits for the first creeps to exist and one more second before
    /// the cutscene shows. AnimateOut clears the hold.
    /// </summary>
    IEnumerator WaitForGameFieldSetCoroutine()
    {
        CoreGameManager.Instance.HoldStageStart = true;
        // CreepUnits.Count is polled each frame. While it is zero the cutscene keeps waiting and
        // the panel stays hidden.
        while (CoreGameManager.Instance.CreepUnits.Count <= 0)
        {
            yield return null;
        }
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Ends on the first OnStageClear raised after this subscribes. A clear that happened before
    /// the call does not end the wait.
    /// </summary>
    IEnumerator WaitForVictoryCoroutine()
    {
        var _stageClear = false;
        // The lambda captures the local flag. Each call adds its own handler to the event.
        CoreGameManager.Instance.OnStageClear += () =>
        {
            _stageClear = true;
            // Raising HoldStageEndPanel in the same handler keeps the end panel back until the
            // post-victory dialogue's AnimateOut clears it.
            CoreGameManager.Instance.HoldStageEndPanel = true;
        };
        while (!_stageClear)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Ends when an OnWaveInit handler finds a boss creep whose unit id matches. A positive bossNum
    /// is compared directly; the default -1 uses the stage's BossUnitId. A bossNum of 0 matches
    /// neither test.
    /// </summary>
    IEnumerator WaitForBossAppearCoroutine(int bossNum = -1)
    {
        var _bossAppear = false;
        // The check runs on every wave init after subscription, scanning all creeps in
        // CoreGameManager.CreepUnits.
        CoreGameManager.Instance.OnWaveInit += () =>
        {
            for (int i = 0; i < CoreGameManager.Instance.CreepUnits.Count; i++)
            {
                // Because && binds tighter than ||, this reads as (positive bossNum and a boss
                // with that id) or (negative bossNum and a boss with the stage's boss id).
                if (bossNum > 0 && CoreGameManager.Instance.CreepUnits[i].IsBoss && CoreGameManager.Instance.CreepUnits[i].AssignedUnitData.Id == bossNum ||
                    bossNum < 0 && CoreGameManager.Instance.CreepUnits[i].IsBoss && CoreGameManager.Instance.CreepUnits[i].AssignedUnitData.Id == CoreGameManager.Setup.StageData.BossUnitId)
                {
                    // Holds the boss before it moves, until the following AnimateOut clears
                    // HoldBeforeBossMove.
                    CoreGameManager.Instance.HoldBeforeBossMove = true;
                    _bossAppear = true;
                }
            }
        };
        while (!_bossAppear)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Shakes the camera transform's position for the given number of seconds, first completing any
    /// shake already running so that two shakes never overlap.
    /// </summary>
    void ShakeScene(float seconds)
    {
        // Records the camera's resting local position only while _initCam is still the zero
        // vector, so later shakes do not overwrite it.
        if (_initCam == Vector3.zero)
        {
            _initCam = tk2dCamera.Instance.transform.localPosition;
        }
        // Shake amplitude is 25 units on x and y with none on z, applied to position.
        var shakeConfig = new TweenConfig().shake(new Vector3(25, 25, 0), ShakeType.Position, 1, false);
        if (_shakeTween != null && _shakeTween.state == AbstractTween.State.Running)
        {
            _shakeTween.complete();
        }
        _shakeTween = Go.to(tk2dCamera.Instance.transform, seconds, shakeConfig);
    }

    /// <summary>
    /// Called from AnimateOut, so closing the panel ends any shake. complete() is called even on a
    /// tween that has already finished.
    /// </summary>
    void CancelShake()
    {
        if (_shakeTween != null)
        {
            _shakeTween.complete();
        }
    }

    /// <summary>
    /// Shows the fader and tweens its colour to the target over secondsToFade with QuadIn easing.
    /// It then waits the same duration and hides the fader if the target alpha is 0.
    /// </summary>
    IEnumerator ScreenFadeToColour(Color colour, float secondsToFade)
    {
        _screenFader.gameObject.SetActive(true);
        // Uses a colour tween property on the fader sprite. The tween is not stored, so it cannot
        // be cancelled from this class.
        Go.to(_screenFader, secondsToFade, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(colour)).setEaseType(EaseType.QuadIn));

        // Waits for the same duration as the tween, so the alpha check below runs after the fade
        // has had its full time.
        yield return new WaitForSeconds(secondsToFade);
        // A fade to zero alpha, for example colour (0,0,0,0), deactivates the fader once finished.
        // Any visible target leaves it active over the screen.
        if (colour.a == 0)
        {
            _screenFader.gameObject.SetActive(false);
        }
    }
}

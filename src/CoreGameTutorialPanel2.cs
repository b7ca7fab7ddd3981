/*
 * Runs a scripted tutorial on top of a live battle. A chain of coroutines waits on battle state
 * held by the CoreGameManager singleton: turn number, wave number, active unit, captured units and
 * stage clear. At each milestone a segment blocks user input, opens a character dialogue box with
 * typewriter text and often a pointing hand, and moves on only after a tap on the full-screen
 * button. AnimateIn prepares the scene and starts MainCoroutine, which orders the drag, boss,
 * skill, capture and congratulation segments; some segments run alongside it, and the support
 * skill handler chains into the deposit segment. Shared fields connect them: _continueBtn records
 * taps, _textAppearSlowlyJob tracks the current line, and _playDragJob, _holdSlimeHp and
 * _holdBossHp stop looping coroutines. Segments that freeze the game set Time.timeScale to 0 and
 * switch Go tweens to time-scale-independent updates, and they undo both before their next
 * WaitForSeconds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text;


public class CoreGameTutorialPanel2 : StackablePanel<CoreGameTutorialPanel2>
{
    /// <summary>
    /// Root of the dialogue overlay; each segment turns it on when it starts and off when it ends.
    /// </summary>
    [SerializeField]
    private GameObject _activationNode;

    /// <summary>
    /// Dimming sprite behind the dialogue; segments tween its color between transparent black and
    /// black at 0.67 alpha.
    /// </summary>
    [SerializeField]
    private tk2dSprite _fader;

    /// <summary>
    /// Dialogue box; segments open it by growing its scale from zero and close it by shrinking it
    /// back to zero.
    /// </summary>
    [SerializeField]
    private Transform _customForegroundTransform;

    [SerializeField]
    private tk2dTextMesh _nameTextMesh;

    [SerializeField]
    private tk2dTextMesh _contentTextMesh;

    [SerializeField]
    private tk2dSprite _characterSprite;

    /// <summary>
    /// Disc sprite that the drag demo launches from the first team unit after each simulated
    /// release.
    /// </summary>
    [SerializeField]
    private Transform _discSpriteTransform;

    /// <summary>
    /// Outer hand transform places the pointer; the inner transform below carries the tilt and the
    /// looping tap bob, so both can be tweened at once.
    /// </summary>
    [SerializeField]
    private Transform _handTransform;

    [SerializeField]
    private Transform _handInnerTransform;

    [SerializeField]
    private tk2dSprite _handSprite;

    [SerializeField]
    private GameObject _handGO;

    /// <summary>
    /// Every press of this button sets _continueBtn through the handler added in AnimateIn.
    /// </summary>
    [SerializeField]
    private tk2dUIItem _fullscreenBtn;

    [SerializeField]
    private AudioClip _strikeInitSfx;

    /// <summary>
    /// Info board shown while support skills are explained.
    /// </summary>
    [SerializeField]
    private Transform _comboSkillInfoBoardTransform;

    [SerializeField]
    private GameObject _boostersRootGO;

    /// <summary>
    /// Booster icons popped in one after another during the deposit segment.
    /// </summary>
    [SerializeField]
    private Transform[] _boostersTransform;

    /// <summary>
    /// Job running TextAppearSlowlyCoroutine for the current line; every dialogue step polls
    /// Completed before it accepts a tap.
    /// </summary>
    private Job _textAppearSlowlyJob;

    /// <summary>
    /// Dialogue steps clear this flag only after the line has finished typing. A press made while
    /// the text is still appearing therefore never skips the next step.
    /// </summary>
    private bool _continueBtn;

    /// <summary>
    /// Local positions of the demo hand. Index 0 is where the drag starts; 1 to 3 are the points it
    /// sweeps through. Drag vectors are computed as _handPos[0] minus a point, for example index 1
    /// gives (92, 427, 0).
    /// </summary>
    private Vector3[] _handPos = new Vector3[]
    {
        new Vector3(-111,218,1),
        new Vector3(-203,-209,1),
        new Vector3(-267,-187,1),
        new Vector3(-92,-187,1),
    };

    /// <summary>
    /// Loop flag for DragCoroutine and its two helpers; clearing it ends the demo within a frame.
    /// </summary>
    private bool _playDragJob = true;

    /// <summary>
    /// While true, HoldSlimeHPCoroutine keeps the slime's damage immunity topped up; MainCoroutine
    /// clears it once the boss turn has passed.
    /// </summary>
    private bool _holdSlimeHp = true;

    private bool _holdBossHp = true;

    /// <summary>
    /// Seconds CaptureCoroutine waits before the capture dialogue; KillSlimeIfBossDiesCoroutine
    /// lowers it to 2.
    /// </summary>
    private float _captureWaitDuration = 2.5f;

    /// <summary>
    /// Typing speed for TextAppearSlowlyCoroutine; at 40 characters per second a 0.1 s frame prints
    /// 4 characters.
    /// </summary>
    private float _charPerSec = 40f;

    /// <summary>
    /// Extra shift for the dialogue box on tall screens; stays zero otherwise.
    /// </summary>
    private Vector3 _offset;

    /// <summary>
    /// Prepares the battle for the tutorial and starts MainCoroutine, which drives every later
    /// segment.
    /// </summary>
    public override void AnimateIn(float offset = 0f)
    {
        base.AnimateIn();

        // The lambda is attached each time AnimateIn runs and is never removed in this class.
        _fullscreenBtn.OnDown += () => _continueBtn = true;

        // Example: extents of 1080 by 2160 give a ratio of 2.0 and the box is lowered by 155; 768
        // by 1024 gives 1.33 and it stays put. Reading index 0 assumes every wave has at least one
        // deposit.
        if((tk2dCamera.Instance.ScreenExtents.height/tk2dCamera.Instance.ScreenExtents.width) > 1.75f)
        {
            _offset = new Vector3(0, -155, 0);
        }

        // Turns off the first deposit of every wave so no booster spawns before the deposit
        // segment; DepositTutorialCoroutine sets the chance back to 100.
        for(var i=0; i<CoreGameManager.Setup.StageData.CreepWaves.Length; ++i)
        {
            CoreGameManager.Setup.StageData.CreepWaves[i].Deposits[0].PercentChance = 0f;
        }

        // Parks the box near the bottom of the screen; CaptureCoroutine restores this spot after
        // SkillCoroutine moves it.
        _customForegroundTransform.localPosition = new Vector3(0, -565, -1) + _offset;

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        // Entry sequence that waits on battle state and launches each segment in turn.
        this.StartCoroutine(MainCoroutine());
    }

    private IEnumerator MainCoroutine()
    {
        // TurnNumber stays negative until the battle starts, so nothing is shown before the first
        // turn.
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber < 0)
        {
            yield return null;
        }

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        // dragging tutorial
        yield return new WaitForSeconds(0.5f);
        // Yielding on the started coroutine holds the main sequence until the whole drag segment,
        // including the demo shutdown, has finished.
        yield return this.StartCoroutine(DragTutorialCoroutine());

        // Clears the tilt left by the drag demo so later segments start with an upright hand.
        _handInnerTransform.localRotation = Quaternion.identity;

        // fs tutorial
        for(var i=0; i<SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits.Count; ++i)
        {
            // The first unit to fire AfterFSActivate starts the support skill segment;
            // HandleActivateFS then detaches from every unit so the segment runs once.
            SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[i].AfterFSActivate += HandleActivateFS;
        }
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber < 1)
        {
            // During the first turn, CreepUnits[1] gets one DmgImmuneStack whenever its hp drops
            // below 200 and it has none. The stack is cleared as soon as the turn ends.
            if(SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].CurHp < 200 && SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].StatusControl.Parameters.DmgImmuneStack <= 0)
            {
                SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].StatusControl.Parameters.DmgImmuneStack++;
            }
            yield return null;
        }
        SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].StatusControl.Parameters.DmgImmuneStack = 0;

        // deposit tutorial
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber <= 0)
        {
            yield return null;
        }

        // Waits for the second wave and then for an active player unit, so the boss dialogue opens
        // on a settled board.
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == null)
        {
            yield return null;
        }
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        yield return new WaitForSeconds(1f);

        // boss appear tutorial
        this.StartCoroutine(BossAppearCoroutine());

        // The boss segment runs alongside this one. The turn number is read now so the HP holds
        // last exactly until the next turn begins.
        var turnCount = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;

        this.StartCoroutine(HoldSlimeHPCoroutine());
        this.StartCoroutine(HoldBossHPCoroutine());

        while(SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber <= turnCount)
        {
            yield return null;
        }

        // Clearing the flags lets both hold coroutines exit on their next frame and reset the
        // units' immunity stacks to 0.
        _holdSlimeHp = false;
        _holdBossHp = false;

        // skill tutorial
        this.StartCoroutine(SkillCoroutine());

        // Started now so a boss kill finishes off the slime; that can trigger the capture wait
        // below.
        this.StartCoroutine(KillSlimeIfBossDiesCoroutine());

        // The capture segment starts only after at least one unit has been captured.
        while(CoreGameManager.Earnings.CapturedUnits.Count <= 0)
        {
            yield return null;
        }

        // capture tutorial
        this.StartCoroutine(CaptureCoroutine());

        // The lambda captures this local, so the loop below sees it change when the stage clears.
        var _stageClear = false;
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnStageClear += () =>
        {
            _stageClear = true;
            // Holds the stage end panel back until CongratsCoroutine has finished and clears this
            // flag.
            SolvaraMonoSingleton<CoreGameManager>.Instance.HoldStageEndPanel = true;
        };

        while(!_stageClear)
        {
            yield return null;
        }
        this.StartCoroutine(CongratsCoroutine());
    }

    /// <summary>
    /// Handler for AfterFSActivate. It detaches itself from every first team unit before starting
    /// the support skill segment, so a second activation cannot start the segment again.
    /// </summary>
    private void HandleActivateFS(UnitEntity unit)
    {
        for(var i=0; i<SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits.Count; ++i)
        {
            SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[i].AfterFSActivate -= HandleActivateFS;
        }

        this.StartCoroutine(FSTutorialCoroutine());
    }

    /// <summary>
    /// Intro dialogue and drag demo. It runs at normal time scale with user input already off, and
    /// turns input back on only after the demo has been stopped and its visuals reset.
    /// </summary>
    private IEnumerator DragTutorialCoroutine()
    {
        _activationNode.gameObject.SetActive(true);

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));

        _characterSprite.SetSprite("bobRossHappy");
        _nameTextMesh.text = "Ross";
        // Each line follows the same pattern: start typing, wait for the job to complete, clear
        // _continueBtn, then wait for a fresh tap.
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("OOH! Look Bob, a new Battler is here!"));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        // Relative move of 50 up, played twice as a ping-pong, so the character hops up and
        // returns in 0.3 s.
        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hi, my name's ^cff4fRoss^cffff; and this is ^cff4fBob^cffff, my ^cff4fBattle Sphere^cffff."));
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("We're the representatives of the ^cff4fCouncil of Spherea^cffff for the 496th annual tournament..."));
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        _characterSprite.SetSprite("bobRossAngry");
        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("That's why you're here right? ... Good, let's get started!"));
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        _characterSprite.SetSprite("bobRossHappy");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("^cff4fBattle Spheres^cffff are hurled at your opponents by ^cff4fdragging anywhere^cffff on your screen!"));
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        // Tweens the fader's tk2d alpha over the whole hierarchy before the demo starts.
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_fader.gameObject, .5f, 0f);

        yield return new WaitForSeconds(0.3f);

        // Started without waiting; the demo loops until _playDragJob is cleared below.
        this.StartCoroutine(DragCoroutine());

        // One demo cycle takes about 0.5 + 1.3 + 0.5 + 1 + 0.5 + 0.7 = 4.5 s and the simulated
        // shot fires at about 3.8 s, so a full drag and release has been shown before taps count.
        yield return new WaitForSeconds(4.3f);

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        // One frame lets DragCoroutine and its helpers see the cleared flag and exit, so they
        // cannot redraw the arrow or re-show the hand after the reset below.
        _playDragJob = false;
        yield return null;

        _handGO.SetActive(false);
        _discSpriteTransform.gameObject.SetActive(false);

        // Removes the simulated drag arrow so the player's first real drag starts clean.
        SolvaraMonoSingleton<CoreGameInputController>.Instance.CancelDrag();
        SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(Vector2.zero);
        _handInnerTransform.localRotation = Quaternion.identity;
        _handSprite.scale = Vector3.one;

        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));

        yield return new WaitForSeconds(0.5f);

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);

    }

    /// <summary>
    /// Loops a simulated drag: press, pull to _handPos[1], sweep to 2 and 3, return to 1, release,
    /// then pause. It checks _playDragJob after every step so stopping takes effect quickly.
    /// </summary>
    IEnumerator DragCoroutine()
    {
        _playDragJob = true;

        _handGO.gameObject.SetActive(true);

        while(_playDragJob)
        {
            // Each cycle starts with a zero-length arrow and the hand at the drag start.
            SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(Vector3.zero);
            _handTransform.localPosition = _handPos[0];

            // Tilting the inner hand and squashing the sprite to 0.9 height over 0.5 s reads as a
            // press.
            Go.to(_handInnerTransform, .5f, new TweenConfig().localRotation(new Vector3(0, 0, 25), false).setEaseType(EaseType.SineInOut));
            Go.to(_handSprite, .5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(1f, .9f, 1f))).setEaseType(EaseType.SineInOut));

            var t = 0f;
            // Counts scaled time but checks the flag every frame instead of using WaitForSeconds,
            // so the loop can exit mid-wait.
            while(t < .5f && _playDragJob)
            {
                t += Time.deltaTime;
                yield return null;
            }
            if(!_playDragJob) yield break;

            // The hand moves to _handPos[1] over 1.3 s while the helper grows the arrow at the
            // same pace, from zero to (92, 427).
            Go.to(_handTransform, 1.3f, new TweenConfig().localPosition(_handPos[1], false));

            SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits[0].transform.position);

            yield return this.StartCoroutine(DragCoroutine(1.3f, _handPos[1]));

            if(!_playDragJob) yield break;

            // The sweep drives the arrow from (92, 427) to (156, 405), then to (-19, 405), then
            // back to (92, 427), matching the hand tweens of the same durations.
            Go.to(_handTransform, 0.5f, new TweenConfig().localPosition(_handPos[2], false));

            yield return this.StartCoroutine(DragCoroutine2(0.5f, _handPos[1], _handPos[2]));

            if(!_playDragJob) yield break;

            Go.to(_handTransform, 1f, new TweenConfig().localPosition(_handPos[3], false));

            yield return this.StartCoroutine(DragCoroutine2(1f, _handPos[2], _handPos[3]));

            if(!_playDragJob) yield break;

            Go.to(_handTransform, 0.5f, new TweenConfig().localPosition(_handPos[1], false));

            yield return this.StartCoroutine(DragCoroutine2(0.5f, _handPos[3], _handPos[1]));

            if(!_playDragJob) yield break;

            // Release: the arrow is cancelled and the strike sound plays.
            SolvaraMonoSingleton<CoreGameInputController>.Instance.CancelDrag();

            tk2dUIAudioManager.Instance.Play(_strikeInitSfx);

            // The release effect is activated while the unit's velocity points along (92, 427)
            // scaled by 0.000001. The velocity is zeroed again in the same frame.
            SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits[0].MovementControl.velocity = (_handPos[0] - _handPos[1])*0.000001f;

            SolvaraMonoSingleton<CoreGameInputController>.Instance.ReleaseShotEffect.Activate(SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits[0]);

            SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits[0].MovementControl.velocity = Vector3.zero;

            Go.to(_handInnerTransform, .1f, new TweenConfig().localRotation(new Vector3(0, 0, 0), false));
            Go.to(_handSprite, .1f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(1f, 1f, 1f))).setEaseType(EaseType.SineInOut));

            // The disc starts 100 units in front of the first team unit and moves by 1.5 times the
            // drag vector, (138, 640.5), over 0.3 s while its alpha tweens.
            _discSpriteTransform.gameObject.SetActive(true);
            _discSpriteTransform.transform.position = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[0].transform.position + new Vector3(0,0,-100);
            Go.to(_discSpriteTransform, .3f, new TweenConfig().localPosition((_handPos[0] - _handPos[1])*1.5f, true));
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_discSpriteTransform.gameObject, .3f, .8f, 0);

            // 0.7 s pause after the shot, still checking the flag, before the next cycle.
            t = 0f;
            while(t < .7f && _playDragJob)
            {
                t += Time.deltaTime;
                yield return null;
            }
        }
    }

    /// <summary>
    /// Overload with arguments. It grows the arrow from zero to _handPos[0] minus end over the
    /// duration. t/duration can pass 1 on the last frame, which Vector3.Lerp clamps.
    /// </summary>
    IEnumerator DragCoroutine(float duration, Vector3 end)
    {
        var t = 0f;
        while(t < duration && _playDragJob)
        {
            t += Time.deltaTime;
            SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(Vector3.Lerp(Vector3.zero, _handPos[0] - end, t/duration));
            yield return null;
        }
    }

    /// <summary>
    /// Same as above but between two points, so the arrow follows the hand as it sweeps from start
    /// to end.
    /// </summary>
    IEnumerator DragCoroutine2(float duration, Vector3 start, Vector3 end)
    {
        var t = 0f;
        while(t < duration && _playDragJob)
        {
            t += Time.deltaTime;
            SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(Vector3.Lerp(_handPos[0] - start, _handPos[0] - end, t/duration));
            yield return null;
        }
    }

    /// <summary>
    /// Support skill explanation, started by HandleActivateFS. It freezes the game while the
    /// dialogue is open and chains into the deposit segment when it closes.
    /// </summary>
    private IEnumerator FSTutorialCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        // This scaled wait runs before the pause; once timeScale is 0, WaitForSeconds would never
        // finish.
        yield return new WaitForSeconds(0.35f);

        // Freezes gameplay. Go tweens created after this point use time-scale-independent updates
        // so the dialogue still animates.
        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = false;
        Time.timeScale = 0f;
        _activationNode.SetActive(true);
        Go.defaultUpdateType = UpdateType.TimeScaleIndependentUpdate;

        // One frame passes before the shake is cancelled.
        yield return null;
        SolvaraMonoSingleton<GameField>.Instance.CancelShake();

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        _characterSprite.SetSprite("bobRossHappy");
        _nameTextMesh.text = "Ross";

        // first dialogue
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("WHOA! You activated a ^cff4fSupport Skill^cffff!"));
        // Waits counted in unscaled time are needed while timeScale is 0.
        var t = 0f;
        while(t <= 0.4f)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        _characterSprite.SetSprite("bobRossAngry");

        // second dialogue
        _comboSkillInfoBoardTransform.gameObject.SetActive(true);
        // Go.from plays the board's scale from zero up to its current scale.
        var tween = Go.from(_comboSkillInfoBoardTransform, 0.5f, new TweenConfig().scale(Vector3.zero, false).setEaseType(EaseType.BackOut));
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("^cff4fSupport Skills^cffff activate when ^cff4fBattle Spheres^cffff bump into each other!"));
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        // Finishing the pop-in first keeps it from competing with the shrink tween over the
        // board's scale.
        tween.complete();
        Go.to(_comboSkillInfoBoardTransform, 0.5f, new TweenConfig().scale(Vector3.zero, false).setEaseType(EaseType.QuintIn));



        // Update mode, time scale and toast time scale are restored before the WaitForSeconds
        // below, which would stall at timeScale 0.
        Go.defaultUpdateType = UpdateType.Update;
        Time.timeScale = 1f;
        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = true;

        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));

        yield return new WaitForSeconds(0.5f);

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);

        // The deposit segment only continues after the current turn ends.
        this.StartCoroutine(DepositTutorialCoroutine());
    }

    /// <summary>
    /// Booster explanation. After the support skill segment it waits for the turn to change, spawns
    /// a heal deposit, explains boosters, then turns deposits back on for every wave.
    /// </summary>
    private IEnumerator DepositTutorialCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        var curTurnNumber = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber == curTurnNumber)
        {
            yield return null;
        }

        // If the wave has already changed, it returns before any dialogue, and the deposit chances
        // set to 0 in AnimateIn are left as they are.
        if(SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber != 0) yield break;

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        // Places the heal deposit the dialogue talks about.
        SolvaraMonoSingleton<CoreGameManager>.Instance.CreateDeposit("heal", new Vector3(50, 675));

        yield return new WaitForSeconds(1f);

        _activationNode.SetActive(true);

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));
        _characterSprite.SetSprite("bobRossHappy");

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("YEAH! A ^cff4fHealth Booster^cffff!"));

        _handTransform.localPosition = new Vector3(-458, 77, 1);
        _handTransform.localRotation = Quaternion.identity;
        // Infinite ping-pong tap bob (-1 iterations); it is destroyed when the segment ends.
        var handTween = Go.to(_handInnerTransform, 0.7f, new TweenConfig().localPosition(new Vector3(25, -25), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));
        _handGO.SetActive(true);

        var t = 0f;
        while(t <= 0.5f)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("There are a whole bunch of different ^cff4fBoosters^cffff! - Hit them with your ^cff4fBattle Spheres^cffff and find out each one does!"));
        _boostersRootGO.SetActive(true);

        // Staggered pop-in: booster i starts after i times 0.05 s, so index 3 starts at 0.15 s.
        for(var i=0; i<_boostersTransform.Length; ++i)
        {
            _boostersTransform[i].localScale = Vector3.zero;
            Go.to(_boostersTransform[i], .7f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.ElasticOut).setDelay(i*.05f));
        }
        t = 0f;
        // 1.05 s is the 0.7 s tween plus 0.35 s, the delay of index 7.
        while(t <= 1.05f)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        for(var i=0; i<_boostersTransform.Length; ++i)
        {
            Go.to(_boostersTransform[i], .7f, new TweenConfig().scale(new Vector3(0,0,1), false).setEaseType(EaseType.QuintIn));
        }
        _boostersRootGO.SetActive(false);
        // The looping tween has to be completed and destroyed explicitly.
        handTween.complete();
        handTween.destroy();
        _handGO.SetActive(false);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));

        yield return new WaitForSeconds(0.5f);

        // Undoes AnimateIn by setting every wave's first deposit back to 100 percent.
        for(var i=0; i<CoreGameManager.Setup.StageData.CreepWaves.Length; ++i)
        {
            CoreGameManager.Setup.StageData.CreepWaves[i].Deposits[0].PercentChance = 100f;
        }

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);

    }

    /// <summary>
    /// Boss dialogue, running alongside MainCoroutine while the HP holds are active. The game is
    /// not paused here, so plain WaitForSeconds works.
    /// </summary>
    private IEnumerator BossAppearCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        _activationNode.SetActive(true);

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));

        _characterSprite.SetSprite("bobRossAngry");
        _nameTextMesh.text = "Ross";
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Wh..What in the world of Spherea!?\n\nI don't remember this ^cff4fBoss^cffff being put in the Battle Test..."));

        yield return new WaitForSeconds(0.5f);
        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Take cover! ^cff4fAvoid her attacks^cffff at all costs!! - ^cff4fPositioning and strategy^cffff are key in winning battles!"));

        _handGO.SetActive(true);
        _handTransform.localPosition = new Vector3(-151, 14, 1);
        // Relative ping-pong: the hand glides 400 units down and back, looping without end.
        var handTween = Go.to(_handTransform, 1, new TweenConfig().localPosition(new Vector3(0, -400), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        _characterSprite.SetSprite("bobRossHappy");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Try to aim at bosses' ^cff4fWeak Spots^cffff ... If you can!"));

        _handGO.SetActive(true);
        _handTransform.localPosition = new Vector3(-378, 185, 1);
        // Destroys the previous loop before a new one on the inner transform replaces it, so the
        // outer hand stays at the weak spot position.
        handTween.destroy();
        handTween = Go.to(_handInnerTransform, 0.7f, new TweenConfig().localPosition(new Vector3(25, -25), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        handTween.destroy();
        _handGO.SetActive(false);

        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));
        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("You can do this!"));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        yield return new WaitForSeconds(0.5f);

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);
    }

    /// <summary>
    /// Active skill lesson. It marks skills of units 0 and 2 as usable, brings each icon in front
    /// of the fader with the hand on it, and waits until each skill is used.
    /// </summary>
    private IEnumerator SkillCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;

        _activationNode.SetActive(true);

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("She's too strong! Use your ^cff4fActive Skills^cffff to defeat her!"));
        yield return new WaitForSeconds(0.5f);

        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        // The box moves to an absolute height of -150 without _offset, freeing the bottom bar;
        // CaptureCoroutine moves it back.
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().localPosition(new Vector3(0, -150, -1), false).setEaseType(EaseType.QuintInOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        yield return new WaitForSeconds(0.5f);

        // A counter of 0 makes the skill usable right away; the bottom panel is refreshed to show
        // it.
        SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[0].SpecialSkillTurnsBeforeUsable = 0;
        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UpdateSkillTurns();

        _handGO.SetActive(true);

        // The icon's z is set one unit in front of the fader so it is not dimmed; initPos keeps
        // the old position for restoring.
        var pos = SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[0].transform.position;
        var initPos = pos;
        pos.z = _fader.transform.position.z - 1f;
        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[0].transform.position = pos;

        // The hand sits 15 units in front of the icon, turned 90 degrees, with the tap bob looping
        // on the inner transform.
        _handTransform.position = SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[0].transform.position + new Vector3(0,0,-15);
        var handTween = Go.to(_handInnerTransform, 0.7f, new TweenConfig().localPosition(new Vector3(25, -25), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        _handTransform.localRotation = Quaternion.Euler(0, 0, 90);

        // Use of the skill is detected when the counter moves away from 0.
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[0].SpecialSkillTurnsBeforeUsable == 0)
        {
            yield return null;
        }

        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[0].transform.position = initPos;
        _handGO.SetActive(false);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));

        // 2.2 s of scaled time lets the skill play out with the overlay closed.
        yield return new WaitForSeconds(2.2f);

        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(1, 1, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));
        _characterSprite.SetSprite("bobRossHappy");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("You can use as many ^cff4fActive Skills^cffff as you want during the same turn!"));

        SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[2].SpecialSkillTurnsBeforeUsable = 0;
        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UpdateSkillTurns();
        // The bob tween and the 90 degree turn set for the first icon are still active, so only
        // the position changes.
        _handGO.SetActive(true);

        pos = SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[2].transform.position;
        initPos = pos;
        pos.z = _fader.transform.position.z - 1f;
        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[2].transform.position = pos;
        _handTransform.position = SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[2].transform.position + new Vector3(0,0,-15);


        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        while(SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits[2].SpecialSkillTurnsBeforeUsable == 0)
        {
            yield return null;
        }

        SolvaraMonoSingleton<CoreGameBtmPanel>.Instance.UnitIcons[2].transform.position = initPos;
        _handGO.SetActive(false);
        handTween.complete();
        handTween.destroy();
        _handTransform.localRotation = Quaternion.identity;
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));
        // 3.3 s of scaled time for the second skill before the closing line.
        yield return new WaitForSeconds(3.3f);

        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Alright! Let's bring her down!"));
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(1, 1, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));

        yield return new WaitForSeconds(0.5f);
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);
    }

    /// <summary>
    /// Keeps CreepUnits[1] alive until _holdSlimeHp is cleared. When its hp is under 200 and its
    /// stack is 0 or less, one stack is added. For example, after a hit to 150 the stack becomes 1.
    /// On exit the stack is reset to 0.
    /// </summary>
    private IEnumerator HoldSlimeHPCoroutine()
    {
        _holdSlimeHp = true;
        var slime = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1];
        while(_holdSlimeHp)
        {
            if(slime.CurHp < 200 && slime.StatusControl.Parameters.DmgImmuneStack <= 0)
            {
                slime.StatusControl.Parameters.DmgImmuneStack++;
            }
            yield return null;
        }

        slime.StatusControl.Parameters.DmgImmuneStack = 0;
    }

    /// <summary>
    /// Same hold for CreepUnits[0] with a threshold of 2500; for example, a hit from 2600 down to
    /// 2400 adds one stack.
    /// </summary>
    private IEnumerator HoldBossHPCoroutine()
    {
        _holdBossHp = true;
        var boss = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[0];
        while(_holdBossHp)
        {
            if(boss.CurHp < 2500 && boss.StatusControl.Parameters.DmgImmuneStack <= 0)
            {
                boss.StatusControl.Parameters.DmgImmuneStack++;
            }
            yield return null;
        }

        boss.StatusControl.Parameters.DmgImmuneStack = 0;
    }

    /// <summary>
    /// Waits until the boss is gone or at 0 hp. If the slime is still alive, it is finished off,
    /// and the capture dialogue then follows 2 s after the capture instead of 2.5 s.
    /// </summary>
    private IEnumerator KillSlimeIfBossDiesCoroutine()
    {
        // The comparison with null and the bool test below both use Unity's object check, which
        // also treats destroyed units as missing.
        while(SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[0] != null && SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[0].CurHp > 0)
        {
            yield return null;
        }

        if(SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1] && SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].CurHp > 0)
        {
            // The damage equals the slime's current hp.
            SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].TakeDamage(new DamageObject{OriginalDmg = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].CurHp});
            _captureWaitDuration = 2f;
        }
    }

    /// <summary>
    /// Capture explanation, started after the first capture. It points at where the slime was, or
    /// at a fixed fallback when the slime no longer exists.
    /// </summary>
    private IEnumerator CaptureCoroutine()
    {
        // The position is read before the wait, while the slime may still exist.
        var creepPos = new Vector3(756, 134, -12);

        if(SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1])
        {
            creepPos = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits[1].transform.position;
        }

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        // Scaled wait, run before timeScale is set to 0.
        yield return new WaitForSeconds(_captureWaitDuration);

        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = false;
        Time.timeScale = 0f;
        _activationNode.SetActive(true);
        Go.defaultUpdateType = UpdateType.TimeScaleIndependentUpdate;

        yield return null;
        SolvaraMonoSingleton<GameField>.Instance.CancelShake();

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        // Moves the box back to its bottom spot after SkillCoroutine raised it.
        _customForegroundTransform.localPosition = new Vector3(0, -565, -1) + _offset;
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));
        _characterSprite.SetSprite("bobRossHappy");

        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("NICE! You ^cff4fcaptured^cffff an enemy sphere!"));
        _handGO.SetActive(true);
        _handTransform.position = creepPos + new Vector3(0,-4,-15);
        var handTween = Go.to(_handInnerTransform, 0.7f, new TweenConfig().localPosition(new Vector3(25, -25), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        Go.to(_characterSprite.transform, 0.15f, new TweenConfig().localPosition(new Vector3(0, 50, 0), true).setEaseType(EaseType.SineInOut).setIterations(2, LoopType.PingPong));


        while(!_textAppearSlowlyJob.Completed)
        {
            // timeScale is set to 0 again every frame so the game stays frozen while this dialogue
            // is open, even if it is changed elsewhere.
            Time.timeScale = 0f;
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            Time.timeScale = 0f;
            yield return null;
        }

        _characterSprite.SetSprite("bobRossAngry");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Some enemies can be ^cff4fcaptured^cffff after you defeat them!"));

        while(!_textAppearSlowlyJob.Completed)
        {
            Time.timeScale = 0f;
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            Time.timeScale = 0f;
            yield return null;
        }

        handTween.complete();
        handTween.destroy();

        _handGO.SetActive(false);

        // Restored before the WaitForSeconds below, which needs a running time scale.
        Go.defaultUpdateType = UpdateType.Update;
        Time.timeScale = 1f;
        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = true;
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));

        yield return new WaitForSeconds(0.5f);

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);
    }

    /// <summary>
    /// Closing dialogue after stage clear. It records that the demo game was completed, saves, and
    /// releases the stage end panel held by MainCoroutine.
    /// </summary>
    private IEnumerator CongratsCoroutine()
    {
        // Moves the panel 100 units toward the camera.
        transform.Translate(0,0,-100);

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        yield return new WaitForSeconds(0.5f);

        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = false;
        Time.timeScale = 0f;
        _activationNode.SetActive(true);
        Go.defaultUpdateType = UpdateType.TimeScaleIndependentUpdate;

        yield return null;
        SolvaraMonoSingleton<GameField>.Instance.CancelShake();

        _customForegroundTransform.localScale = new Vector3(0, 0, 1);
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(Vector3.one, false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, .67f))));

        _characterSprite.SetSprite("bobRossHappy");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Hmm...\nYou're really good at this! Are you sure it's your first time?"));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        _characterSprite.SetSprite("bobRossHappy");
        _textAppearSlowlyJob = Job.Make(TextAppearSlowlyCoroutine("Pick up ^cff4fyour own Battle Sphere^cffff, and I'll see you in town!\n\nByeeee!"));

        while(!_textAppearSlowlyJob.Completed)
        {
            yield return null;
        }

        _continueBtn = false;
        while(!_continueBtn)
        {
            yield return null;
        }

        Go.defaultUpdateType = UpdateType.Update;
        Time.timeScale = 1f;
        SolvaraMonoSingleton<UIToastController>.Instance.EnableTimeScale = true;
        Go.to(_customForegroundTransform, 0.5f, new TweenConfig().scale(new Vector3(0, 0, 1), false).setEaseType(EaseType.QuintOut));
        Go.to(_fader, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0, 0, 0, 0))));

        yield return new WaitForSeconds(0.5f);

        // The flag is saved before input returns and the end panel is released.
        SolvaraMonoSingleton<PersistentDataController>.Reference.UserPref.WentThroughDemoGame = true;
        SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;

        _activationNode.SetActive(false);

        SolvaraMonoSingleton<CoreGameManager>.Instance.HoldStageEndPanel = false;
    }

    /// <summary>
    /// Types contentText into the content mesh at _charPerSec. Holding the mouse button shows the
    /// whole line at once, and the coroutine ends 0.3 s later.
    /// </summary>
    private IEnumerator TextAppearSlowlyCoroutine(string contentText)
    {
        _contentTextMesh.text = string.Empty;

        var sb = new StringBuilder();

        var t = 0f;
        // Initial 0.3 s delay in unscaled time, so typing also works while the game is paused.
        while(t <= 0.3f)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        var i = 0;
        var printTimePassed = 0f;
        var charsToPrint = 0;
        while(i < contentText.Length)
        {
            // Input.GetMouseButton reads the held state, so a press that started before this check
            // also skips.
            if(Input.GetMouseButton(0))
            {
                _contentTextMesh.text = contentText;

                t = 0f;
                while(t <= 0.3f)
                {
                    yield return null;
                    t += Time.unscaledDeltaTime;
                }
                break;
            }

            // Each batch starts a fresh timer, so leftover fractional time is dropped.
            printTimePassed = 0f;
            charsToPrint = 0;

            while(charsToPrint < 1)
            {
                yield return null;
                printTimePassed += Time.unscaledDeltaTime;
                // At 60 fps one frame gives 0.0167 * 40 = 0.67, which rounds to 1, so at least one
                // character prints per frame. At 10 fps, 0.1 * 40 gives 4.
                charsToPrint = Mathf.RoundToInt(printTimePassed * _charPerSec);
            }

            var charIndexLimit = Mathf.Clamp(i + charsToPrint, 0, contentText.Length);
            while(i < charIndexLimit)
            {
                // A caret together with the five characters after it, as in ^cff4f, is treated as
                // one unit, so a style code is never printed half-way. The limit is clamped again
                // so it never runs past the end of the text.
                if(contentText[i] == '^')
                {
                    charIndexLimit += 5;
                }
                charIndexLimit = Mathf.Clamp(charIndexLimit, 0, contentText.Length);
                sb.Append(contentText[i]);
                i++;
            }
            // The mesh is updated once per batch with everything printed so far.
            _contentTextMesh.text = sb.ToString();
        }
    }
}

/*
 * Shows a stackable loading overlay: a disc sprite that hops on a reusable tween chain above a
 * "Connecting" text with cycling dots, placed on the camera's centre anchor. AnimateIn claims a
 * slot in StackablePanelStacks.Stacks and takes its z from the panel below and the current
 * non-stackable panel. It then picks the disc sprite from elapsed time, fades the background and
 * starts the text coroutine. The second overload can also schedule an automatic close. AnimateOut
 * frees the slot, fades out, then parks the panel off-screen and pauses the disc tween. _isShowing
 * makes repeated calls to either method no-ops.
 */
using UnityEngine;
using System.Collections;

public class LoadSpinnerDialogPanel : StackablePanel<LoadSpinnerDialogPanel>
{
    [SerializeField] private tk2dSprite _diskSprite;
    [SerializeField] private tk2dTextMesh _loadingText;

    /// <summary>
    /// Built on the first AnimateIn and kept after completion so UpdateLoadingText can restart it;
    /// destroyed in OnDestroy.
    /// </summary>
    private TweenChain _tweenChain;
    /// <summary>
    /// Whole seconds of Time.time, used to keep the same disc when the panel reopens in the same
    /// second it closed.
    /// </summary>
    private int _prevAnimateInTime;
    private int _prevAnimateOutTime;
    static private string _defaultDisplayText = "Connecting";
    /// <summary>
    /// Modulus for the disc index, which keeps sprite names in the range 0 to 149.
    /// </summary>
    static public int MaxUnitNumShown = 150;

    /// <summary>
    /// Text shown before the dots. When null, "Connecting" is used instead; it is read again on
    /// every half-second step, so a change shows while spinning.
    /// </summary>
    public string DisplayText { get; set; }

    public override void AnimateIn(float offset = 0)
    {
        if (_isShowing) { return; }
        _isShowing = true;

        float newZ = 0;

        // Scans from the top down for an empty slot directly above an occupied one, or slot 0,
        // which is the slot right after the contiguous stack. With panels in slots 0 and 1, slot 2
        // is taken and newZ starts at slot 1's z. If every slot is full, no slot is claimed and
        // _stackId keeps its earlier value.
        for (int i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--)
        {
            if (StackablePanelStacks.Stacks[i] == null)
            {
                if (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)
                {
                    _stackId = i;
                    StackablePanelStacks.Stacks[i] = this;

                    if (i - 1 >= 0)
                    {
                        newZ = StackablePanelStacks.Stacks[i - 1].transform.localPosition.z;
                    }

                    break;
                }
            }
        }

        if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null)
        {
            newZ = Mathf.Min(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.transform.localPosition.z, newZ);
        }

        // Minimum at -500 
        if (newZ > -500)
        {
            newZ = -500;
        }

        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy();
        }

        transform.parent = CameraAnchor.Instance.CenterAnchor.transform;
        // Each stack level moves the panel 50 further along negative z: with newZ -600 and
        // _stackId 2, it sits at -600 - 150 + offset = -750 + offset.
        transform.localPosition = new Vector3(0, 0, newZ - (_stackId + 1) * 50 + offset);

        // get next monster, as some part of game previously had connections load their uihudfrinedpanel instance.
        int animInTime = (int)Time.time;
        // Reopening in the same whole second as the last AnimateOut reuses the previous time, so
        // the disc does not change. Otherwise, for example, Time.time 312.7 gives 312 % 150 = 12
        // and sprite "12".
        int currTime = (animInTime == _prevAnimateOutTime) ?  _prevAnimateInTime : animInTime;
        _prevAnimateInTime = currTime;
        int nextUnitIndex = currTime % MaxUnitNumShown;
        // The disc changes only once dynamic assets have loaded and a collection exists for the
        // index; otherwise the previous sprite stays.
        if (DynamicAssetsManager.Instance.IsLoadingComplete)
        {
            tk2dSpriteCollectionData spriteCollectionData = DynamicAssetsManager.Instance.GetDiscsSpriteCollectionByUnit(nextUnitIndex);

            if (spriteCollectionData != null)
            {
                _diskSprite.SetSprite(spriteCollectionData, nextUnitIndex.ToString());
            }
        }

        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy();
        }

        _animateTween = SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.1f, 0f, 0f + 0.34f, null, 0f, true, EaseType.Linear);

        if (_tweenChain == null)
        {
            _tweenChain = new TweenChain();
            // Relative moves of +80 and then -80 on y, so each full play returns the disc to where
            // it started.
            _tweenChain.append(Go.to(_diskSprite.transform, 0.25f, new TweenConfig().localPosition(new Vector3(0, 80, 0), true).setEaseType(EaseType.QuadOut)));
            _tweenChain.append(Go.to(_diskSprite.transform, 0.75f, new TweenConfig().localPosition(new Vector3(0, -80, 0), true).setEaseType(EaseType.BounceOut)));
            _tweenChain.autoRemoveOnComplete = false;
        }

        _tweenChain.play();

        StartCoroutine(UpdateLoadingText());
    }

    /// <summary>
    /// Same steps as the override, plus an optional auto-close. A positive duration starts
    /// WaitAndAnimateOutCoroutine, while zero or the default -1 leaves the panel open until
    /// AnimateOut is called.
    /// </summary>
    public void AnimateIn(float offset, float duration = -1)
    {
        if (_isShowing) { return; }
        _isShowing = true;

        float newZ = 0;

        for (int i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--)
        {
            if (StackablePanelStacks.Stacks[i] == null)
            {
                if (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)
                {
                    _stackId = i;
                    StackablePanelStacks.Stacks[i] = this;

                    if (i - 1 >= 0)
                    {
                        newZ = StackablePanelStacks.Stacks[i - 1].transform.localPosition.z;
                    }

                    break;
                }
            }
        }

        if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null)
        {
            newZ = Mathf.Min(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.transform.localPosition.z, newZ);
        }

        // Minimum at -500 
        if (newZ > -500)
        {
            newZ = -500;
        }

        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy();
        }

        transform.parent = CameraAnchor.Instance.CenterAnchor.transform;
        transform.localPosition = new Vector3(0, 0, newZ - (_stackId + 1) * 50 + offset);

        // get next monster, as some part of game previously had connections load their uihudfrinedpanel instance.
        int animInTime = (int)Time.time;
        int currTime = (animInTime == _prevAnimateOutTime) ? _prevAnimateInTime : animInTime;
        _prevAnimateInTime = currTime;
        int nextUnitIndex = currTime % MaxUnitNumShown;
        if (DynamicAssetsManager.Instance.IsLoadingComplete)
        {
            tk2dSpriteCollectionData spriteCollectionData = DynamicAssetsManager.Instance.GetDiscsSpriteCollectionByUnit(nextUnitIndex);
            if (spriteCollectionData != null)
            {
                _diskSprite.SetSprite(spriteCollectionData, nextUnitIndex.ToString());
            }
        }

        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy();
        }

        _animateTween = SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.1f, 0f, 0f + 0.34f, null, 0f, true, EaseType.Linear);

        if (_tweenChain == null)
        {
            _tweenChain = new TweenChain();
            _tweenChain.append(Go.to(_diskSprite.transform, 0.25f, new TweenConfig().localPosition(new Vector3(0, 80, 0), true).setEaseType(EaseType.QuadOut)));
            _tweenChain.append(Go.to(_diskSprite.transform, 0.75f, new TweenConfig().localPosition(new Vector3(0, -80, 0), true).setEaseType(EaseType.BounceOut)));
            _tweenChain.autoRemoveOnComplete = false;
        }

        _tweenChain.play();

        StartCoroutine(UpdateLoadingText());

        if (duration > 0)
        {
            StartCoroutine(WaitAndAnimateOutCoroutine(duration));
        }
    }

    /// <summary>
    /// Checks once per frame after the first yield. Past the deadline, AnimateOut clears
    /// _isShowing, which ends the loop; an earlier close ends it without action.
    /// </summary>
    private IEnumerator WaitAndAnimateOutCoroutine(float duration)
    {
        float animOutTime = Time.time + duration;

        while (_isShowing)
        {
            yield return null;

            if (Time.time > animOutTime)
            {
                AnimateOut(true);
            }
        }
    }

    public override void AnimateOut(bool setInactive = false)
    {
        if (!_isShowing) { return; }
        _isShowing = false;

        // Frees the stack slot so the next stackable panel can claim it; -1 marks the panel as
        // holding none.
        if (_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
        _stackId = -1;
        transform.parent = null;

        if (_animateTween != null && _animateTween.state == AbstractTween.State.Running)
        {
            _animateTween.destroy();
        }

        _animateTween = SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.1f, 0, null, 0, true, EaseType.Linear);
        // After the fade, the panel is moved out of view to -2000, -2000 and the disc tween is
        // paused. The transform check skips the move if the object has already been destroyed.
        _animateTween.setOnCompleteHandler(tw =>
        {
            if (transform)
            {
                transform.localPosition = new Vector3(-2000, -2000, 0);
            }

            if(_tweenChain != null)
            {
                _tweenChain.pause();
            }
        });

        _loadingText.text = string.Empty;
		
		// Read by the same-second check in AnimateIn.
		_prevAnimateOutTime = (int)Time.time;
    }

    #region Unity Methods

    protected override void OnDestroy()
    {
        if (Go.reference) // avoids application quit errors
        {                    
            if (_tweenChain != null)
            {
                _tweenChain.destroy();
            }
        }        
        
        base.OnDestroy();
    }

    #endregion

    /// <summary>
    /// Every half second, cycles through the text with zero to three dots, restarting the disc hop
    /// at steps 0 and 2, which is once per second. The wait polls _isShowing each frame, so the
    /// loop stops within a frame of AnimateOut.
    /// </summary>
    private IEnumerator UpdateLoadingText()
    {
        int idx = 0;

        while (_isShowing)
        {
            string dot = DisplayText ?? _defaultDisplayText;

            if (idx == 0)
            {
                _loadingText.text = dot;
            }
            else if (idx == 1)
            {
                _loadingText.text = dot + ".";
            }
            else if (idx == 2)
            {
                _loadingText.text = dot + "..";
            }
            else
            {
                _loadingText.text = dot + "...";
            }

            if (idx == 0 || idx == 2)
            {
                _tweenChain.goToAndPlay(0);
            }

            idx++;

            if(idx > 3){
                idx = 0 ;
            }

            float timer = 0.5f;
            while (timer > 0 && _isShowing)
            {
                timer -= Time.deltaTime;
                yield return null;
            }
        }
    }
}

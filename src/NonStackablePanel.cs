/*
 * Base for singleton panels of which only one shows at a time, tracked in
 * NonStackablePanelCurrentDisplay.CurrentDisplayedPanel. AnimateIn records itself as the current
 * panel, sends any previous one out, and slides in from the right. The slide is delayed 0.3s when
 * it replaces another panel. AnimateOut clears the record if this panel holds it, slides right,
 * and on completion unparents the panel and can deactivate it. Both directions also fade the
 * optional background fader.
 */
using UnityEngine;

public abstract class NonStackablePanel<T> : SolvaraMonoSingletonPanel<T> where T : SolvaraMonoSingletonPanel<T>
{
	[SerializeField]
	private Transform _foregroundTransform = null;

	[SerializeField]
	private tk2dSprite _backgroundFader = null;

	/// <summary>
	/// Holds the running slide so a new AnimateIn or AnimateOut can cancel it first. TweenDuration
	/// also reads it.
	/// </summary>
	protected Tween _animateTween;
	protected Tween _fadeTween;

	//basic implementation to pop up a non-stackable panel
	public override void AnimateIn(float offset = 0f)
	{
		if (IsShowing)
		{
			return;
		}
		this.gameObject.SetActive(true);
		PanelBase prevPanel = NonStackablePanelCurrentDisplay.CurrentDisplayedPanel;
		NonStackablePanelCurrentDisplay.CurrentDisplayedPanel = this;
		float delay = 0f;
		if (prevPanel != null)
		{
			delay = 0.3f;
			prevPanel.AnimateOut();
		}

		_isShowing = true;
		this.transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.UnstackablePanelAnchor.transform;
		Transform animateTransform = _foregroundTransform;
		// With a foreground child, the root is pinned at the origin and only the child slides.
		// Otherwise the root itself slides.
		if (_foregroundTransform)
		{
			this.transform.localPosition = Vector3.zero;
			animateTransform = _foregroundTransform;
		}
		else
		{		
			animateTransform = this.transform;
		}
		// Starts off screen at x 1080 with z = -100 + offset, then tweens to an absolute x of 0 at
		// the same z.
		animateTransform.localPosition = new Vector3(1080, 0, -100 + offset);
		if (_animateTween != null && _animateTween.state == TweenState.Running)
		{
			_animateTween.destroy();
		}

		_animateTween = Go.to(animateTransform, 0.7f, new TweenConfig()
			.localPosition(new Vector3(0f, 0f, -100 + offset), false)
			.setEaseType(EaseType.QuintOut)
			.setDelay(delay));

		if (_backgroundFader != null)
		{
			if(_fadeTween != null && _fadeTween.state == TweenState.Running)
			{
				_fadeTween.destroy();
			}

			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.5f, 0, 0.85f, null, 0, true);
		}
	}

	//basic implementation to hide a non-stackable panel
	public override void AnimateOut(bool setInactiveAfterAnimateOut = true)
	{
		if (!IsShowing)
		{
			return;
		}
		_isShowing = false;
		if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel == this)
		{
			NonStackablePanelCurrentDisplay.CurrentDisplayedPanel = null;
		}

		if (_animateTween != null && _animateTween.state == TweenState.Running)
		{
			_animateTween.destroy();
		}
		Transform animateTransform = _foregroundTransform;
		if (animateTransform == null)
		{
			animateTransform = this.transform;
		}
		// z is raised by 100 before the relative +1200 slide. A panel at (0,0,-100) therefore ends
		// at (1200,0,0).
		Vector3 afterPos = animateTransform.localPosition;
		afterPos.z += 100;
		animateTransform.localPosition = afterPos;
		_animateTween = Go.to(animateTransform, 0.3f, new TweenConfig()
			.localPosition(new Vector3(1200f, 0f, 0f), true)
			.setEaseType(EaseType.QuadOut));
		// The completion handler unparents the panel and deactivates it only when asked to.
		_animateTween.setOnCompleteHandler((AbstractTween a) => 
		{
			this.transform.parent = null;
			_animateTween = null;
			if (setInactiveAfterAnimateOut)
			{
				this.gameObject.SetActive(false);
			}
		});

		if (_backgroundFader != null)
		{
			if(_fadeTween != null && _fadeTween.state == TweenState.Running)
			{
				_fadeTween.destroy();
			}

			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.7f, 0, null, 0, true);
		}
	}

	/// <summary>
	/// Assigning this and then clearing it whenever this evaluates true leaves
	/// CurrentDisplayedPanel null before the singleton instance is cleared by the base.
	/// </summary>
	protected override void OnDestroy()
	{
		NonStackablePanel<T> currentDisplay = this;
		NonStackablePanelCurrentDisplay.CurrentDisplayedPanel = currentDisplay;
		if (currentDisplay)
		{
			NonStackablePanelCurrentDisplay.CurrentDisplayedPanel = null;
		}
		base.OnDestroy();
	}

	public float TweenDuration
	{
		get
		{
			// Reports the running slide's duration, or 0 when no slide is running.
			return _animateTween != null && _animateTween.state == TweenState.Running ? _animateTween.duration : 0f;
		}
	}

}

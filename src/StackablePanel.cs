/*
 * Base for panels that pile on top of each other, using the shared ten-slot StackablePanelStacks
 * array. AnimateIn claims the first free slot above the occupied ones, sets its depth from the
 * panel below and from any current non-stackable panel, and scales in while fading the background.
 * AnimateOut frees the slot, unparents the panel, reverses the animation, and then moves the panel
 * off screen.
 */
using UnityEngine;

public abstract class StackablePanel<T> : SolvaraMonoSingletonPanel<T> where T : SolvaraMonoSingletonPanel<T> {
	/// <summary>
	/// Index of this panel's slot, or -1 when it holds none.
	/// </summary>
	protected int _stackId = -1;
	protected AbstractTween _animateTween;

	[SerializeField]
	protected tk2dBaseSprite _backgroundFader;

	[SerializeField]
	protected Transform _foregroundTransform;
	
	protected StackablePanel() {
	}

	public override void AnimateIn(float offset = 0) {
		if(_isShowing) {
			return;
		}
		
		_isShowing = true;

		float prevMinZ = 0;
		// Scans from the top for an empty slot whose lower neighbour is filled, or slot 0. With
		// slots 0 and 1 occupied, the panel takes slot 2. If every slot is full, none is claimed
		// and _stackId keeps its previous value.
		for(int i = StackablePanelStacks.Stacks.Length - 1; i >= 0; i--) {
			if(StackablePanelStacks.Stacks[i] == null && (i == 0 || StackablePanelStacks.Stacks[i - 1] != null)) {
				_stackId = i;
				StackablePanelStacks.Stacks[i] = this;

				if(i - 1 >= 0) {
					prevMinZ = StackablePanelStacks.Stacks[i - 1].transform.localPosition.z;
				}
				
				break;
			}
		}

		if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null) {
			prevMinZ = Mathf.Min(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.transform.localPosition.z, prevMinZ);
		}
		// Depth is capped at -500 or deeper. For an empty stack: prevMinZ is 0, then -500, and
		// slot 0 gives z = -550. A second panel reads -550 and takes slot 1, giving -650.
		if(prevMinZ > -500) {
			prevMinZ = -500;
		}

		if(_animateTween != null && _animateTween.state == TweenState.Running) {
			_animateTween.destroy();
		}
		
		transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
		transform.localPosition = new Vector3(0, 0, prevMinZ - (_stackId + 1) * 50.0f + offset);

		if(_foregroundTransform != null) {
			_foregroundTransform.localScale = Vector3.zero;
		}
		
		// The fade and the scale from 0 to 1 are both inserted at time 0, so they run together in
		// one flow.
		TweenFlow flow = new TweenFlow();
		if(_backgroundFader != null) {
			flow.insert(0, SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.35f, 0, 0.75f, null, 0, true, EaseType.Linear));
		}
		if(_foregroundTransform != null) {
			flow.insert(0, Go.to(_foregroundTransform, 0.35f, new TweenConfig().scale(1, false).setEaseType(EaseType.QuintOut)));
		}
			
		flow.play();

		_animateTween = flow;
	}
	
	public override void AnimateOut(bool setInactive = false) {
		if(!_isShowing) {
			return;
		}

		_isShowing = false;

		if(_stackId >= 0) {
			StackablePanelStacks.Stacks[_stackId] = null;
		}
		_stackId = -1;
		transform.parent = null;

		TweenFlow flow = new TweenFlow();
		if(_backgroundFader != null) {
			flow.insert(0, SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.35f, 0, null, 0, true, EaseType.Linear));
		}
		if(_foregroundTransform != null) {
			flow.insert(0, Go.to(_foregroundTransform, 0.35f, new TweenConfig().scale(0, false).setEaseType(EaseType.QuintOut)));
		}
		flow.play();

		// Checks the transform and _isShowing so that a destroyed panel, or one reopened before
		// the flow finished, is not moved to (-2000,-2000).
		flow.setOnCompleteHandler(delegate(AbstractTween obj) {
			if(transform && !_isShowing) {
				transform.localPosition = new Vector3(-2000, -2000, 0);
			}
		});

		_animateTween = flow;
	}
	
	protected override void OnDestroy () {
		if(_stackId > 0) {
			if(StackablePanelStacks.Stacks[_stackId] == this) {
				StackablePanelStacks.Stacks[_stackId] = null;
			}
		}

		base.OnDestroy ();
	}
}

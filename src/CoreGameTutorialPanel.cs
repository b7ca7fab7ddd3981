/*
 * Tutorial popup that blocks game input while it is shown and restores input when it closes. It
 * displays one illustration object at a time, chosen by a tutorial step.
 */
using System;
using UnityEngine;

public class CoreGameTutorialPanel : StackablePanel<CoreGameTutorialPanel> {
	public enum NodesEnum {
		HowToShoot,
		BonusOnWalls,
		FriendSkill,
		PierceShot,
		Weakness,
		ActiveSkill,
		Capture
	}
	
	[SerializeField]
	private tk2dTextMesh _titleTextMesh;
	
	[SerializeField]
	private tk2dTextMesh _instructionTextMesh;
	
	[SerializeField]
	private tk2dUIItem _okBtn;

	[SerializeField]
	private GameObject[] _nodes;

	private bool _isInitialised;

	/// <summary>
	/// When this is false the Ok button no longer closes the panel, leaving a caller subscribed
	/// through OkBtn to decide when to close it.
	/// </summary>
	[NonSerialized]
	public bool AnimateOutOnOkPressed = true;


	public CoreGameTutorialPanel() {
	}
	
	public tk2dTextMesh TitleTextMesh {
		get {
			return _titleTextMesh;
		}
	}

	public tk2dTextMesh InstructionTextMesh {
		get {
			return _instructionTextMesh;
		}
	}
	
	public tk2dUIItem OkBtn {
		get {
			return _okBtn;
		}
	}
	
	public override void AnimateIn(float offset = 0) {
		base.AnimateIn(offset);

		if(!_isInitialised) {
			_isInitialised = true;

			_okBtn.OnClick += () => { if(AnimateOutOnOkPressed) AnimateOut(true); };
		}

		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
	}
	
	public override void AnimateOut(bool setInactive) {
		base.AnimateOut(setInactive);

		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
	
	public void ShowNode(NodesEnum node) {
		for(int i = 0; i < _nodes.Length; i++) {
			if(_nodes[i] != null) {
				// An entry is active only if its index equals the step's enum value, so Weakness
				// (4) activates index 4; null entries are skipped.
				_nodes[i].gameObject.SetActive(i == (int)node);
			}
		}
	}
}

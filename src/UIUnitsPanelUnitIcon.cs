/*
 * Unit icon in the battle units panel; pressing and holding it opens the unit description panel.
 * Input handlers are hooked up when a user unit is first assigned. The hold start time is static,
 * so one timer is shared by every icon.
 */
using UnityEngine;

public class UIUnitsPanelUnitIcon : SolvaraMonoBehaviour {
	
	public tk2dUIItem UIItem;
	public tk2dSprite IconSprite;
	public tk2dTextMesh PlayerIdxTM;
	public tk2dTextMesh SSCooldownTM;
	public tk2dSprite SkillReadyGlowSprite;
	public Transform ScaleTransform;
	public ParticleSystem ReadyEffectPS;
	
	/// <summary>
	/// PositiveInfinity means no hold is in progress, which makes the elapsed time negative and
	/// keeps the panel from opening.
	/// </summary>
	static float _startOfHoldTime = float.PositiveInfinity;
	
	UserUnit _associatedData;
	bool _assignedBefore;
	public UserUnit AssociatedUserUnit {
		get { return _associatedData; }
		set {
			_associatedData = value;
			
			// Handlers are subscribed only on the first non-null assignment, so reassigning never
			// adds duplicate subscriptions.
			if (_associatedData != null && !_assignedBefore) {
				_assignedBefore = true;
				if (UIItem != null) {
					UIItem.OnDown += HandleOnDown;
					UIItem.OnDownAndHold += HandleOnDownAndHold;
				}
			}
		}
	}

	void HandleOnDown ()
	{
		if (!CoreGameInputController.Instance.EnableUserInput)
		{
			return;
		}

		if (_associatedData == null) {
			return;
		}
		_startOfHoldTime = Time.realtimeSinceStartup;
		
		UIInfoHintTextController.Instance.ShowHintText();
	}
	
	void HandleOnDownAndHold ()
	{
		if (!CoreGameInputController.Instance.EnableUserInput)
		{
			return;
		}
		
		if (_associatedData == null) {
			return;
		}
		
		// Moving off this icon cancels the hold by resetting the shared start time.
		if (tk2dUIManager.Instance.HitUIItem == null || tk2dUIManager.Instance.HitUIItem != UIItem) {
			_startOfHoldTime = float.PositiveInfinity;
			return;
		}
		
		// Fills the hint by elapsed fraction; halfway through the hold duration this reports 0.5.
		UIInfoHintTextController.Instance.RevealPercent = (Time.realtimeSinceStartup - _startOfHoldTime) / GameGlobals.PressAndHoldDuration;
		
		if (Time.realtimeSinceStartup - _startOfHoldTime > GameGlobals.PressAndHoldDuration) {
			UnitDescriptionPanel.Instance.BackBtnPanelToCall = null;
			UnitDescriptionPanel.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowCoreGameUnit;
			UnitDescriptionPanel.Instance.UnitEntityToShow = _associatedData;
			UnitDescriptionPanel.Instance.AnimateIn(0);
			
			// Resetting to infinity after opening stops later hold callbacks from opening the
			// panel again.
			_startOfHoldTime = float.PositiveInfinity;
			UIInfoHintTextController.Instance.HideHintText();
		}
	}
}

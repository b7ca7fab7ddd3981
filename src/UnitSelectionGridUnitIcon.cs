using UnityEngine;

/// <summary>
/// One unit cell of a UnitsSelectionGrid row. The grid handles taps; pressing and holding the cell
/// opens the unit's description, unless DisableUnitDescription is set (the tutorial sets it).
/// </summary>
public class UnitSelectionGridUnitIcon : SolvaraMonoBehaviour
{
	public tk2dUIItem UIItem;
	public tk2dSprite Icon;
	public tk2dSprite IconOverlay;
	public tk2dTextMesh CenterTextMesh;
	public tk2dTextMesh LowerTextMesh;

	public UserUnitData AssociatedPlayerUnitData { get; set; }
	public bool DisableUnitDescription { get; set; }

	/// <summary>
	/// Positive infinity means no hold is in progress.
	/// </summary>
	private float _startOfHoldTime = float.PositiveInfinity;

	private void Start()
	{
		UIItem.OnDown += HandleOnDown;
		UIItem.OnDownAndHold += HandleOnDownAndHold;
	}

	private void HandleOnDown()
	{
		if (AssociatedPlayerUnitData == null || DisableUnitDescription)
		{
			return;
		}
		_startOfHoldTime = Time.realtimeSinceStartup;
		SolvaraMonoSingleton<UIInfoHintTextController>.Instance.ShowHintText();
	}

	private void HandleOnDownAndHold()
	{
		if (AssociatedPlayerUnitData == null || DisableUnitDescription || float.IsPositiveInfinity(_startOfHoldTime))
		{
			return;
		}
		// Dragging off the cell (or scrolling the grid) cancels the hold.
		if (tk2dUIManager.Instance.HitUIItem != UIItem)
		{
			_startOfHoldTime = float.PositiveInfinity;
			SolvaraMonoSingleton<UIInfoHintTextController>.Instance.HideHintText();
			return;
		}
		SolvaraMonoSingleton<UIInfoHintTextController>.Instance.RevealPercent = (Time.realtimeSinceStartup - _startOfHoldTime) / GameGlobals.PressAndHoldDuration;
		if (Time.realtimeSinceStartup - _startOfHoldTime > GameGlobals.PressAndHoldDuration)
		{
			_startOfHoldTime = float.PositiveInfinity;
			SolvaraMonoSingleton<UIInfoHintTextController>.Instance.HideHintText();
			SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = NonStackablePanelCurrentDisplay.CurrentDisplayedPanel;
			SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
			SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = AssociatedPlayerUnitData;
			SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(0f);
		}
	}
}

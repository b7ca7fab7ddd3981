using UnityEngine;

/// <summary>
/// Small unit icon with its level, used in team rows; AssociatedUserUnit is the unit shown, or null
/// for an empty slot.
/// </summary>
public class TeamPanelUnitIcon : SolvaraMonoBehaviour
{
	public tk2dUIItem UIItem;
	public tk2dSprite IconSprite;
	public tk2dTextMesh LevelTextMesh;

	public UserUnitData AssociatedUserUnit { get; set; }

	/// <summary>
	/// An empty slot takes the "blank" sprite of unit 1's icon collection and no level.
	/// </summary>
	public void Display(UserUnitData unit)
	{
		AssociatedUserUnit = unit;
		if (unit == null)
		{
			IconSprite.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), "blank");
			LevelTextMesh.text = string.Empty;
			return;
		}
		IconSprite.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(unit.UnitNum), unit.UnitNum.ToString());
		UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unit.UnitNum);
		LevelTextMesh.text = "Lv " + unit.CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl);
	}
}

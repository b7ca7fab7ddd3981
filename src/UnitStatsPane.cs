using UnityEngine;

/// <summary>
/// A unit's level, exp, HP/ATK/SPD/REC and lore. Stats follow UserUnit's own formula: base plus the
/// floored per-level gain, plus bless points, times the attribute-type multiplier, floored. A gain
/// to show (fusion exp, blessings, battle statuses) is written after the value as "+n".
/// </summary>
public class UnitStatsPane : SolvaraMonoBehaviour
{
	public tk2dSlicedSprite BackgroundSlicedSprite;
	public tk2dTextMesh LevelTextMesh;
	public GameObject ExpRootNode;
	public tk2dTextMesh LoreTextMesh;

	[SerializeField]
	private SolvaraProgressBar _expBar;
	[SerializeField]
	private tk2dTextMesh _expTextMesh;
	[SerializeField]
	private tk2dTextMesh _hpTextMesh;
	[SerializeField]
	private tk2dTextMesh _atkTextMesh;
	[SerializeField]
	private tk2dTextMesh _spdTextMesh;
	[SerializeField]
	private tk2dTextMesh _recTextMesh;

	/// <summary>
	/// A unit of the given type at lvl with exp into that level; the bless values are stat points.
	/// </summary>
	public void UpdateUI(UnitData unitData, AttributeTypeEnum attrType, int lvl, int exp, int hpBless, int atkBless, int spdBless, int recBless)
	{
		LevelTextMesh.text = "Lv " + lvl + "/" + unitData.MaxLvl;
		UpdateExp(lvl, exp, unitData.MaxLvl, UserUnitData.ExpRequiredToReachNextLevel(lvl, unitData.ExpCurve));
		SetStat(_hpTextMesh, Stat(unitData.HPBase, unitData.HPGain, lvl, hpBless, AttributeEnum.HP, attrType), 0);
		SetStat(_atkTextMesh, Stat(unitData.AtkBase, unitData.AtkGain, lvl, atkBless, AttributeEnum.ATK, attrType), 0);
		SetStat(_spdTextMesh, Stat(unitData.SpdBase, unitData.SpdGain, lvl, spdBless, AttributeEnum.SPD, attrType), 0);
		SetStat(_recTextMesh, Stat(unitData.RecBase, unitData.RecGain, lvl, recBless, AttributeEnum.REC, attrType), 0);
		LoreTextMesh.text = unitData.Lore;
	}

	/// <summary>
	/// An owned unit now, with the gain from expAddition more exp and the given extra bless points.
	/// </summary>
	public void UpdateUIWithAddition(UnitData unitData, UserUnitData unit, int expAddition = 0, float hpAddition = 0f, float atkAddition = 0f, float spdAddition = 0f, float recAddition = 0f)
	{
		int lvl = unit.CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl);
		int newLvl = 1;
		int expAtNewLvl = 0;
		UserUnitData.CalculateCurLvlAndExp(unit.Exp + expAddition, unitData.ExpCurve, unitData.MaxLvl, ref newLvl, ref expAtNewLvl);

		LevelTextMesh.text = "Lv " + lvl + (newLvl > lvl ? " +" + (newLvl - lvl) : string.Empty) + "/" + unitData.MaxLvl;
		UpdateExp(newLvl, expAtNewLvl, unitData.MaxLvl, UserUnitData.ExpRequiredToReachNextLevel(newLvl, unitData.ExpCurve));

		float hpBless = unit.HpBless * unitData.HPBlessMult;
		float atkBless = unit.AtkBless * unitData.AtkBlessMult;
		float spdBless = unit.SpdBless * unitData.SpdBlessMult;
		float recBless = unit.RecBless * unitData.RecBlessMult;
		int hp = Stat(unitData.HPBase, unitData.HPGain, lvl, hpBless, AttributeEnum.HP, unit.AttrType);
		int atk = Stat(unitData.AtkBase, unitData.AtkGain, lvl, atkBless, AttributeEnum.ATK, unit.AttrType);
		int spd = Stat(unitData.SpdBase, unitData.SpdGain, lvl, spdBless, AttributeEnum.SPD, unit.AttrType);
		int rec = Stat(unitData.RecBase, unitData.RecGain, lvl, recBless, AttributeEnum.REC, unit.AttrType);
		SetStat(_hpTextMesh, hp, Stat(unitData.HPBase, unitData.HPGain, newLvl, hpBless + hpAddition, AttributeEnum.HP, unit.AttrType) - hp);
		SetStat(_atkTextMesh, atk, Stat(unitData.AtkBase, unitData.AtkGain, newLvl, atkBless + atkAddition, AttributeEnum.ATK, unit.AttrType) - atk);
		SetStat(_spdTextMesh, spd, Stat(unitData.SpdBase, unitData.SpdGain, newLvl, spdBless + spdAddition, AttributeEnum.SPD, unit.AttrType) - spd);
		SetStat(_recTextMesh, rec, Stat(unitData.RecBase, unitData.RecGain, newLvl, recBless + recAddition, AttributeEnum.REC, unit.AttrType) - rec);
		LoreTextMesh.text = unitData.Lore;
	}

	/// <summary>
	/// A unit in battle: its own stats, with what its statuses add on top.
	/// </summary>
	public void UpdateUI(UnitEntity unit)
	{
		LevelTextMesh.text = "Lv " + unit.Level + "/" + unit.AssignedUnitData.MaxLvl;
		SetStat(_hpTextMesh, unit.UnitHp, unit.TotalHp - unit.UnitHp);
		SetStat(_atkTextMesh, unit.UnitAtk, unit.TotalAtk - unit.UnitAtk);
		SetStat(_spdTextMesh, unit.UnitSpd, unit.TotalSpd - unit.UnitSpd);
		SetStat(_recTextMesh, unit.UnitRec, unit.TotalRec - unit.UnitRec);
	}

	/// <summary>
	/// A form the user never owned: everything but its level cap is hidden.
	/// </summary>
	public void UpdateUIUnknown(UnitData unitData)
	{
		LevelTextMesh.text = "Lv 1/" + unitData.MaxLvl;
		_expBar.Value = 0f;
		_expTextMesh.text = _hpTextMesh.text = _atkTextMesh.text = _spdTextMesh.text = _recTextMesh.text = LoreTextMesh.text = "???";
	}

	private static int Stat(int baseVal, float gain, int lvl, float bless, AttributeEnum attr, AttributeTypeEnum attrType)
	{
		return Mathf.FloorToInt((baseVal + Mathf.FloorToInt(gain * (lvl - 1)) + bless) * UserUnitData.GetAttrTypeMultiplier(attr, attrType));
	}

	private static void SetStat(tk2dTextMesh textMesh, int value, int addition)
	{
		textMesh.text = addition > 0 ? value + " +" + addition : value.ToString();
	}

	/// <summary>
	/// At the level cap the bar is full and shows MAX.
	/// </summary>
	private void UpdateExp(int lvl, int expAtLvl, int maxLvl, int expToNextLvl)
	{
		bool isMax = lvl >= maxLvl;
		_expBar.Value = isMax ? 1f : (float)expAtLvl / expToNextLvl;
		_expTextMesh.text = isMax ? "MAX" : "NEXT " + (expToNextLvl - expAtLvl);
	}
}

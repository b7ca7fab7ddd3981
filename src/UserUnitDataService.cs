using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Server calls on the player's units: summoning, fusion, evolution, selling, teams and leader.
/// What the unit screens show beforehand (exp, blessings and coins of a fusion, the evolved form,
/// the coins of a sale) is worked out here the same way; the server rolls what is random and keeps
/// the books.
/// </summary>
public class UserUnitDataService : SolvaraMonoSingleton<UserUnitDataService>
{
	public enum GachaType
	{
		Gem,
		Orb
	}

	public class GachaReturnData : ServerCall.Reply
	{
		[JsonIgnore]
		public UserUnitData[] Units { get { return NewUnits; } }
	}

	public class FuseUnitReturnData : ServerCall.Reply
	{
		/// <summary>
		/// The exp bonus rolled by the server: 1, 1.5, 2 or 3.
		/// </summary>
		public float Multiplier = 1f;
	}

	public class EvolveUnitReturnData : ServerCall.Reply
	{
		[JsonIgnore]
		public UserUnitData EvolvedUnit;
	}

	public class SellUnitsReturnData : ServerCall.Reply
	{
		public int Coins;
	}

	public event Action<GachaReturnData> OnGachaComplete;
	public event Action<FuseUnitReturnData> OnFusionComplete;
	public event Action<EvolveUnitReturnData> OnEvolveComplete;
	public event Action<SellUnitsReturnData> OnSellComplete;

	UserData User
	{
		get { return SolvaraMonoSingleton<PersistentDataController>.Instance.User; }
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	static UnitData GameData(int unitNum)
	{
		return SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);
	}

	static string[] Ids(UserUnitData[] units)
	{
		string[] ids = new string[units.Length];
		for (int i = 0; i < units.Length; i++)
		{
			ids[i] = units[i].MongoId;
		}
		return ids;
	}

	public void GachaUnit(GachaType type, int count)
	{
		int cost = (type == GachaType.Gem ? GameGlobals.GemGachaCost : GameGlobals.OrbGachaCost) * count;

		Hashtable data = new Hashtable();
		data["type"] = (int)type;
		data["count"] = count;
		data["cost"] = cost;
		ServerCall.Send<GachaReturnData>("/unitGacha.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				Debug.LogWarning("Summon refused: " + error);
				return;
			}
			if (type == GachaType.Gem)
			{
				User.Records.ServerUpdated.GemsUsedToSummonUnits += cost;
			}
			else
			{
				User.Records.ServerUpdated.TotalOrbsUsed += cost;
			}
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			if (OnGachaComplete != null) { OnGachaComplete(reply); }
		}, true);
	}

	/// <summary>
	/// Fuses the materials into the main unit, which is changed in place. A material gives its
	/// fusion exp plus 60% of its own exp (1.5 times for the main unit's element), one skill exp
	/// for each skill it shares with the main unit, and its blessing if it is a blessing unit; the
	/// coins are ten per main-unit level (below max) and per material level, for each material.
	/// </summary>
	public void FuseUnits(UserUnitData mainUnit, UserUnitData[] materials)
	{
		UnitData main = GameData(mainUnit.UnitNum);
		int mainLvl = mainUnit.CalculateCurLvl(main.ExpCurve, main.MaxLvl);
		int exp = 0;
		int coins = 0;
		int[] skills = new int[5];
		int[] bless = new int[4];
		int blessCount = mainUnit.HpBless + mainUnit.AtkBless + mainUnit.SpdBless + mainUnit.RecBless;
		List<UnitData> blessings = new List<UnitData>();

		for (int i = 0; i < materials.Length; i++)
		{
			UnitData mat = GameData(materials[i].UnitNum);
			int matExp = mat.FusionExp + Mathf.FloorToInt(materials[i].Exp * 0.6f);
			if (mat.Elem == main.Elem)
			{
				matExp = Mathf.FloorToInt(matExp * 1.5f);
			}
			exp += matExp;

			if (mainLvl < main.MaxLvl)
			{
				coins += mainLvl * 10;
			}
			coins += materials[i].CalculateCurLvl(mat.ExpCurve, mat.MaxLvl) * 10;

			if (mat.SS == main.SS) skills[0]++;
			if (mat.FS == main.FS) skills[1]++;
			for (int p = 0; p < 3 && main.Passives != null && p < main.Passives.Length; p++)
			{
				if (mat.Passives != null && Array.IndexOf(mat.Passives, main.Passives[p]) >= 0) skills[2 + p]++;
			}

			if (mat.MaxLvl == 1 && mat.Passives != null && mat.Passives.Length > 0)
			{
				if (mat.Passives[0].Contains("Bless"))
				{
					blessings.Add(mat);
				}
				else if (mat.Passives[0].Contains("Purify"))
				{
					bless[0] = -mainUnit.HpBless;
					bless[1] = -mainUnit.AtkBless;
					bless[2] = -mainUnit.SpdBless;
					bless[3] = -mainUnit.RecBless;
				}
			}
		}

		// Blessings are applied from the lowest rarity up, up to each blessing's own cap.
		blessings.Sort((x, y) => x.Rarity.CompareTo(y.Rarity));
		for (int i = 0; i < blessings.Count; i++)
		{
			BlessingPS blessing = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.ps, blessings[i].Passives[0]) as BlessingPS;
			if (blessing != null && blessCount < blessing.BlessMaxLevel)
			{
				blessCount++;
				bless[(int)blessing.AttributeType]++;
			}
		}

		Hashtable data = new Hashtable();
		data["unitId"] = mainUnit.MongoId;
		data["materials"] = Ids(materials);
		data["exp"] = exp;
		data["coins"] = coins;
		data["skills"] = skills;
		data["bless"] = bless;
		ServerCall.Send<FuseUnitReturnData>("/unitFuse.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Fusion", error, "Ok", null, true, false);
				return;
			}
			mainUnit.Exp += Mathf.FloorToInt(exp * reply.Multiplier);
			mainUnit.SSExp += skills[0];
			mainUnit.FSExp += skills[1];
			mainUnit.PS1Exp += skills[2];
			mainUnit.PS2Exp += skills[3];
			mainUnit.PS3Exp += skills[4];
			mainUnit.HpBless += bless[0];
			mainUnit.AtkBless += bless[1];
			mainUnit.SpdBless += bless[2];
			mainUnit.RecBless += bless[3];
			User.Records.ServerUpdated.LevelUpFusions++;
			User.Records.ServerUpdated.UnitsFusedForLeveling += materials.Length;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			if (OnFusionComplete != null) { OnFusionComplete(reply); }
		}, true);
	}

	/// <summary>
	/// Evolves the unit in place into its evolved form at level 1, for the coins its game data asks.
	/// </summary>
	public void EvolveUnit(UserUnitData unit, int evolveToUnitNum, UserUnitData[] materials)
	{
		int coins = 0;
		EvolveData[] forms = GameData(unit.UnitNum).EvolvedForms;
		for (int i = 0; forms != null && i < forms.Length; i++)
		{
			if (forms[i].EvolveToUnitNum == evolveToUnitNum) coins = forms[i].CoinCost;
		}

		Hashtable data = new Hashtable();
		data["unitId"] = unit.MongoId;
		data["evolveTo"] = evolveToUnitNum;
		data["materials"] = Ids(materials);
		data["coins"] = coins;
		ServerCall.Send<EvolveUnitReturnData>("/unitEvolve.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", error, "Ok", null, true, false);
				return;
			}
			unit.UnitNum = evolveToUnitNum;
			unit.Exp = 0;
			User.Records.ServerUpdated.EvolveFusions++;
			User.Records.ServerUpdated.UnitsFusedForEvolution += materials.Length;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			reply.EvolvedUnit = unit;
			if (OnEvolveComplete != null) { OnEvolveComplete(reply); }
		}, true);
	}

	/// <summary>
	/// Sells the units for their sell value plus their sell value per level above the first.
	/// </summary>
	public void SellUnits(UserUnitData[] units)
	{
		int coins = 0;
		for (int i = 0; i < units.Length; i++)
		{
			UnitData unitData = GameData(units[i].UnitNum);
			coins += unitData.SellValue + (units[i].CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl) - 1) * unitData.SellValueLvl;
		}

		Hashtable data = new Hashtable();
		data["units"] = Ids(units);
		data["coins"] = coins;
		ServerCall.Send<SellUnitsReturnData>("/unitSell.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				Debug.LogWarning("Sale refused: " + error);
				return;
			}
			User.Records.ServerUpdated.CoinsFromSellingUnits += coins;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			if (OnSellComplete != null) { OnSellComplete(reply); }
		}, true);
	}

	/// <summary>
	/// Sends the three teams, the active team and the units' locks.
	/// </summary>
	public void UpdateTeamSetup()
	{
		List<string> locked = new List<string>();
		for (int i = 0; i < User.Units.Count; i++)
		{
			if (User.Units[i].Lock) locked.Add(User.Units[i].MongoId);
		}
		User.LockedUnits = locked;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

		Hashtable data = new Hashtable();
		data["teams"] = User.TeamData;
		data["activeTeam"] = User.ActiveTeamIndex;
		data["locked"] = locked;
		ServerCall.Send<ServerCall.Reply>("/unitUpdateTeamSetup.php", data, null);
	}

	public void SetLeaderUnit(UserUnitData unit)
	{
		Hashtable data = new Hashtable();
		data["unitId"] = unit.MongoId;
		ServerCall.Send<ServerCall.Reply>("/unitSetLeader.php", data, null);
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
	}

	/// <summary>
	/// Books the end of the main-menu tutorial with the time the tutorial panel recorded.
	/// </summary>
	public void CompleteTutorial()
	{
		Hashtable data = new Hashtable();
		data["time"] = User.Progression.TutorialClearedTimestamp;
		ServerCall.Send<ServerCall.Reply>("/userCompleteTutorial.php", data, null);
	}
}

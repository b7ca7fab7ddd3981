using System;
using UnityEngine;

/// <summary>
/// Build settings and game rules shared by every scene. The server addresses come from the
/// setting GAME_SERVER_URL (e.g. "http://127.0.0.1:8080"), read each time they are asked for.
/// </summary>
public static class GameGlobals
{
	public enum RegionEnum
	{
		Global,
		MiddleEast,
		F2P
	}

	public enum ConnectionTypeEnum
	{
		Dev,
		Staging,
		Live
	}

	/// <summary>
	/// The older name of ConnectionTypeEnum that some callers still use.
	/// </summary>
	public static class SeverType
	{
		public const ConnectionTypeEnum Dev = ConnectionTypeEnum.Dev;
	}

	/// <summary>
	/// The region the game is released in: the setting GAME_REGION (Global, MiddleEast or F2P),
	/// Global when it is not set.
	/// </summary>
	public static RegionEnum Region
	{
		get
		{
			RegionEnum region;
			return Enum.TryParse(Environment.GetEnvironmentVariable("GAME_REGION"), true, out region) ? region : RegionEnum.Global;
		}
	}
	public const ConnectionTypeEnum ConnectionType = ConnectionTypeEnum.Live;
	public const bool ActivateAnalytics = true;

	public const int Build = 100;
	/// <summary>
	/// Players only meet in Photon rooms of the same build string.
	/// </summary>
	public const string PhotonBuildString = "bs1.0.100";
	public const string APP_STORE_URL = "https://play.google.com/store/apps/details?id=com.example.battlespheres";

	public static string WebServerAddr
	{
		get { return ServerUrl; }
	}

	public static string WebServerAddrHttp
	{
		get { return ServerUrl; }
	}

	public static string ChatServerAddr
	{
		get { return ServerUrl; }
	}

	static string ServerUrl
	{
		get { return (Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? string.Empty).TrimEnd('/'); }
	}

	public const int NumTeamsTotal = 3;
	public const int MaxUserLevel = 100;
	public const int MaxSkillLvl = 10;
	public const float PressAndHoldDuration = 1f;

	/// <summary>
	/// Seconds for one stamina point to come back.
	/// </summary>
	public const int LifeGainInterval = 300;
	public const int ArenaStaminaCap = 5;
	/// <summary>
	/// Seconds for one arena ticket to come back.
	/// </summary>
	public const int ArenaStaminaGainInterval = 1800;

	// Gem prices: the shop dialogs tell 10 gems for a stamina refill and for 5 box slots; a premium summon is the
	// 50 gems that the summon tutorial waits for.
	public const int StaminaRefillCost = 10;
	public const int ArenaStaminaRefillCost = 5;
	public const int BoxExpandCost = 10;
	public const int UnlockChapterGem = 10;
	public const int GemGachaCost = 50;
	// Orb price.
	public const int OrbGachaCost = 200;

	public const int TotalReferralsAllowed = 10;

	/// <summary>
	/// Gems to revive a team: 5 for the first revive of a stage, 5 more for each one after.
	/// </summary>
	public static int ReviveCost(int reviveCount)
	{
		return 5 * (reviveCount + 1);
	}

	/// <summary>
	/// The disc art ("discSmall1".."discSmall5") goes up to rarity 5; rarer units share the last.
	/// </summary>
	public static int UnitRarityToDiskSpriteNumber(int rarity)
	{
		return Mathf.Clamp(rarity, 1, 5);
	}
}

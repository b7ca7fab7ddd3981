using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The arena: the player's standing (rating, rank, wins, victory aura) and the season, the leagues
/// with their weekly rewards, the opponents to battle, the rankings and the past champions, and the
/// start and result of a match. The lists are pulled when first asked for; Reset drops them.
/// </summary>
public class ArenaService : SolvaraMonoSingleton<ArenaService>
{
	class ArenaReturnData : ServerCall.Reply
	{
		public int Period;
		public int MyRating;
		public int MyRank;
		public int MyWins;
		public int MyVictoryAura;
		public int VictoryAuraExpiry;
		public List<ArenaWeeklyRewards> Rewards;
		public List<ArenaOpponentData> Opponents;
		public List<ArenaOpponentData> Rankings;
		public List<ArenaHallOfFamerData> HallOfFame;
		public UserUnitData[] DefenseTeam;
		public ArenaGameData Game;
	}

	public List<ArenaWeeklyRewards> ArenaWeeklyRewardsList { get; private set; }
	public List<ArenaOpponentData> OpponentList { get; private set; }
	public List<ArenaOpponentData> ArenaRankingTopList { get; private set; }
	public List<ArenaHallOfFamerData> ArenaPrevRankingTopList { get; private set; }
	public ArenaGameData CurArenaGame { get; private set; }

	/// <summary>
	/// The arena season, which also limits the valor shop's purchases.
	/// </summary>
	public int Period { get; private set; }
	public int MyRating { get; private set; }
	public int MyRank { get; private set; }
	public int MyWins { get; private set; }
	public int MyVictoryAura { get; private set; }
	public int MyRatingAtStartOfMatch { get; private set; }

	/// <summary>
	/// The highest league whose rank (0 = any) and rating the player meets, as ArenaOpponentData.League.
	/// </summary>
	public int MyLeague
	{
		get
		{
			if (ArenaWeeklyRewardsList == null)
			{
				return 0;
			}
			for (int i = ArenaWeeklyRewardsList.Count - 1; i >= 0; i--)
			{
				ArenaWeeklyRewards league = ArenaWeeklyRewardsList[i];
				if ((MyRank <= league.ReqRank || league.ReqRank == 0) && MyRating >= league.ReqRating)
				{
					return i;
				}
			}
			return 0;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void Reset()
	{
		ArenaWeeklyRewardsList = null;
		OpponentList = null;
		ArenaRankingTopList = null;
		ArenaPrevRankingTopList = null;
		CurArenaGame = null;
	}

	public string LeagueToString(int league)
	{
		if (ArenaWeeklyRewardsList != null && league >= 0 && league < ArenaWeeklyRewardsList.Count)
		{
			return ArenaWeeklyRewardsList[league].Name;
		}
		return "League " + (league + 1);
	}

	/// <summary>
	/// The arena's bonus HP for a player level: one percent a level.
	/// </summary>
	public float CalBonusHpMultiplier(int lvl)
	{
		return Mathf.Clamp(lvl, 0, GameGlobals.MaxUserLevel) * 0.01f;
	}

	/// <summary>
	/// Every reply carries the player's standing.
	/// </summary>
	void Send(string php, Hashtable data, Action<ArenaReturnData> onComplete, bool dialog = false)
	{
		ServerCall.Send<ArenaReturnData>(php, data, (reply, error) =>
		{
			if (reply != null)
			{
				Period = reply.Period;
				MyRating = reply.MyRating;
				MyRank = reply.MyRank;
				MyWins = reply.MyWins;
				MyVictoryAura = reply.MyVictoryAura;
				UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
				user.ArenaVictoryAura = reply.MyVictoryAura;
				user.ArenaVictoryAuraExpiry = reply.VictoryAuraExpiry;
			}
			else
			{
				Debug.LogWarning(php + " refused: " + error);
			}
			if (onComplete != null) { onComplete(reply); }
		}, dialog);
	}

	public void GetRankingRewards(Action onComplete)
	{
		Send("/arenaGetRewards.php", null, (reply) =>
		{
			if (reply != null) { ArenaWeeklyRewardsList = reply.Rewards; }
			if (onComplete != null) { onComplete(); }
		});
	}

	public void GetArenaTopRankings(Action<bool> onComplete)
	{
		Send("/arenaGetRankings.php", null, (reply) =>
		{
			if (reply != null) { ArenaRankingTopList = reply.Rankings; }
			if (onComplete != null) { onComplete(reply != null); }
		});
	}

	public void GetArenaPrevTopRankings(Action<bool> onComplete)
	{
		Send("/arenaGetHallOfFame.php", null, (reply) =>
		{
			if (reply != null) { ArenaPrevRankingTopList = reply.HallOfFame; }
			if (onComplete != null) { onComplete(reply != null); }
		});
	}

	/// <summary>
	/// The opponents to battle; a refresh draws new ones for an arena ticket.
	/// </summary>
	public void GetArenaOpponents(bool refresh, Action onComplete)
	{
		Hashtable data = new Hashtable();
		data["refresh"] = refresh;
		Send("/arenaGetOpponents.php", data, (reply) =>
		{
			if (reply != null) { OpponentList = reply.Opponents; }
			if (onComplete != null) { onComplete(); }
		}, refresh);
	}

	public void GetUserDefenseTeam(string userId, Action<string, UserUnitData[]> onComplete)
	{
		Hashtable data = new Hashtable();
		data["userId"] = userId;
		Send("/arenaGetDefenseTeam.php", data, (reply) =>
		{
			if (onComplete != null) { onComplete(userId, reply == null ? new UserUnitData[0] : reply.DefenseTeam); }
		});
	}

	/// <summary>
	/// Starts a match against the opponent's defence team for an arena ticket; the team becomes the
	/// player's own defence team.
	/// </summary>
	public void StartArenaGame(ArenaOpponentData opponent, UserUnitData[] team, Action<bool> onComplete)
	{
		List<string> teamIds = new List<string>();
		for (int i = 0; i < team.Length; i++)
		{
			if (team[i] != null) teamIds.Add(team[i].MongoId);
		}

		Hashtable data = new Hashtable();
		data["opponentId"] = opponent.MongoId;
		data["team"] = teamIds;
		Send("/arenaStartGame.php", data, (reply) =>
		{
			if (reply != null)
			{
				CurArenaGame = reply.Game;
				MyRatingAtStartOfMatch = MyRating;
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.ArenaStagesAttempted++;
				SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			}
			if (onComplete != null) { onComplete(reply != null); }
		}, true);
	}

	/// <summary>
	/// Books the match: a win gives the game's coins, gems, valor and stamina and its rating; a loss
	/// its lower rating. A match is booked once; a second submission only answers the standing.
	/// </summary>
	public void SubmitGameResult(CoreGameSetup setup, CoreGameEarnings earnings, bool won, Action<bool> onComplete)
	{
		Hashtable data = new Hashtable();
		data["gameId"] = CurArenaGame == null ? setup.GameInstanceId : CurArenaGame.MongoId;
		data["won"] = won;
		Send("/arenaSubmitResult.php", data, (reply) =>
		{
			if (reply != null && OpponentList != null && CurArenaGame != null && won)
			{
				ArenaOpponentData opponent = OpponentList.Find((o) => o.MongoId == CurArenaGame.OpponentId);
				if (opponent != null) opponent.Defeated = true;
			}
			if (onComplete != null) { onComplete(reply != null); }
		}, true);
	}
}

/*
 * Serializable league tier holding rating and rank requirements, rewards, and per-win payouts,
 * with default stamina and coin values.
 */
using System;

[System.Serializable]
public class ArenaWeeklyRewards
{
    public string Name;
    public int ReqRating;
    public int ReqRank;
    public RewardData[] Rewards;
	public int MatchWonValor;
	public int MatchWonStamina = 1;
	public int MatchWonCoins = 100; 
}

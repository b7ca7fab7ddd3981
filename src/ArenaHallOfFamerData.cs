/*
 * Serializable hall-of-fame entry: JSON "_id" maps to MongoId, with standing, rating, league and
 * last winning team.
 */
using System;
using Newtonsoft.Json;

[System.Serializable]
public class ArenaHallOfFamerData
{
    [JsonProperty("_id")]
    public string MongoId;
    public string Name;
    public int ArenaWins;

    public int Rank;
    public int Rating;

    public UserUnitData[] LastVictoriousTeam;
    public int League;
}

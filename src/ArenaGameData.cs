/*
 * Serializable arena match offer: JSON "_id" maps to MongoId, with the opponent id, rating
 * outcomes, win rewards and a random seed.
 */
using System;
using Newtonsoft.Json;

[System.Serializable]
public class ArenaGameData
{
    [JsonProperty("_id")]
    public string MongoId;

    public string OpponentId;

    public int RatingIfWin;
    public int RatingIfLose;
    public int CoinsIfWin;
    public int GemsIfWin;
    public int ValorIfWin;
    public int StamIfWin;
    public int RandomSeed;
}

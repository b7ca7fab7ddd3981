// Part of the plain stand-in of the game's web server: the arena. Its players are the accounts that set a defence
// team (by starting a match) and the arena's own players in arena.json; the standing (rating, rank, wins, victory
// aura and the season) comes with every reply. A match costs a ticket and is booked once, by what its start offered.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		// The arena season, which also limits the valor shop's purchases.
		int Period
		{
			get { return Now / (int)arena["SeasonLength"]; }
		}

		void AddArenaRoutes()
		{
			On("/arenaGetRewards.php", (c, a) => Standing(a, "Rewards", arena["Leagues"]), false);
			On("/arenaGetRankings.php", (c, a) => Standing(a, "Rankings", new JArray(Ranked(a).Take(50))), false);
			On("/arenaGetHallOfFame.php", (c, a) => Standing(a, "HallOfFame", new JArray(arena["HallOfFame"]
				.Select(p => { p = p.DeepClone(); p["LastVictoriousTeam"] = Slots(p["LastVictoriousTeam"]); return p; }))), false);
			On("/arenaGetDefenseTeam.php", (c, a) =>
			{
				JObject player = Ranked(a).FirstOrDefault(p => (string)p["_id"] == c.Str("userId"));
				if (player == null) throw new Refusal("No such player");
				return Standing(a, "DefenseTeam", player["ArenaDefenseTeam"]);
			}, false);
			On("/arenaGetOpponents.php", Opponents);
			On("/arenaStartGame.php", StartArenaGame);
			On("/arenaSubmitResult.php", SubmitArenaResult);
		}

		JObject Standing(Account a, string key, JToken value)
		{
			UserData u = a.User;
			var reply = JObject.FromObject(new
			{
				Period,
				MyRating = a.Rating,
				MyRank = (int)Ranked(a).First(p => (string)p["_id"] == u.MongoId)["Rank"],
				MyWins = a.ArenaWins,
				MyVictoryAura = u.ArenaVictoryAuraExpiry > Now ? u.ArenaVictoryAura : 0,
				VictoryAuraExpiry = u.ArenaVictoryAuraExpiry,
			});
			reply[key] = value;
			return reply;
		}

		// Every player of the arena, ranked by rating.
		List<JObject> Ranked(Account me)
		{
			List<JObject> list = arena["Opponents"].Select(p => (JObject)p.DeepClone())
				.Concat(accounts.Values.Where(a => a == me || a.DefenseTeam.Count > 0).Select(a => JObject.FromObject(new
				{
					_id = a.User.MongoId,
					a.User.Name,
					a.User.Progression.Exp,
					ArenaWins = a.ArenaWins,
					Rating = a.Rating,
					ArenaDefenseTeam = a.DefenseTeam.Select(a.User.GetUnitById).Where(u => u != null).ToArray(),
				})))
				.Select(p => { p["ArenaDefenseTeam"] = Slots(p["ArenaDefenseTeam"]); return p; })
				.OrderByDescending(p => (int)p["Rating"]).ToList();
			for (int i = 0; i < list.Count; i++) list[i]["Rank"] = i + 1;
			return list;
		}

		// A team as the game holds one: its four slots, the empty ones null.
		static JArray Slots(JToken team)
		{
			var slots = team is JArray ? (JArray)team.DeepClone() : new JArray();
			while (slots.Count < 4) slots.Add(JValue.CreateNull());
			return slots;
		}

		// The highest league whose rank (0 = any) and rating the player meets.
		JToken League(Account a, int rank)
		{
			return arena["Leagues"].Reverse().FirstOrDefault(l => ((int)l["ReqRank"] == 0 || rank <= (int)l["ReqRank"]) && a.Rating >= (int)l["ReqRating"])
				?? arena["Leagues"].First();
		}

		void SpendTicket(Account a)
		{
			UserCurrencies cur = a.User.Currencies;
			if (cur.ArenaTickets <= 0) throw new Refusal("You have no arena tickets left.");
			// A full count starts its refill time now.
			if (cur.ArenaTickets >= GameGlobals.ArenaStaminaCap) cur.LastArenaTicketsRefresh = Now;
			cur.ArenaTickets--;
		}

		// The opponents drawn for the player; a refresh draws others for a ticket.
		object Opponents(Call c, Account a)
		{
			if (c.Bool("refresh") || a.Opponents.Count == 0)
			{
				if (c.Bool("refresh")) SpendTicket(a);
				a.Opponents = Ranked(a).Where(p => (string)p["_id"] != a.User.MongoId && p["ArenaDefenseTeam"].Any(u => u.Type != JTokenType.Null))
					.OrderBy(p => random.Next()).Take((int)arena["OpponentsShown"]).Select(p => (string)p["_id"]).ToList();
				a.Defeated.Clear();
			}
			List<JObject> ranked = Ranked(a);
			var list = new JArray();
			foreach (JObject p in a.Opponents.Select(id => ranked.FirstOrDefault(p => (string)p["_id"] == id)).Where(p => p != null))
			{
				p["Defeated"] = a.Defeated.Contains((string)p["_id"]);
				list.Add(p);
			}
			JObject reply = Standing(a, "Opponents", list);
			reply["Currencies"] = JObject.FromObject(a.User.Currencies);
			return reply;
		}

		// A match for a ticket; the team becomes the player's defence team, and the match offers its league's
		// winnings (with the victory aura's stamina from 3 wins in a row, and valor from 5).
		object StartArenaGame(Call c, Account a)
		{
			string opponent = c.Str("opponentId");
			if (!a.Opponents.Contains(opponent) || a.Defeated.Contains(opponent)) throw new Refusal("This opponent can't be battled.");
			List<string> team = Units(a, c.Get<string[]>("team")).Select(u => u.MongoId).ToList();
			SpendTicket(a);
			a.DefenseTeam = team;
			a.User.Records.ServerUpdated.ArenaStagesAttempted++;

			UserData user = a.User;
			int aura = user.ArenaVictoryAuraExpiry > Now ? user.ArenaVictoryAura : 0;
			JToken league = League(a, (int)Ranked(a).First(p => (string)p["_id"] == user.MongoId)["Rank"]);
			var game = new ArenaGameData
			{
				MongoId = NewId(),
				OpponentId = opponent,
				RatingIfWin = (int)arena["RatingIfWin"],
				RatingIfLose = (int)arena["RatingIfLose"],
				CoinsIfWin = (int)league["MatchWonCoins"],
				GemsIfWin = (int)arena["GemsIfWin"],
				ValorIfWin = (int)league["MatchWonValor"] + (aura >= 5 ? 1 : 0),
				StamIfWin = (int)league["MatchWonStamina"] + (aura >= 3 ? 1 : 0),
				RandomSeed = random.Next(),
			};
			games[game.MongoId] = new Game { Owner = user.MongoId, Players = new string[0], Arena = game };
			JObject reply = Standing(a, "Game", JObject.FromObject(game));
			reply["Currencies"] = JObject.FromObject(user.Currencies);
			return reply;
		}

		object SubmitArenaResult(Call c, Account a)
		{
			Game game;
			UserData user = a.User;
			if (!games.TryGetValue(c.Str("gameId") ?? "", out game) || game.Arena == null || game.Owner != user.MongoId) throw new Refusal("No such match");
			if (game.Booked.Add(user.MongoId))
			{
				ArenaGameData g = game.Arena;
				if (c.Bool("won"))
				{
					Gain(a, g.CoinsIfWin, g.GemsIfWin, 0);
					user.Currencies.ValorPoints += g.ValorIfWin;
					user.Currencies.Stamina += g.StamIfWin;
					a.Rating += g.RatingIfWin;
					a.ArenaWins++;
					a.Defeated.Add(g.OpponentId);
					user.ArenaVictoryAura = (user.ArenaVictoryAuraExpiry > Now ? user.ArenaVictoryAura : 0) + 1;
					user.ArenaVictoryAuraExpiry = Now + (int)arena["VictoryAuraDuration"];
				}
				else
				{
					a.Rating = Math.Max(0, a.Rating + g.RatingIfLose);
					user.ArenaVictoryAura = 0;
				}
			}
			JObject reply = Standing(a, "Game", JObject.FromObject(game.Arena));
			reply["Currencies"] = JObject.FromObject(user.Currencies);
			return reply;
		}
	}
}

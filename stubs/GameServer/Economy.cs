// Part of the plain stand-in of the game's web server: the units (summons, fusion, evolution, sales, teams, leader),
// the shops for gems and valor, the store's real-money purchases (booked only for a receipt the billing stand-in
// issued), the mailbox and the missions' rewards; and the books' common steps (pay, gain, give a reward, add a unit).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		void AddEconomyRoutes()
		{
			On("/unitGacha.php", Gacha);
			On("/unitFuse.php", Fuse);
			On("/unitEvolve.php", Evolve);
			On("/unitSell.php", (c, a) =>
			{
				string[] removed = Remove(a, Units(a, c.Get<string[]>("units")));
				int coins = Math.Max(0, c.Int("coins"));
				Gain(a, coins, 0, 0);
				a.User.Records.ServerUpdated.CoinsFromSellingUnits += coins;
				return new { Coins = coins, Currencies = a.User.Currencies, RemovedUnits = removed };
			});
			On("/unitUpdateTeamSetup.php", (c, a) =>
			{
				UserData u = a.User;
				string[][] teams = c.Get<string[][]>("teams");
				if (teams == null || teams.Length != 3 || teams.Any(t => t == null || t.Length != 4)) throw new Refusal("Bad teams");
				if (teams.SelectMany(t => t).Any(id => id != null && u.GetUnitById(id) == null)) throw new Refusal("Unknown unit");
				u.TeamData = teams;
				u.ActiveTeamIndex = Math.Max(0, Math.Min(2, c.Int("activeTeam")));
				u.LockedUnits = (c.Get<List<string>>("locked") ?? new List<string>()).Where(id => u.GetUnitById(id) != null).ToList();
				foreach (UserUnitData unit in u.Units) unit.Lock = u.LockedUnits.Contains(unit.MongoId);
				return new { };
			});
			On("/unitSetLeader.php", (c, a) => { a.User.LeaderUnit = Units(a, new[] { c.Str("unitId") })[0]; return new { }; });

			// The shops and the store are pulled before a new player has an account too.
			routes["/shopGetItems.php"] = c => new { CoinShopItems = shop["CoinShopItems"], ValorShopItems = shop["ValorShopItems"] };
			On("/shopPurchaseCoins.php", (c, a) =>
			{
				var items = Data<List<CoinShopItem>>(shop, "CoinShopItems");
				int i = c.Int("item");
				if (i < 0 || i >= items.Count) throw new Refusal("No such item");
				Pay(a, 0, items[i].Price);
				Gain(a, items[i].Coins, 0, 0);
				return new { Currencies = a.User.Currencies };
			});
			On("/shopRestoreStamina.php", (c, a) =>
			{
				Pay(a, 0, c.Int("price"));
				a.User.Currencies.Stamina = Math.Max(a.User.Currencies.Stamina, c.Int("stamina"));
				return new { Currencies = a.User.Currencies };
			});
			On("/shopPurchaseBoxSpace.php", (c, a) =>
			{
				Pay(a, 0, c.Int("price"));
				a.User.Currencies.BoxSpace += Math.Max(0, c.Int("slots"));
				return new { Currencies = a.User.Currencies };
			});
			On("/shopRestoreArenaTickets.php", (c, a) =>
			{
				Pay(a, 0, c.Int("price"));
				a.User.Currencies.ArenaTickets = Math.Max(a.User.Currencies.ArenaTickets, c.Int("tickets"));
				a.User.Currencies.LastArenaTicketsRefresh = c.Int("time");
				return new { Currencies = a.User.Currencies };
			});
			On("/shopPurchaseValorItem.php", ValorItem);
			On("/shopReviveTeam.php", (c, a) =>
			{
				Game game;
				if (!games.TryGetValue(c.Str("gameInstanceId") ?? "", out game) || game.Booked.Contains(a.User.MongoId)) throw new Refusal("No such game");
				Pay(a, 0, c.Int("price"));
				return new { Currencies = a.User.Currencies };
			});

			routes["/iapGetPackages.php"] = c => JToken.FromObject(new { Products = shop["Products"], Packages = Packages(c.Account), IAPRecords = c.Account == null ? null : c.Account.User.IAPRecords });
			On("/iapPurchase.php", Purchase);

			On("/mailGet.php", (c, a) => new { Mail = Mailbox(a) }, false);
			On("/mailAccept.php", (c, a) =>
			{
				string[] ids = c.Get<string[]>("mailIds") ?? new string[0];
				var made = new List<UserUnitData>();
				var rewards = new List<RewardData>();
				foreach (MailData mail in Mailbox(a).Where(m => ids.Contains(m.MongoId)).ToList())
				{
					a.User.Mail.Remove(mail);
					if (mail.Reward != null) rewards.Add(Give(a, mail.Reward, made));
				}
				return new { Mail = a.User.Mail, Rewards = rewards, Currencies = a.User.Currencies, NewUnits = made };
			});

			On("/missionClaim.php", (c, a) =>
			{
				string list = c.Str("list");
				UserData u = a.User;
				IEnumerable<MissionData> missions = list == "daily" ? u.DailyMissions : list == "lifetime" ? u.LifetimeMissions : u.EventMissions.Cast<MissionData>();
				var claimed = (c.Get<int[]>("missionIds") ?? new int[0]).Select(id => missions.FirstOrDefault(m => m.Id == id)).ToList();
				if (claimed.Any(m => m == null || !m.IsComplete || m.Claimed)) throw new Refusal("This mission's reward can't be claimed.");
				var made = new List<UserUnitData>();
				var rewards = new List<RewardData>();
				foreach (MissionData m in claimed)
				{
					m.Claimed = true;
					if (m.Reward != null) rewards.Add(Give(a, m.Reward, made));
				}
				if (list == "lifetime") u.Records.ServerUpdated.AchievementsClaimed += claimed.Count;
				return new { Rewards = rewards, Currencies = u.Currencies, NewUnits = made };
			});
		}

		#region Books

		void Pay(Account a, int coins, int gems, int orbs = 0, int valor = 0)
		{
			UserCurrencies cur = a.User.Currencies;
			if (coins < 0 || gems < 0 || orbs < 0 || valor < 0) throw new Refusal("Bad price");
			if (cur.Coins < coins) throw new Refusal("Not enough coins");
			if (cur.Gems < gems) throw new Refusal("Not enough gems");
			if (cur.Orbs < orbs) throw new Refusal("Not enough orbs");
			if (cur.ValorPoints < valor) throw new Refusal("Not enough valor points");
			cur.Coins -= coins;
			cur.Gems -= gems;
			cur.Orbs -= orbs;
			cur.ValorPoints -= valor;
			a.User.Records.ServerUpdated.TotalCoinsUsed += coins;
			a.User.Records.ServerUpdated.TotalOrbsUsed += orbs;
		}

		void Gain(Account a, int coins, int gems, int orbs)
		{
			a.User.Currencies.Coins += coins;
			a.User.Currencies.Gems += gems;
			a.User.Currencies.Orbs += orbs;
			a.User.Records.ServerUpdated.TotalCoinsGained += coins;
			a.User.Records.ServerUpdated.TotalOrbsGained += orbs;
		}

		UserUnitData AddUnit(Account a, int unitNum, AttributeTypeEnum attr)
		{
			var unit = new UserUnitData { MongoId = NewId(), UnitNum = unitNum, AttrType = attr };
			a.User.Units.Add(unit);
			a.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist(unitNum);
			a.User.Records.ServerUpdated.TotalUnitsEverOwned++;
			return unit;
		}

		int Pick(JToken unitNums)
		{
			return (int)unitNums[random.Next(unitNums.Count())];
		}

		// Books a reward and answers it as given: a summon names the unit it rolled (from the shop's list of its
		// kind, with a random growth type) in Params.
		RewardData Give(Account a, RewardData reward, List<UserUnitData> made)
		{
			RewardData r = Copy(reward);
			switch (r.Type)
			{
				case RewardData.RewardTypeEnum.Coins: Gain(a, r.Qty, 0, 0); break;
				case RewardData.RewardTypeEnum.Gems: Gain(a, 0, r.Qty, 0); break;
				case RewardData.RewardTypeEnum.Orbs: Gain(a, 0, 0, r.Qty); break;
				default:
					bool unit = r.Type == RewardData.RewardTypeEnum.Unit;
					for (int i = 0; i < Math.Max(1, r.Qty); i++)
					{
						int num = unit ? r.Params[0] : Pick(shop["Gacha"][r.Type.ToString()]);
						var attr = unit ? (AttributeTypeEnum)(r.Params.Length > 1 ? r.Params[1] : 0) : (AttributeTypeEnum)random.Next(9);
						UserUnitData u = AddUnit(a, num, attr);
						made.Add(u);
						r.Params = new[] { u.UnitNum, (int)u.AttrType };
					}
					break;
			}
			return r;
		}

		void SendMail(Account a, MailData mail)
		{
			mail = Copy(mail);
			mail.MongoId = NewId();
			mail.Timestamp = Now;
			a.User.Mail.Add(mail);
		}

		// Mail expires 14 days after it was sent, or at its own expiry time when that is sooner.
		List<MailData> Mailbox(Account a)
		{
			a.User.Mail.RemoveAll(m => Now >= m.Timestamp + 14 * 86400 || (m.ExpiryTime > 0 && Now >= m.ExpiryTime));
			return a.User.Mail;
		}

		List<UserUnitData> Units(Account a, IEnumerable<string> ids)
		{
			List<UserUnitData> units = (ids ?? new string[0]).Select(a.User.GetUnitById).ToList();
			if (units.Count == 0 || units.Contains(null)) throw new Refusal("Unknown unit");
			return units;
		}

		// Units given up (sold, fused, evolution materials) may not be locked, leading or in a team.
		static void Usable(Account a, List<UserUnitData> units)
		{
			UserData u = a.User;
			if (units.Any(unit => unit.Lock || u.IsLeaderUnit(unit) || u.TeamData.Any(t => t.Contains(unit.MongoId))))
				throw new Refusal("A unit in a team, locked or leading can't be used.");
		}

		static string[] Remove(Account a, List<UserUnitData> units)
		{
			Usable(a, units);
			foreach (UserUnitData unit in units) a.User.Units.Remove(unit);
			return units.Select(unit => unit.MongoId).ToArray();
		}

		#endregion

		#region Units

		object Gacha(Call c, Account a)
		{
			int count = c.Int("count"), cost = c.Int("cost");
			bool gems = c.Int("type") == (int)UserUnitDataService.GachaType.Gem;
			if (count < 1) throw new Refusal("Bad count");
			// As the summon panel checks: a box already over its space is full; a summon may fill it past its space.
			if (a.User.Units.Count > a.User.Currencies.BoxSpace) throw new Refusal("Your unit box is full.");
			Pay(a, 0, gems ? cost : 0, gems ? 0 : cost);
			if (gems) a.User.Records.ServerUpdated.GemsUsedToSummonUnits += cost;
			var made = new List<UserUnitData>();
			for (int i = 0; i < count; i++) made.Add(AddUnit(a, Pick(shop["Gacha"][gems ? "Gem" : "Orb"]), (AttributeTypeEnum)random.Next(9)));
			return new { Currencies = a.User.Currencies, NewUnits = made };
		}

		// The client's fusion (exp, skill exp, blessings, coins) with the exp bonus rolled from the shop's weights.
		object Fuse(Call c, Account a)
		{
			UserUnitData main = Units(a, new[] { c.Str("unitId") })[0];
			List<UserUnitData> materials = Units(a, c.Get<string[]>("materials"));
			if (materials.Contains(main)) throw new Refusal("A unit can't be fused into itself.");
			int[] skills = c.Get<int[]>("skills") ?? new int[5], bless = c.Get<int[]>("bless") ?? new int[4];
			if (skills.Length != 5 || bless.Length != 4) throw new Refusal("Bad fusion");
			Usable(a, materials);
			Pay(a, c.Int("coins"), 0);
			string[] removed = Remove(a, materials);

			var weights = (JArray)shop["FusionMultipliers"];
			int roll = random.Next(weights.Sum(w => (int)w[1]));
			float multiplier = 1f;
			foreach (JToken w in weights)
			{
				if ((roll -= (int)w[1]) < 0) { multiplier = (float)w[0]; break; }
			}
			main.Exp += (int)Math.Floor(c.Int("exp") * multiplier);
			main.SSExp += skills[0];
			main.FSExp += skills[1];
			main.PS1Exp += skills[2];
			main.PS2Exp += skills[3];
			main.PS3Exp += skills[4];
			main.HpBless += bless[0];
			main.AtkBless += bless[1];
			main.SpdBless += bless[2];
			main.RecBless += bless[3];
			a.User.Records.ServerUpdated.LevelUpFusions++;
			a.User.Records.ServerUpdated.UnitsFusedForLeveling += materials.Count;
			return new { Multiplier = multiplier, Currencies = a.User.Currencies, RemovedUnits = removed };
		}

		object Evolve(Call c, Account a)
		{
			UserUnitData unit = Units(a, new[] { c.Str("unitId") })[0];
			int to = c.Int("evolveTo");
			JObject info = UnitInfo(unit.UnitNum);
			if (info["EvolvedForms"] == null || !info["EvolvedForms"].Any(f => (int)f["EvolveToUnitNum"] == to)) throw new Refusal("This unit can't evolve into that one.");
			string[] ids = c.Get<string[]>("materials") ?? new string[0];
			List<UserUnitData> materials = ids.Length == 0 ? new List<UserUnitData>() : Units(a, ids);
			if (materials.Contains(unit)) throw new Refusal("A unit can't be used on itself.");
			Usable(a, materials);
			Pay(a, c.Int("coins"), 0);
			string[] removed = Remove(a, materials);
			unit.UnitNum = to;
			unit.Exp = 0;
			a.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist(to);
			a.User.Records.ServerUpdated.TotalUnitsEverOwned++;
			a.User.Records.ServerUpdated.EvolveFusions++;
			a.User.Records.ServerUpdated.UnitsFusedForEvolution += materials.Count;
			return new { Currencies = a.User.Currencies, RemovedUnits = removed };
		}

		#endregion

		#region Shops

		// A valor item, at most its MaxPurchaseCount times an arena season; a unit reward comes back as new units,
		// another as a dialog.
		object ValorItem(Call c, Account a)
		{
			ValorShopItem item = Data<List<ValorShopItem>>(shop, "ValorShopItems").FirstOrDefault(i => i.ItemId == c.Str("itemId"));
			if (item == null) throw new Refusal("No such item");
			int period = Period;
			ValorShopPurchaseRecord record;
			if (!a.User.ValorShopPurchases.TryGetValue(item.ItemId, out record) || record.LastPurchaseSeason != period)
				record = new ValorShopPurchaseRecord { LastPurchaseSeason = period };
			if (item.MaxPurchaseCount > 0 && record.PurchaseCount >= item.MaxPurchaseCount) throw new Refusal("You can't buy more of this item this season.");
			Pay(a, 0, 0, 0, item.Price);
			record.PurchaseCount++;
			a.User.ValorShopPurchases[item.ItemId] = record;
			var made = new List<UserUnitData>();
			RewardData r = Give(a, item.Reward, made);
			string message = "You received " + r.Qty + " " + r.Type.ToString().ToLowerInvariant() + ".";
			return new { Currencies = a.User.Currencies, NewUnits = made, DialogTitle = made.Count > 0 ? null : item.Title, DialogMessage = made.Count > 0 ? null : message };
		}

		// The packages on sale for this player, with the purchases it has left.
		List<IAPService.IAPPackage> Packages(Account a)
		{
			var list = new List<IAPService.IAPPackage>();
			foreach (IAPService.IAPPackage p in Data<List<IAPService.IAPPackage>>(shop, "Packages"))
			{
				int bought = 0;
				if (a != null) a.PackagesBought.TryGetValue(p._id, out bought);
				if (p.MaxPurchases > 0 && bought >= p.MaxPurchases) continue;
				if (p.MaxPurchases > 0) p.MaxPurchases -= bought;
				list.Add(p);
			}
			return list;
		}

		// A paid store purchase: the gems of a gem pack, or a package's rewards (a subscription's time, its rewards
		// sent by mail). Booked only once for a receipt the billing stand-in issued for that product.
		object Purchase(Call c, Account a)
		{
			string productId = c.Str("productId");
			JToken product = shop["Products"].FirstOrDefault(p => (string)p["Id"] == productId);
			IAPService.IAPPackage package = Packages(a).FirstOrDefault(p => p.PackageId == productId);
			if (product == null || (product["Gems"] == null && package == null)) throw new Refusal("This product is not on sale.");
			if (!Unibiller.RedeemReceipt(c.Str("receipt"), productId)) throw new Refusal("The purchase could not be verified.");

			var made = new List<UserUnitData>();
			if (product["Gems"] != null) Gain(a, 0, (int)product["Gems"], 0);
			if (package != null)
			{
				int bought;
				a.PackagesBought.TryGetValue(package._id, out bought);
				a.PackagesBought[package._id] = bought + 1;
				if (package.Duration > 0)
				{
					IAPRecords rec = a.User.IAPRecords;
					rec.EndSubscriptionTimestamp = Math.Max(rec.EndSubscriptionTimestamp, Now) + package.Duration;
					foreach (RewardData r in package.PackageRewards ?? new RewardData[0])
						SendMail(a, new MailData { Title = package.PackageName, Body = "Thank you for your purchase!", Reward = r });
				}
				else
				{
					foreach (RewardData r in package.PackageRewards ?? new RewardData[0]) Give(a, r, made);
				}
			}
			return new { Currencies = a.User.Currencies, NewUnits = made, IAPRecords = a.User.IAPRecords };
		}

		#endregion
	}
}

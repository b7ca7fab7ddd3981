using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	[Collection("Engine")]
	public class MultiplayerTests : SignedUpPlayerTest
	{
		readonly ITestOutputHelper _out;

		public MultiplayerTests(ITestOutputHelper output)
		{
			_out = output;
		}

		// The host picks a stage's co-op and a team, which opens the private room "<name>coop"; a friend on another
		// Player joins by the host's name with a team; the host starts; the server starts the game and both Players load
		// the battle of the shared team, where each unit's owner plays its turn and the others resync from its snapshot.
		[Fact]
		public void CoOpHostOpensARoomAFriendJoinsByNameAndTheHostStartsTheSharedBattle()
		{
			using (ChildPlayer friend = FriendInTheCoOpRoom())
			{
				string room = Host.Screen();
				Assert.Contains("ScrollItemTemplate[1]/PlayerCountTextMesh: \"P2\"", room);
				Assert.Contains("ScrollItemTemplate[1]/UsernameTextMesh: \"Buddy\"", room);
				string friendRoom = friend.Execute("screen");
				Assert.Contains("ScrollItemTemplate[0]/UsernameTextMesh: \"Hosty\"", friendRoom);
				Assert.Contains("ScrollItemTemplate[1]/UsernameTextMesh: \"Buddy\"", friendRoom);

				Do("tap _startBattleBtn");
				Do("wait 5");
				string battle = Host.Screen();
				Assert.StartsWith("== CoreGameScene", battle);
				Assert.Equal(GameModeEnum.Coop, CoreGameManager.Setup.GameMode);
				Assert.Equal(new[] { "Hosty", "Buddy" }, CoreGameManager.Setup.CoopPlayerNames);
				Assert.Contains("PlayerUnit 1/_playerIdxTextMesh: \"P2\"", battle);
				friend.WaitFor(s => s.StartsWith("== CoreGameScene") && s.Contains("PlayerUnit 1/_playerIdxTextMesh: \"P2\""));

				// Turns are owned per unit: the host shoots its unit, and the friend, resynced from the host's snapshot,
				// sees the unit where the host's shot left it and its own unit's turn begin.
				CoreGameManager game = CoreGameManager.Instance;
				for (int i = 0; i < 50 && !(game.CurActivePlayerUnit && CoreGameInputController.Instance.EnableUserInput); i++) Engine.RunFor(0.2f);
				Vector2 at = (Vector2)game.CurActivePlayerUnit.transform.position + new Vector2(Screen.width / 2f, Screen.height / 2f);
				Do(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {0} {2}", at.x, at.y, at.y - 300));
				Do("wait 8");
				Assert.Equal(1, game.TurnNumber);
				string shot = Host.Screen().Split('\n').Single(l => l.Contains("PlayerUnit 0/_uiItem at "));
				friend.WaitFor(s => s.Contains(shot) && s.Contains("_playerTurnAnimation/_nameTextMesh: \"Buddy\""));
			}
		}

		// A host opens the room "<name>duel"; a rival on another Player joins it by the host's name; the host starts,
		// both load the duel (the host as team 1), and they play alternate turns, each game following the other's moves.
		[Fact]
		public void LiveDuelHostOpensARoomARivalJoinsByNameAndBothStartTheDuel()
		{
			using (ChildPlayer rival = RivalInTheDuelRoom())
			{
				Assert.Contains("_challengerTeamDisplay/TeamTitleTextMesh: \"Rival\"", Host.Screen());
				Assert.Contains("_hostTeamDisplay/TeamTitleTextMesh: \"Hosty\"", rival.Execute("screen"));

				Do("tap _startBattleBtn");
				Do("wait 5");
				Assert.Equal(GameModeEnum.Duel, CoreGameManager.Setup.GameMode);
				Assert.Equal(1, CoreGameManager.Setup.TeamIdx);
				string battle = Host.Screen();
				Assert.StartsWith("== CoreGameScene", battle);
				Assert.Contains("_player2TextMesh: \"Rival\"", battle);
				rival.WaitFor(s => s.StartsWith("== CoreGameScene") && s.Contains("_player1TextMesh: \"Hosty\"") && s.Contains("_player2TextMesh: \"Rival\""));

				// The players take turns: the host's shot hits the rival's unit, and the rival's game shows the same damage.
				CoreGameManager game = CoreGameManager.Instance;
				for (int i = 0; i < 50 && !(game.CurActivePlayerUnit && CoreGameInputController.Instance.EnableUserInput); i++) Engine.RunFor(0.2f);
				Vector2 at = (Vector2)game.CurActivePlayerUnit.transform.position + new Vector2(Screen.width / 2f, Screen.height / 2f);
				Do(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {0} {2}", at.x, at.y, at.y - 300));
				Do("wait 8");
				Assert.Equal(2, game.CurActiveTeamIdx);
				Assert.True(game.Team2CurHP < game.Team2MaxHP);
				string[] host = Host.Screen().Split('\n');
				string damaged = host.SkipWhile(l => !l.StartsWith("[EnemyStatusPanel")).First(l => l.Contains("HPValueTextMesh"));
				rival.WaitFor(s => s.Contains("[CoreGameBtmPanel]\n" + damaged));
			}
		}
		// A co-op stage to its end: the host and the friend each play their own unit's turns until the stage is won; both games
		// show the stage's end, and the server books the won stage for both players.
		[Fact]
		public void CoOpBattlePlayedToItsEndIsBookedForBothPlayers()
		{
			using (ChildPlayer friend = FriendInTheCoOpRoom())
			{
				CoreGameManager battle = StartTheRoomsBattle(friend);
				for (float t = 0; !(StageEndPanel.Reference && StageEndPanel.Instance.IsShowing); t += 0.2f)
				{
					Assert.True(t < 600, "the stage did not end");
					UserUnit unit = battle.CurActivePlayerUnit;
					if (battle.CurActiveTeamIdx == 1 && unit && !unit.HasMadeMoveYet && battle.CreepUnits.Any(c => c))
					{
						string shot = Aim(unit, battle.CreepUnits.Where(c => c).Select(c => c.transform));
						if (!battle.IsOwnerOfCurActivePlayerUnit) friend.Execute(shot);
						else if (CoreGameInputController.Instance.EnableUserInput) Host.Execute(shot);
					}
					Engine.RunFor(0.2f);
					friend.Execute("wait 0.2");
				}
				Assert.True(battle.Team1CurHP > 0);
				friend.WaitFor(s => s.Contains("_stageAndChapterTextmesh: \"Green Fields\\nMeadow Path\""));
				foreach (string name in new[] { "Hosty", "Buddy" })
				{
					UserProgress books = Server.accounts.Values.Single(a => a.User.Name == name).User.Progression;
					Assert.True(books.StagesCleared.ContainsKey("1-1-1"), name);
					Assert.True(books.Exp > 0, name);
				}
			}
		}

		// A live duel to its end: host and rival take turns shooting at the other's unit until one team has no HP left; both
		// games leave the duel, and the winner's report books the duel on the server as its win and the opponent's loss.
		[Fact]
		public void LiveDuelPlayedToItsEndBooksTheWinnerAndTheLoser()
		{
			using (ChildPlayer rival = RivalInTheDuelRoom())
			{
				CoreGameManager battle = StartTheRoomsBattle(rival);
				for (float t = 0; battle.Team1CurHP > 0 && battle.Team2CurHP > 0; t += 0.2f)
				{
					Assert.True(t < 600, "the duel did not end");
					UserUnit unit = battle.CurActivePlayerUnit;
					var foes = (battle.CurActiveTeamIdx == 1 ? battle.Team2PlayerUnits : battle.Team1PlayerUnits).Where(u => u);
					if (unit && !unit.HasMadeMoveYet && foes.Any())
					{
						string shot = Aim(unit, foes.Select(u => u.transform));
						if (battle.CurActiveTeamIdx == 2) rival.Execute(shot);
						else if (CoreGameInputController.Instance.EnableUserInput) Host.Execute(shot);
					}
					Engine.RunFor(0.2f);
					rival.Execute("wait 0.2");
				}
				// Both games leave the duel for the main menu (the loading overlay offers to continue).
				for (float t = 0; !(Host.Screen().Contains("button _continueBtn") && rival.Execute("screen").Contains("button _continueBtn")); t += 0.5f)
				{
					Assert.True(t < 30, "the duel was not left\n" + Host.Screen() + rival.Execute("screen"));
					Engine.RunFor(0.5f);
					rival.Execute("wait 0.5");
				}
				string winner = battle.Team1CurHP > 0 ? "Hosty" : "Rival", loser = winner == "Hosty" ? "Rival" : "Hosty";
				Assert.Equal(1, Server.accounts.Values.Single(a => a.User.Name == winner).DuelWins);
				Assert.Equal(1, Server.accounts.Values.Single(a => a.User.Name == loser).DuelLosses);
				Assert.Equal(2, Server.accounts.Values.Sum(a => a.DuelWins + a.DuelLosses));
			}
		}

		// The arena shows rating, tickets and opponents; a match against an opponent's defence team (played by the
		// AI) costs a ticket, and its end books the result: the rating moves, a win pays valor.
		[Fact]
		public void ArenaMatchAgainstAnAIPlayedDefenceTeamBooksTheResultAndATicket()
		{
			ToMapAtLevel10("Hosty");
			Do("tap _arenaBtn");
			Do("wait 3");
			string arena = Host.Screen();
			Assert.Contains("_ratingTextMesh: \"1000\"", arena);
			Assert.Contains("_staminaTextMesh: \"5/5\"", arena);
			Assert.Contains("ScrollItemTemplate[0]/NameTextMesh: \"Rival\"", arena);

			Do("tap BattleBtn");
			Assert.Contains("_titleTextMesh: \"VS Rival\"", Host.Screen());
			Do("tap PreBattlePanel/_startBtn");
			ContinueTo("CoreGameScene");
			Assert.Equal(GameModeEnum.Arena, CoreGameManager.Setup.GameMode);
			PlayArenaMatch();
			// The defence team is far stronger; whoever won, the rating moved by what the match's start offered.
			bool won = CoreGameManager.Instance.Team1CurHP > 0;
			string rating = won ? "1020" : "990";
			// The end panel counts up the winnings, then offers OK; after a win a player of this level is asked for a
			// store review, answered "no".
			TapWhenShown("PvpEndPanel/_okBtn");
			string end = Host.Screen();
			Assert.Contains("_player1RatingChangeTextMesh: \"" + (won ? "+20" : "-10") + "\"", end);
			Assert.Contains("_gloryTextmesh: \"" + (won ? "10" : "0") + "\"", end);
			if (won) TapWhenShown("AskForReviewPanel/_noBtn");
			ContinueTo("MainMenuScene");
			Do("wait 2");
			Do("tap HomeBtn");
			Do("tap _arenaBtn");
			Do("wait 3");
			arena = Host.Screen();
			Assert.Contains("_ratingTextMesh: \"" + rating + "\"", arena);
			Assert.Contains("_staminaTextMesh: \"4/5\"", arena);
			Assert.Contains("_valorTextMesh: \"" + (won ? "10" : "0") + "\"", arena);
			GameServer.Server.Account account = Server.accounts.Values.Single(a => a.User.Name == "Hosty");
			Assert.Equal(int.Parse(rating), account.Rating);
			Assert.Equal(4, account.User.Currencies.ArenaTickets);
		}

		// The rankings list the players by rating with the player's own rank, a ranked player's defence team can be
		// inspected, the weekly rewards list the leagues, and the hall of fame shows a past champion's winning team.
		[Fact]
		public void ArenaRankingsWeeklyRewardsAndHallOfFameShowTheRankedPlayersAndTheirTeams()
		{
			ToMapAtLevel10("Hosty");
			Do("tap _arenaBtn");
			Do("wait 3");
			Do("tap _rankingsBtn");
			Do("wait 1");
			string rankings = Host.Screen();
			Assert.Contains("_arenaRankingScrollableArea/ScrollItemTemplate[0]/NameTextMesh: \"Rival\"", rankings);
			Assert.Contains("_arenaRankingScrollableArea/ScrollItemTemplate[1]/NameTextMesh: \"Hosty\"", rankings);
			Assert.Contains("_rankingsTab/_rankCountTextMesh: \"2\"", rankings);

			Do("tap ScrollItemTemplate[0]/InspectBtn");
			Do("wait 1");
			string rival = Host.Screen();
			Assert.Contains("_teamDetail/TeamTitleTextMesh: \"Rival\"", rival);
			Assert.Contains("_teamDetail/UnitIcons[2]/LevelTextMesh: \"Lv 5\"", rival);
			Do("tap ArenaRankedUserDetailPanel/_backBtn");

			Do("tap _weeklyRewardsBtn");
			Do("wait 1");
			string rewards = Host.Screen();
			Assert.Contains("ScrollItemTemplate[0]/LeagueNameTextMesh: \"Gold\"", rewards);
			Assert.Contains("ScrollItemTemplate[0]/LeagueRankTextMesh: \"Rank 10\"", rewards);
			Assert.Contains("ScrollItemTemplate[2]/RewardsTextMesh[0]: \"1000\"", rewards);

			Do("tap ArenaPanel/_backBtn");
			Do("wait 1");
			Do("tap _hallOfFameBtn");
			Do("wait 3");
			Assert.Contains("ScrollItemTemplate[0]/NameTextMesh: \"Champion\"", Host.Screen());
			Do("tap ArenaHallOfFamePanel/_quickScroll/ScrollItemTemplate[0]/Btn");
			Do("wait 1");
			string champion = Host.Screen();
			Assert.Contains("_teamDetail/TeamTitleTextMesh: \"Champion\"", champion);
			Assert.Contains("_teamDetail/UnitIcons[1]/LevelTextMesh: \"Lv 10\"", champion);
		}

		// Live duel random matchmaking: a player finding no open game of a like team "meta score" (four searches, each with a
		// wider band) opens one in the SQL lobby; the next player's first search finds it, and the duel starts.
		[Fact]
		public void RandomMatchmakingPairsTwoPlayersOfLikeTeamsIntoADuel()
		{
			string rivalDir = Path.Combine(Dir, "rival");
			PastTheDemo(rivalDir);
			ToMap("Hosty");
			Do("tap _duelBtn");
			Do("wait 2");
			Do("tap _randomGameBtn");
			Do("tap _selectedTeamSearchOrHostGameBtn");
			Do("wait 8");
			Assert.Contains("\"No available games! Looking for players.", Host.Screen());
			Assert.Equal(21, PhotonNetwork.room.customProperties["C0"]);
			using (ChildPlayer rival = OtherPlayer(rivalDir, "Rival"))
			{
				foreach (string command in new[] { "tap _duelBtn", "wait 2", "tap _randomGameBtn", "tap _selectedTeamSearchOrHostGameBtn", "wait 2" })
					rival.Execute(command);
				Assert.Contains("\"Opponent found! Starting game!\"", rival.Execute("screen"));
				StartupTests.RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference, 30);
				Assert.Equal(GameModeEnum.Duel, CoreGameManager.Setup.GameMode);
				Assert.Equal("Rival", CoreGameManager.Setup.OpponentName);
				rival.WaitFor(s => s.StartsWith("== CoreGameScene"));
			}
		}

		// Co-op, joining: a host's name shorter than four letters is refused; a name with no room behind it ends in "Unable
		// to join room"; in a room, the host leaving sends the friend back with "The host has left the game."
		[Fact]
		public void CoOpJoinRefusesShortNamesReportsMissingRoomsAndEndsWhenTheHostLeaves()
		{
			ToMap("Buddy");
			Do("tap _coOpBtn");
			Do("wait 2");
			Do("tap _joinGameBtn");
			Do("type _hostNameInput Bob");
			Do("tap _selectedTeamSearchGameBtn");
			Assert.Contains("\"Host's username should be more than 3 characters long.\"", Host.Screen());
			Do("tap DialogPanel/OkBtn");

			Do("type _hostNameInput Nobody");
			Do("tap _selectedTeamSearchGameBtn");
			Do("wait 2");
			Assert.Contains("\"Unable to join room\"", Host.Screen());
			Do("tap DialogPanel/OkBtn");

			var boss = new RelayPeer(Host.ServerUrl, "Boss", 9);
			boss.Send(RelayPeer.Op("create", "room", "Bosscoop", "maxPlayers", 5, "open", true, "visible", false,
				"props", new JObject { ["t"] = "h", ["v"] = new JArray() }, "lobbyProps", new JArray(), "lobby", "", "lobbyType", 0));
			Do("type _hostNameInput Boss");
			Do("tap _selectedTeamSearchGameBtn");
			Do("wait 2");
			string room = Host.Screen();
			Assert.Contains("ScrollItemTemplate[0]/UsernameTextMesh: \"Boss\"", room);
			Assert.Contains("ScrollItemTemplate[1]/UsernameTextMesh: \"Buddy\"", room);
			Assert.DoesNotContain("button _startBattleBtn", room);

			boss.Send(RelayPeer.Op("leave"));
			Do("wait 1");
			Assert.Contains("\"The host has left the game.\"", Host.Screen());
			Assert.False(PhotonNetwork.inRoom);
		}

		// Arena, refresh: new opponents are drawn for a ticket.
		[Fact]
		public void RefreshingArenaOpponentsCostsATicket()
		{
			ToMapAtLevel10("Hosty");
			Do("tap _arenaBtn");
			Do("wait 3");
			Do("tap _refreshBtn");
			Do("wait 2");
			Assert.Equal(4, Server.accounts.Values.Single(a => a.User.Name == "Hosty").User.Currencies.ArenaTickets);
			Assert.Equal(4, PersistentDataController.Instance.User.Currencies.ArenaTickets);
			Assert.Contains("_staminaTextMesh: \"4/5\"", Host.Screen());
			Assert.Contains("ScrollItemTemplate[0]/NameTextMesh: \"Rival\"", Host.Screen());
		}

		// A player past the demo battle signs up as a guest named name and reaches the main menu.
		Host SignUp(string name)
		{
			PastTheDemo(Dir);
			Host = new Host().Start(3f);
			Do("tap _unitSelectionBtns[0]");
			Do("tap _okBtn");
			Do("type NameInput " + name);
			Do("tap GuestLoginBtn");
			Do("wait 5");
			return Host;
		}

		// A device whose player has played the demo battle (the start then offers the starter units and sign-up).
		static void PastTheDemo(string dir)
		{
			string own = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
			PersistentDataController pdc = PersistentDataController.Instance;
			Engine.RunFor(0.1f);
			pdc.UserPref.WentThroughDemoGame = true;
			pdc.SaveLocalData();
			Engine.Reset();
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", own);
		}

		string Do(string command)
		{
			string r = Host.Execute(command);
			_out.WriteLine("> " + command + "\n" + r);
			return r;
		}

		// The Player's world map after sign-up, with the guided tutorial skipped (F10) and the home panel closed.
		void ToMap(string name)
		{
			SignUp(name);
			Do("key F10");
			Do("tap HomeBtn");
		}

		// A second Player who signs up as name on a device of its own (prepared before this process's Player starts) and
		// goes to the world map.
		ChildPlayer OtherPlayer(string dir, string name)
		{
			var other = new ChildPlayer(Server.Url, dir);
			foreach (string command in new[] { "tap _unitSelectionBtns[1]", "tap _okBtn", "type NameInput " + name, "tap GuestLoginBtn", "wait 5", "key F10", "tap HomeBtn" })
				other.Execute(command);
			return other;
		}

		// A player of level 10 (the arena opens at 6) past the story's first stages (and so its guided tutorial) at the
		// world map: the server's books are raised after sign-up and pulled on the next start.
		void ToMapAtLevel10(string name)
		{
			SignUp(name);
			Host.Dispose();
			UserProgress progress = Server.accounts.Values.Single(a => a.User.Name == name).User.Progression;
			progress.Exp = 1000;
			foreach (string stage in new[] { "1-1-1", "1-1-2", "1-1-3", "1-2-1" }) progress.StagesCleared[stage] = 1;
			Host = new Host().Start(5f);
			Do("key F10");
			Do("tap HomeBtn");
		}

		void TapWhenShown(string button)
		{
			for (float t = 0; !Host.Execute("tap " + button).StartsWith("tapped"); t += 0.5f)
			{
				Assert.True(t < 60, button + " not shown");
				Engine.RunFor(0.5f);
			}
		}

		// Taps the loading overlay's "tap to continue" (shown once the next scene is ready) until that scene is loaded.
		void ContinueTo(string scene)
		{
			for (float t = 0; Application.loadedLevelName != scene; t += 0.5f)
			{
				Assert.True(t < 60, scene + " did not load");
				Host.Execute("tap SceneTransitionTipsOverlay/_continueBtn");
				Engine.RunFor(0.5f);
			}
		}

		// The host starts the room's battle and both Players load it; the start comes through the relay, which may take a
		// few more frames on a busy machine.
		CoreGameManager StartTheRoomsBattle(ChildPlayer other)
		{
			Do("tap _startBattleBtn");
			Do("wait 5");
			other.Execute("wait 5");
			StartupTests.RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference, 30);
			return CoreGameManager.Instance;
		}

		// The drag that shoots unit at the nearest of the targets.
		static string Aim(UserUnit unit, System.Collections.Generic.IEnumerable<Transform> targets)
		{
			Vector2 at = unit.transform.position;
			Vector2 target = targets.OrderBy(x => ((Vector2)x.position - at).sqrMagnitude).First().position;
			Vector2 from = at + new Vector2(Screen.width / 2f, Screen.height / 2f);
			Vector2 to = from - (target - at).normalized * 300f;
			return string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {3}", from.x, from.y, to.x, to.y);
		}

		// Plays the arena match, aiming each shot at the nearest unit of the defence team, until the end panel shows.
		void PlayArenaMatch()
		{
			ShootUntil(Host, () => PvpEndPanel.Reference && PvpEndPanel.Instance.IsShowing, battle => battle.Team2PlayerUnits.Where(u => u).Select(u => u.transform));
		}

		/// <summary>Shoots each of the player's turns at the nearest of the targets until done.</summary>
		internal static void ShootUntil(Host host, Func<bool> done, Func<CoreGameManager, System.Collections.Generic.IEnumerable<Transform>> targets)
		{
			for (float t = 0; !done(); t += 0.2f)
			{
				Assert.True(t < 600, "the battle did not end");
				CoreGameManager battle = CoreGameManager.Instance;
				UserUnit unit = battle.CurActivePlayerUnit;
				var left = targets(battle).ToList();
				if (battle.CurActiveTeamIdx == 1 && unit != null && !unit.HasMadeMoveYet && CoreGameInputController.Instance.EnableUserInput && left.Count > 0)
					host.Execute(Aim(unit, left));
				Engine.RunFor(0.2f);
			}
		}

		// The host opens the co-op room of stage 1-1-1 with its team; a friend on another Player joins it by the host's name.
		ChildPlayer FriendInTheCoOpRoom()
		{
			string friendDir = Path.Combine(Dir, "friend");
			PastTheDemo(friendDir);
			ToMap("Hosty");
			Do("tap ChapterBtns[0]/UIItem");
			Do("wait 2");
			Do("tap ScrollItemTemplate[0]/_startCoOpBtn");
			Do("tap PreBattlePanel/_startBtn");
			Do("wait 2");
			ChildPlayer friend = OtherPlayer(friendDir, "Buddy");
			foreach (string command in new[] { "tap _coOpBtn", "wait 2", "tap _joinGameBtn", "type _hostNameInput Hosty", "tap _selectedTeamSearchGameBtn", "wait 2" })
				friend.Execute(command);
			Do("wait 1");
			return friend;
		}

		// The host opens a duel room with its team; a rival on another Player joins it by the host's name.
		ChildPlayer RivalInTheDuelRoom()
		{
			string rivalDir = Path.Combine(Dir, "rival");
			PastTheDemo(rivalDir);
			ToMap("Hosty");
			Do("tap _duelBtn");
			Do("wait 2");
			Do("tap _hostGameBtn");
			Do("tap _selectedTeamSearchOrHostGameBtn");
			Do("wait 1");
			ChildPlayer rival = OtherPlayer(rivalDir, "Rival");
			foreach (string command in new[] { "tap _duelBtn", "wait 2", "tap _joinGameBtn", "type _hostNameInput Hosty", "tap _selectedTeamSearchOrHostGameBtn", "wait 2" })
				rival.Execute(command);
			Do("wait 1");
			return rival;
		}

	}

	// A second player's Photon client, talking to the relay of the server stand-in as the Photon stand-in does.
	sealed class RelayPeer
	{
		static readonly HttpClient http = new HttpClient();
		readonly string _url, _session = Guid.NewGuid().ToString("N");

		// Connects a player named name whose team is one unit of unitNum.
		public RelayPeer(string serverUrl, string name, int unitNum)
		{
			_url = serverUrl + "/photon/sync";
			string team = "[{\"_id\":\"" + name + "1\",\"UnitNum\":" + unitNum + ",\"Exp\":0},null,null,null]";
			var props = new JObject { ["t"] = "h", ["v"] = new JArray(new JArray("team", team), new JArray("name", name), new JArray("exp", 0)) };
			Send(Op("connect", "name", name, "version", GameGlobals.PhotonBuildString, "props", props));
		}

		public static JObject Op(string op, params object[] nameValues)
		{
			var o = new JObject { ["op"] = op };
			for (int i = 0; i + 1 < nameValues.Length; i += 2) o[(string)nameValues[i]] = JToken.FromObject(nameValues[i + 1]);
			return o;
		}

		// Sends the operations; the events that come back are not needed here.
		public void Send(params JObject[] ops)
		{
			var body = new JObject { ["session"] = _session, ["ops"] = new JArray(ops) };
			http.PostAsync(_url, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
		}
	}

	// A second Player, in a process of its own (the engine is one per process), on the same server, driven through its
	// standard input as a user types. Each command is followed by an unknown one, whose answer marks the end of the output.
	sealed class ChildPlayer : IDisposable
	{
		readonly System.Diagnostics.Process _process;

		public ChildPlayer(string serverUrl, string dataDir)
		{
			var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\"")
			{
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
			};
			start.Environment["GAME_SERVER_URL"] = serverUrl;
			start.Environment["GAME_DATA_DIR"] = dataDir;
			_process = System.Diagnostics.Process.Start(start);
			_process.ErrorDataReceived += (s, e) => { };
			_process.BeginErrorReadLine();
			Execute("wait 0");
		}

		public string Execute(string command)
		{
			_process.StandardInput.WriteLine(command);
			_process.StandardInput.WriteLine("end-of-output");
			_process.StandardInput.Flush();
			var output = new StringBuilder();
			string line;
			while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("unknown command: end-of-output"))
				output.AppendLine(line);
			return output.ToString();
		}

		/// <summary>Lets this Player's time run until its screen shows what is asked (fails after 30 simulated seconds).</summary>
		public void WaitFor(Func<string, bool> shown)
		{
			string screen;
			for (float t = 0; !shown(screen = Execute("screen")); t += 0.5f)
			{
				Assert.True(t < 30, "not shown:\n" + screen);
				Execute("wait 0.5");
			}
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.StandardInput.WriteLine("quit");
				_process.StandardInput.Flush();
				if (!_process.WaitForExit(20000)) _process.Kill();
			}
			_process.Dispose();
		}
	}
}

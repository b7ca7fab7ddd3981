using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	[Collection("Engine")]
	public class MultiplayerTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		readonly ITestOutputHelper _out;
		readonly GameServer.Server _server;
		Host _host;

		public MultiplayerTests(ITestOutputHelper output)
		{
			_out = output;
			_server = GameServer.Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", _server.Url);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", _dir);
			Engine.Quiet = true;
			Engine.Reset();
		}

		public void Dispose()
		{
			if (_host != null) _host.Dispose();
			Engine.Reset();
			_server.Stop();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
			if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
		}

		// A player past the demo battle signs up as a guest named name and reaches the main menu.
		Host SignUp(string name)
		{
			PersistentDataController pdc = PersistentDataController.Instance;
			Engine.RunFor(0.1f);
			pdc.UserPref.WentThroughDemoGame = true;
			pdc.SaveLocalData();
			Engine.Reset();
			_host = new Host().Start(3f);
			Do("tap _unitSelectionBtns[0]");
			Do("tap _okBtn");
			Do("type NameInput " + name);
			Do("tap GuestLoginBtn");
			Do("wait 5");
			return _host;
		}

		string Do(string command)
		{
			string r = _host.Execute(command);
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

		// A player of level 10 (the arena opens at 6) past the story's first stages (and so its guided tutorial) at the
		// world map: the server's books are raised after sign-up and pulled on the next start.
		void ToMapAtLevel10(string name)
		{
			SignUp(name);
			_host.Dispose();
			UserProgress progress = _server.accounts.Values.Single(a => a.User.Name == name).User.Progression;
			progress.Exp = 1000;
			foreach (string stage in new[] { "1-1-1", "1-1-2", "1-1-3", "1-2-1" }) progress.StagesCleared[stage] = 1;
			_host = new Host().Start(5f);
			Do("key F10");
			Do("tap HomeBtn");
		}

		[Fact]
		public void Explore()
		{
			var err = new StringWriter();
			Console.SetError(err);
			Engine.Quiet = false;
			try { Explore2(); } finally { _out.WriteLine(string.Join("\n", err.ToString().Split('\n').Where(l => true).SkipWhile(l => !l.Contains("arenaStartGame")).Take(60).Select(l => l.Length > 300 ? l.Substring(0, 300) : l))); }
		}

		void Explore2()
		{
			ToMapAtLevel10("Hosty");
			Do("screen");
			Do("tap _arenaBtn");
			Do("wait 3");
			Do("tap BattleBtn");
			Do("screen");
			Do("tap PreBattlePanel/_startBtn");
			Do("wait 5");
			Do("screen");
			Do("tap MenuBtn");
			Do("screen");
		}

		// The RPC a peer got by that name, with its arguments.
		static JArray Rpc(RelayPeer peer, string method)
		{
			peer.Send();
			JObject ev = peer.Events.LastOrDefault(e => (string)e["ev"] == "rpc" && (string)e["method"] == method);
			Assert.True(ev != null, method + " not received");
			return (JArray)ev["args"];
		}

		[Fact]
		public void CoOpHostOpensARoomAFriendJoinsByNameAndTheHostStartsTheSharedBattle()
		{
			ToMap("Hosty");
			Do("tap ChapterBtns[0]/UIItem");
			Do("wait 2");
			Do("tap ScrollItemTemplate[0]/_startCoOpBtn");
			Do("tap PreBattlePanel/_startBtn");
			Do("wait 2");
			var friend = new RelayPeer(_host.ServerUrl, "Buddy", 5);
			friend.Send(RelayPeer.Op("join", "room", "Hostycoop"));
			Do("wait 1");
			string room = _host.Screen();
			Assert.Contains("ScrollItemTemplate[1]/PlayerCountTextMesh: \"P2\"", room);
			Assert.Contains("ScrollItemTemplate[1]/UsernameTextMesh: \"Buddy\"", room);

			Do("tap _startBattleBtn");
			Do("wait 3");
			var setup = JObject.Parse((string)Rpc(friend, "StartCoOpGame")[0]);
			Assert.Equal((int)GameModeEnum.Coop, (int)setup["GameMode"]);
			Assert.Equal("1-1-1", (string)setup["StageId"]);
			Assert.False(string.IsNullOrEmpty((string)setup["GameInstanceId"]));
			Assert.Equal(new[] { "Hosty", "Buddy" }, setup["CoopPlayerNames"].ToObject<string[]>());
			Assert.Equal(5, (int)setup["Team1StartingUnits"][1]["UnitNum"]);
			Assert.Equal(1, (int)setup["Team1UnitsPlayerIdx"][1]);
			Do("wait 3");
			string battle = _host.Screen();
			Assert.StartsWith("== CoreGameScene", battle);
			Assert.Contains("PlayerUnit 1/_playerIdxTextMesh: \"P2\"", battle);
		}

		[Fact]
		public void LiveDuelHostOpensARoomARivalJoinsByNameAndBothGetTheDuelSetup()
		{
			ToMap("Hosty");
			Do("tap _duelBtn");
			Do("wait 2");
			Do("tap _hostGameBtn");
			Do("tap _selectedTeamSearchOrHostGameBtn");
			Do("wait 1");
			var rival = new RelayPeer(_host.ServerUrl, "Rival", 5);
			rival.Send(RelayPeer.Op("join", "room", "Hostyduel"));
			Do("wait 1");
			Assert.Contains("_challengerTeamDisplay/TeamTitleTextMesh: \"Rival\"", _host.Screen());

			Do("tap _startBattleBtn");
			Do("wait 3");
			var setup = JObject.Parse((string)Rpc(rival, "StartDuelGame")[0]);
			Assert.Equal((int)GameModeEnum.Duel, (int)setup["GameMode"]);
			Assert.Equal("Rival", (string)setup["OpponentName"]);
			Assert.Equal(5, (int)setup["Team2StartingUnits"][0]["UnitNum"]);
			Assert.Equal(new[] { 1, 1, 1, 1 }, setup["Team2UnitsPlayerIdx"].ToObject<int[]>());
			Do("wait 3");
			string battle = _host.Screen();
			Assert.StartsWith("== CoreGameScene", battle);
			Assert.Contains("_player2TextMesh: \"Rival\"", battle);
			Assert.Contains("OpponentPlayerUnit 0/_playerIdxTextMesh: \"P2\"", battle);
		}
	}

	// A second player's Photon client, talking to the relay of the server stand-in as the Photon stand-in does.
	sealed class RelayPeer
	{
		static readonly HttpClient http = new HttpClient();
		readonly string _url, _session = Guid.NewGuid().ToString("N");
		public readonly List<JObject> Events = new List<JObject>();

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

		// Sends the operations (none: a poll) and keeps the events that come back.
		public List<JObject> Send(params JObject[] ops)
		{
			var body = new JObject { ["session"] = _session, ["ops"] = new JArray(ops) };
			HttpResponseMessage reply = http.PostAsync(_url, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
			var events = ((JArray)JObject.Parse(reply.Content.ReadAsStringAsync().Result)["events"]).Cast<JObject>().ToList();
			Events.AddRange(events);
			return events;
		}
	}
}

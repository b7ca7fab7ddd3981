using System;
using System.IO;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	// Jobs 9-12 (main menu, calendar, news, adventure map) and 32-37 (units), driven as a user does through the Player.
	[Collection("Engine")]
	public class MainMenuTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		readonly GameServer.Server _server;
		readonly ITestOutputHelper _out;
		Host _host;

		public MainMenuTests(ITestOutputHelper output)
		{
			_out = output;
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", _dir);
			Engine.Quiet = Environment.GetEnvironmentVariable("MENU_LOUD") == null;
			Engine.Reset();
			_server = GameServer.Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", _server.Url);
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

		static void RunUntil(Func<bool> done, float seconds = 20f)
		{
			for (float t = 0; t < seconds && !done(); t += 0.1f) Engine.RunFor(0.1f);
			Assert.True(done(), "timed out");
		}

		/// <summary>A player signed up through the game's own sign-up call, whose save then starts the game at the main menu.</summary>
		Host AtMainMenu(bool tutorialDone = true, string name = "Tester", int unitNum = 1)
		{
			PersistentDataController pdc = PersistentDataController.Instance;
			RunUntil(() => pdc.IsInitialised);
			UserDataService.Instance.Signup(name, unitNum, null);
			RunUntil(() => !string.IsNullOrEmpty(pdc.User.MongoId));
			if (tutorialDone)
			{
				pdc.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
				UserUnitDataService.Instance.CompleteTutorial();
				Engine.RunFor(1f);
			}
			Engine.Reset();
			_host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference && MainMenuTopBar.Reference.NameTextMesh.text == name, 60f);
			_host.Execute("wait 1");
			return _host;
		}

		[Fact]
		public void Explore()
		{
			var err = new StringWriter();
			if (Environment.GetEnvironmentVariable("MENU_LOUD") != null) Console.SetError(err);
			Host host = AtMainMenu(Environment.GetEnvironmentVariable("MENU_TUT") != null);
			_out.WriteLine(host.Screen());
			foreach (string cmd in (Environment.GetEnvironmentVariable("MENU_CMDS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				_out.WriteLine("> " + cmd);
				_out.WriteLine(host.Execute(cmd));
				_out.WriteLine(host.Screen());
				_out.WriteLine("ERR: " + err.ToString()); err.GetStringBuilder().Clear();
				_out.WriteLine("tut showing=" + TutorialPanel.Instance.IsShowing + " stack0=" + StackablePanelStacks.Stacks[0] + " cur=" + NonStackablePanelCurrentDisplay.CurrentDisplayedPanel + " active=" + TutorialPanel.Instance.gameObject.activeSelf);
			}
		}
	}
}

/*
 * Checks that user data saved when the app is paused comes back on the next start, and that an
 * unreadable save is dropped for fresh defaults. Each test uses its own temp data folder through
 * GAME_DATA_DIR and a reset engine; Dispose resets the engine and deletes that folder.
 */
using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

// The engine stand-in is one static world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	public class PersistenceTests : IDisposable
	{
		/// <summary>
		/// A new GUID per test instance keeps each test's save files apart.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

		public PersistenceTests()
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", _dir);
			Engine.Quiet = true;
			Engine.Reset();
		}

		public void Dispose()
		{
			Engine.Reset();
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
			if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
		}

		static PersistentDataController Boot()
		{
			PersistentDataController pdc = PersistentDataController.Instance;
			// Advances the engine so the controller can initialise before the assert checks it.
			Engine.RunFor(0.1f);
			Assert.True(pdc.IsInitialised);
			return pdc;
		}

		[Fact]
		public void UserDataIsSavedWhenTheAppIsPutAwayAndLoadedOnTheNextStart()
		{
			PersistentDataController pdc = Boot();
			pdc.User.Name = "Tester";
			pdc.User.MongoId = "abc123";
			Engine.SendApplicationPause(true);
			string saved = File.ReadAllText(Path.Combine(_dir, "gameData.dat"));
			// The name must not appear as plain text in the saved file.
			Assert.DoesNotContain("Tester", saved);

			// Resetting and booting again acts as a fresh start that reads the saved file.
			Engine.Reset();
			pdc = Boot();
			Assert.Equal("Tester", pdc.User.Name);
			Assert.Equal("abc123", pdc.User.MongoId);
		}

		[Fact]
		public void ADamagedSaveIsDroppedAndTheGameStartsFromFreshData()
		{
			Directory.CreateDirectory(_dir);
			File.WriteAllText(Path.Combine(_dir, "gameData.dat"), "not a save");

			PersistentDataController pdc = Boot();
			Assert.Null(pdc.User.MongoId);
			Assert.Empty(pdc.Units);
			Assert.False(pdc.UserPref.WentThroughDemoGame);
		}
	}
}

/*
 * Runs the game's own test program and checks its saves, round-trips saving and loading in this
 * process, and traces end-of-turn money, growth and research. RunProgram copies the output folder
 * into a fresh temporary folder and runs a program there, returning its standard output followed
 * by its errors. NetworkTests also uses RunProgram and NewFolder. The in-process tests build on
 * TestGame's shared state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Empires.Core;
using Empires.Core.Serialization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The test program's run, its saves, and the end of turn rules the data exercises.</summary>
	public class TestProgramTests
	{
		/// <summary>Copies the programs and Assets into a new folder and runs one there under Mono.</summary>
		internal static string RunProgram(string exe, string folder, string arguments = "", int timeoutMs = 120000)
		{
			// Copies every file under the output folder, keeping its relative path.
			foreach (string file in Directory.GetFiles(TestGame.Folder, "*", SearchOption.AllDirectories))
			{
				// With Folder "/out/" and file "/out/Assets/a.json", the target is folder +
				// "Assets/a.json". TrimStart only removes forward slashes.
				string target = Path.Combine(folder, file.Substring(TestGame.Folder.Length).TrimStart('/'));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
			var start = new ProcessStartInfo("mono", exe + " " + arguments)
			{
				WorkingDirectory = folder, UseShellExecute = false,
				RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
			};
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start))
			{
				// Standard error is read asynchronously while standard output is read to its end,
				// so neither pipe can fill and block the child.
				process.StandardInput.Close();
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				Assert.True(process.WaitForExit(timeoutMs), exe + " did not finish");
				// Standard output comes first, then standard error.
				return output + error.Result;
			}
		}

		/// <summary>
		/// A GUID in the name keeps each run's folder separate.
		/// </summary>
		internal static string NewFolder() =>
			Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "empires-" + Guid.NewGuid().ToString("N"))).FullName;

		[Fact]
		public void TheTestProgramPassesItsTestsAndWritesSavesThatLoadWithTheSameHash()
		{
			string folder = NewFolder();
			string output = RunProgram("EmpiresTest.exe", folder);

			Assert.Contains("Total number of tests: 7", output);
			Assert.Contains("Successful tests: 7", output);
			Assert.Contains("Failed tests: 0", output);
			Assert.Contains("Not implemented tests: 0", output);
			// The four save variants the test program writes.
			foreach (string save in new[] { "detailed.indented", "minimum.unindented", "detailed.compressed", "minimum.compressed" })
				Assert.True(File.Exists(Path.Combine(folder, "Save." + save + ".json")), save);

			TestGame.Load();
			string path = Path.Combine(folder, "Save.minimum.compressed.json");
			Game.LoadSave(path);
			// The compressed save is gzipped JSON. Its Hash must equal the hash recomputed after
			// loading it.
			using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
				Assert.Equal((string)JObject.Parse(reader.ReadToEnd())["Hash"], Convert.ToBase64String(Game.Hash()));
			Assert.Equal(new[] { "Carthage", "Rome" }, Game.Universe.Empires.Select(e => e.Name).OrderBy(n => n));
			Assert.Equal(3, Game.Universe.Worlds.First().Settlements.Count());
		}

		[Fact]
		public void AGameSavedToAPathLoadsFromItWithItsTeamsAndReligions()
		{
			TestGame.NewGame();
			Game.Universe.CreateReligion("Sun", TestGame.Rome);
			string path = Path.Combine(NewFolder(), "game.json"), hash = Convert.ToBase64String(Game.Hash());
			Game.Save(path);

			// As in a new process, team ids count from 0 until a save says otherwise.
			typeof(Game).GetField("teamIdCounter", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
			Game.LoadSave(path);
			Assert.Equal(hash, Convert.ToBase64String(Game.Hash()));
			// A team created after loading must get an id no loaded team has, so exactly one team
			// carries it.
			Team team = Game.CreateTeam();
			Assert.Single(Game.Teams, t => t.Id == team.Id);
			Game.RemoveTeam(team);

			// A minimum-level serialize and deserialize of the universe must keep exactly one
			// religion.
			var universe = new JTokenWriter();
			Game.Universe.Serialize(universe, SerializeLevel.Minimum);
			Game.Universe.Deserialize(universe.Token);
			Assert.Single(Game.Universe.Religions);
		}

		[Fact]
		public void EndTurnChargesUpkeepCollectsIncomeGrowsAndResearches()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Settlement capital = TestGame.Capital(rome);
			Assert.True(world.CreateBuilding("Granary", capital));
			int money = rome.ResourceManager.Amount(TestGame.Money);
			rome.ResearchQueue.AddItem("Agriculture");

			TestGame.EndTurn();
			// One for the granary, one for the only settlement, then the settlements' commerce.
			Assert.Equal(money - 1 - 1 + rome.SettlementIncome(), rome.ResourceManager.Amount(TestGame.Money));

			// Stops after 20 turns, or sooner once the population has grown and Agriculture is
			// researched.
			for (int turn = 0; turn < 20 && (capital.Population == 1 || !rome.HasResearched((Technology)"Agriculture")); turn++)
				TestGame.EndTurn();
			Assert.True(capital.Population > 1);
			Assert.True(rome.HasResearched((Technology)"Agriculture"));
			// A finished technology leaves the research queue.
			Assert.Empty(rome.ResearchQueue.Items);
		}

		[Fact]
		public void AMintTurnsIronIntoMoneyWhileThereIsIron()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Resource iron = NamedResource<Resource>.Obtain("Iron");
			world.CreateBuilding("Mint", TestGame.Capital(rome));
			// One iron, so the mint can run only once.
			rome.ResourceManager.Add(iron, 1);
			int money = rome.ResourceManager.Amount(TestGame.Money);

			TestGame.EndTurn();
			Assert.Equal(0, rome.ResourceManager.Amount(iron));
			// With 10 money and a settlement income of 2, the first turn ends at 10 - 1 + 3 + 2 =
			// 14. With the iron gone, the next turn ends at 14 - 1 + 2 = 15.
			Assert.Equal(money - 1 + 3 + rome.SettlementIncome(), rome.ResourceManager.Amount(TestGame.Money));

			money = rome.ResourceManager.Amount(TestGame.Money);
			TestGame.EndTurn();
			Assert.Equal(money - 1 + rome.SettlementIncome(), rome.ResourceManager.Amount(TestGame.Money));
		}

		[Fact]
		public void UpkeepBeyondTheTreasuryStopsTheTurn()
		{
			TestGame.NewGame();
			Empire rome = TestGame.Rome;
			// Empties the treasury, so the turn's upkeep can't be paid.
			rome.ResourceManager.Minus(TestGame.Money, rome.ResourceManager.Amount(TestGame.Money));
			Assert.Throws<EmpiresException>(() => TestGame.EndTurn());
		}
	}
}

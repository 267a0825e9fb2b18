using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Empires.Core;
using Empires.Core.Event;
using Empires.Networking;
using Empires.Networking.Connection;
using Empires.Networking.Sender;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The server, the AI client and the networking library that joins them.</summary>
	public class NetworkTests
	{
		static void Send(ClientConnection conn, JObject message)
		{
			using (var stream = new MemoryStream())
			using (var writer = new BsonWriter(stream))
			{
				message.WriteTo(writer);
				writer.Flush();
				conn.Send(stream.ToArray());
			}
		}

		static JObject Next(BlockingCollection<JObject> messages, Func<JObject, bool> wanted, int seconds = 60)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			while (messages.TryTake(out JObject message, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
				if (wanted(message))
					return message;
			throw new TimeoutException("No wanted message came");
		}

		static bool IsType(JObject message, string type) => (string)message["Type"] == type;

		static string EventName(JObject message) => ((JObject)message["Event"]).Properties().First().Name;

		[Fact]
		public void TheServerAndItsAIClientPlayOverLoopback()
		{
			string folder = TestProgramTests.NewFolder();
			TestProgramTests.RunProgram("EmpiresTest.exe", folder);
			var start = new ProcessStartInfo("mono", "EmpiresServer.exe")
			{
				WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
			};
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables.Remove("DISPLAY");
			var output = new ConcurrentQueue<string>();
			var messages = new BlockingCollection<JObject>();
			using (Process server = Process.Start(start))
			using (var conn = new ClientConnection())
			{
				server.OutputDataReceived += (o, e) => output.Enqueue(e.Data);
				server.ErrorDataReceived += (o, e) => output.Enqueue(e.Data);
				server.BeginOutputReadLine();
				server.BeginErrorReadLine();
				try
				{
					conn.MessageReceived += (o, e) => messages.Add(e.Message);
					for (int attempt = 0; !conn.Connected; attempt++)
					{
						try { conn.Connect("localhost", 55555); }
						catch (Exception) when (attempt < 60) { Thread.Sleep(500); }
					}

					Send(conn, new JObject { ["Type"] = "Identify", ["Empire"] = "Nobody" });
					JObject unknown = Next(messages, m => IsType(m, "Identify-R"));
					Assert.False((bool)unknown["Result"]);
					Assert.Contains("Nobody", (string)unknown["Text"]);

					// Events flow once the AI client holds every empire; they come back for each turn.
					JObject endTurn = Next(messages, m => IsType(m, "GameEvent") && EventName(m) == "EndTurn");
					Send(conn, new JObject { ["Type"] = "Identify", ["Empire"] = "Rome" });
					JObject held = Next(messages, m => IsType(m, "Identify-R"));
					Assert.False((bool)held["Result"]);
					Assert.Equal("Another user is already that empire", (string)held["Text"]);

					TestGame.Load();
					int settlements = 0, turn = 0;
					for (int request = 0; request < 20 && (settlements <= 3 || turn < 5); request++)
					{
						Thread.Sleep(1000);
						Send(conn, new JObject { ["Type"] = "RequestGame" });
						JToken game = Next(messages, m => IsType(m, "RequestGame-R"))["Game"];
						Game.Deserialize(game);
						Assert.Equal((string)game["Hash"], Convert.ToBase64String(Game.Hash()));
						settlements = Game.Universe.Worlds.First().Settlements.Count();
						turn = Game.TurnCount;
					}
					Assert.True(turn >= 5, "turns end");
					Assert.True(settlements > 3, "settlers found settlements");
				}
				finally
				{
					server.Kill();
					Process.Start("pkill", "-f " + folder).WaitForExit();
				}
				server.WaitForExit();
			}
			string log = string.Join("\n", output);
			Assert.DoesNotContain("not as expected", log);
			Assert.Empty(Directory.GetFiles(Path.Combine(folder, "HashFail"), "*.failed"));
		}

		[Fact]
		public void TheAIClientPrintsItsUsageForAWrongCommandLine() =>
			Assert.Contains("Expected 3:", TestProgramTests.RunProgram("AIClient.exe", TestProgramTests.NewFolder(), "localhost 55555"));

		[Fact]
		public void AnAITurnTrainsASettlerAndFillsItsQueues()
		{
			TestGame.NewGame();
			Empire rome = TestGame.Rome;
			int port = 55600 + new Random().Next(300);
			var received = new BlockingCollection<JObject>();
			using (var listener = new ServerConnection())
			using (var conn = new ClientConnection())
			{
				listener.MessageReceived += (o, e) => received.Add(e.Message);
				Task.Run(() => listener.Listen(port));
				for (int attempt = 0; !conn.Connected; attempt++)
				{
					try { conn.Connect("localhost", port); }
					catch (Exception) when (attempt < 20) { Thread.Sleep(200); }
				}
				Assembly client = Assembly.LoadFrom(Path.Combine(TestGame.Folder, "AIClient.exe"));
				client.GetType("Empires.Client.AI.Program").GetField("sender", BindingFlags.NonPublic | BindingFlags.Static)
					.SetValue(null, new EventSender(conn));
				Type aiType = client.GetType("Empires.Client.AI.AI");
				object ai = Activator.CreateInstance(aiType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { rome }, null);
				foreach (string step in new[] { "Decide", "Act" })
					aiType.GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ai, null);

				var events = Enumerable.Range(0, 3).Select(_ => Next(received, m => IsType(m, "GameEvent"), 10)).ToList();
				while (received.TryTake(out JObject more, 1000))
					events.Add(more);
				var sent = events.Select(m => (name: EventName(m), args: NetworkConversion.ConvertToEventArgs((JObject)m["Event"].First.First))).ToList();

				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is UnitQueue && ((UnitType)e.args["1"]).Name == "Settler");
				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is BuildingQueue);
				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is ResearchQueue && e.args["1"] is Technology);
				// Every order is for something of the AI's own empire.
				Assert.All(sent, e => Assert.Equal(rome, (Empire)(e.args["o"] as Empire ?? ((dynamic)e.args["o"]).Owner)));
			}
		}

		[Fact]
		public void EventArgumentsConvertBothWays()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Settlement capital = TestGame.Capital(rome);
			Unit unit = rome.OwnedUnits.First();
			object[] values =
			{
				unit, capital.Location, capital, rome, rome.Options, capital.Location.ImprovementQueue, capital.UnitQueue,
				capital.BuildingQueue, rome.ResearchQueue, NamedResource<UnitType>.Obtain("Settler"), (Technology)"Mining",
				(Improvement)"Farm", (Building)"Granary", NamedResource<UnitMission>.Obtain("Settle"), true, 3, 0.5, "text",
			};
			var writer = new JTokenWriter();
			NetworkConversion.ConvertFromEventArgs(writer, "Anything", values.Select((v, i) => new Arg(i.ToString(), v)));
			ArgDictionary back = NetworkConversion.ConvertToEventArgs((JObject)writer.Token["Anything"]);

			Assert.Equal(values, back.Select(a => a.Value));
			Assert.Throws<EmpiresException>(() =>
				NetworkConversion.ConvertFromEventArgs(new JTokenWriter(), "Bad", new[] { new Arg("0", new object()) }));
			Assert.Throws<EmpiresException>(() =>
				NetworkConversion.ConvertToEventArgs(JObject.Parse("{\"0\": {\"Empires.Core.Unit\": 9999}}")));
		}
	}
}

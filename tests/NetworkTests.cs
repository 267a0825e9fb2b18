/*
 * Exercises the networking layer both end to end and piece by piece: a full server run with a
 * connected client, bare-socket framing, a hand-built AI driven through reflection, broadcasting
 * past a closed client, disconnecting and cancelling, overload choice for events, and argument
 * conversion. Messages are JObjects written as BSON. Send and RawRequest encode them, and Next
 * takes replies from a BlockingCollection that event handlers fill from the connection's threads.
 * Tests that load the game share TestGame's static Game state, and the assembly-wide attribute
 * that turns off parallel runs keeps them from overlapping. Local listeners pick random ports from
 * separate ranges: 55600 to 55899, 55900 to 56199 and 56200 to 56499.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Empires.Core;
using Empires.Core.Event;
using Empires.Networking;
using Empires.Networking.Connection;
using Empires.Networking.Event;
using Empires.Networking.Event.Receiver;
using Empires.Networking.Sender;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The server, the AI client and the networking library that joins them.</summary>
	public class NetworkTests
	{
		/// <summary>
		/// Encodes the message as a single BSON document and hands the resulting bytes to the
		/// connection.
		/// </summary>
		static void Send(ClientConnection conn, JObject message)
		{
			using (var stream = new MemoryStream())
			using (var writer = new BsonWriter(stream))
			{
				message.WriteTo(writer);
				// Flushing pushes the writer's buffered bytes into the stream before ToArray
				// copies them.
				writer.Flush();
				conn.Send(stream.ToArray());
			}
		}

		/// <summary>
		/// Takes messages in arrival order until one satisfies the predicate. Messages that don't
		/// match are dropped, so later calls will not see them. The deadline covers the whole call
		/// rather than each take.
		/// </summary>
		static JObject Next(BlockingCollection<JObject> messages, Func<JObject, bool> wanted, int seconds = 60)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			// Each wait is the time still left, clamped at zero because TryTake throws on a
			// negative span other than minus one millisecond. With seconds = 10 and 4 seconds
			// already spent, the next take waits at most 6 seconds.
			while (messages.TryTake(out JObject message, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
				if (wanted(message))
					return message;
			// Reached when a take times out with no wanted message.
			throw new TimeoutException("No wanted message came");
		}

		static bool IsType(JObject message, string type) => (string)message["Type"] == type;

		/// <summary>
		/// The byte sequence written after each BSON document on the wire. RawRequest appends it to
		/// its request and splits the bytes it receives on it.
		/// </summary>
		static readonly byte[] Frame = { (byte)'*', 1, (byte)'*', 2, (byte)'*', 3, (byte)'*', 4 };

		/// <summary>
		/// Sends a message on a bare socket and reads frames until the reply of that type; every
		/// frame must be one whole BSON document, as long as its length prefix says.
		/// </summary>
		static JObject RawRequest(JObject message, string replyType)
		{
			// Port 55555 is the server's port in the loopback test, so this only works while that
			// server is running.
			using (var client = new TcpClient("localhost", 55555))
			using (NetworkStream stream = client.GetStream())
			{
				var bson = new MemoryStream();
				using (var writer = new BsonWriter(bson))
					message.WriteTo(writer);
				// The separator follows the document so the server receives it as one whole
				// message.
				byte[] request = bson.ToArray().Concat(Frame).ToArray();
				stream.Write(request, 0, request.Length);
				// A read that waits 60 seconds throws an IOException instead of stalling the test.
				stream.ReadTimeout = 60000;
				var received = new List<byte>();
				var buffer = new byte[65536];
				while (true)
				{
					// Read returns how many bytes arrived, and only that many are appended from
					// the buffer.
					received.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
					// Each pass takes the bytes before the first separator as one frame, then
					// removes them together with the separator. Several frames arriving in one
					// read are all handled, and a partial frame stays for the next read.
					for (int end; (end = IndexOfFrame(received)) >= 0; received.RemoveRange(0, end + Frame.Length))
					{
						byte[] frame = received.Take(end).ToArray();
						// A BSON document begins with its own total length, read here with
						// BitConverter. A frame whose length matches it shows the separator cut
						// exactly one whole document.
						Assert.Equal(frame.Length, BitConverter.ToInt32(frame, 0));
						using (var reader = new BsonReader(new MemoryStream(frame)))
						{
							JObject reply = JObject.Load(reader);
							// Replies of other types, such as broadcast game events, are skipped.
							if (IsType(reply, replyType))
								return reply;
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds the first position where the separator starts, or returns -1. With 10 bytes held
		/// and the 8-byte separator, starts 0, 1 and 2 are tried. With fewer than 8 bytes the range
		/// is empty.
		/// </summary>
		static int IndexOfFrame(List<byte> bytes) =>
			Enumerable.Range(0, Math.Max(0, bytes.Count - Frame.Length + 1)).Where(i => bytes.Skip(i).Take(Frame.Length).SequenceEqual(Frame)).DefaultIfEmpty(-1).First();

		/// <summary>
		/// Retries while a listener started on another task may not yet accept connections. After
		/// 20 failed attempts, about 4 seconds of sleeps, the filter no longer matches and the last
		/// exception propagates.
		/// </summary>
		static ClientConnection Connect(int port)
		{
			var conn = new ClientConnection();
			for (int attempt = 0; !conn.Connected; attempt++)
			{
				try { conn.Connect("localhost", port); }
				catch (Exception) when (attempt < 20) { Thread.Sleep(200); }
			}
			return conn;
		}

		static string EventName(JObject message) => ((JObject)message["Event"]).Properties().First().Name;

		[Fact]
		public void TheServerAndItsAIClientPlayOverLoopback()
		{
			string folder = TestProgramTests.NewFolder();
			// Running the test program first fills the folder with the programs, the Assets and
			// whatever that program writes, before the server starts there.
			TestProgramTests.RunProgram("EmpiresTest.exe", folder);
			var start = new ProcessStartInfo("mono", "EmpiresServer.exe")
			{
				WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
			};
			// MONO_IOMAP=all makes Mono ignore case and backslash differences in file paths.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables.Remove("DISPLAY");
			// Output handlers run on other threads, so lines are gathered in a concurrent queue
			// for the log checks at the end.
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
					// Allows up to 60 attempts, 500 ms apart, for the server process to start
					// listening.
					for (int attempt = 0; !conn.Connected; attempt++)
					{
						try { conn.Connect("localhost", 55555); }
						catch (Exception) when (attempt < 60) { Thread.Sleep(500); }
					}

					Send(conn, new JObject { ["Type"] = "Identify", ["Empire"] = "Nobody" });
					// An empire name the game lacks is refused, and the refusal text names it.
					JObject unknown = Next(messages, m => IsType(m, "Identify-R"));
					Assert.False((bool)unknown["Result"]);
					Assert.Contains("Nobody", (string)unknown["Text"]);
					// A frame that is not BSON drops that client, not the server.
					using (var garbage = new TcpClient("localhost", 55555))
					{
						// The separator ends the frame, so the server tries to parse the text as a
						// document.
						byte[] bytes = Encoding.ASCII.GetBytes("not a BSON document").Concat(Frame).ToArray();
						garbage.GetStream().Write(bytes, 0, bytes.Length);
						// Gives the server time to drop this client before the next requests.
						Thread.Sleep(500);
					}
					// A fresh bare connection still gets replies, which shows the server survived
					// the garbage frame.
					Assert.Equal("Nobody", (string)RawRequest(new JObject { ["Type"] = "Identify", ["Empire"] = "Nobody" }, "Identify-R")["Name"]);
					Assert.NotNull(RawRequest(new JObject { ["Type"] = "RequestGame" }, "RequestGame-R")["Game"]);

					// Events flow once the AI client holds every empire; they come back for each turn.
					JObject endTurn = Next(messages, m => IsType(m, "GameEvent") && EventName(m) == "EndTurn");
					// Rome is already held, so a second identity claim for it is refused with this
					// text.
					Send(conn, new JObject { ["Type"] = "Identify", ["Empire"] = "Rome" });
					JObject held = Next(messages, m => IsType(m, "Identify-R"));
					Assert.False((bool)held["Result"]);
					Assert.Equal("Another user is already that empire", (string)held["Text"]);

					// An AI client refused its empire says why and ends.
					var refused = new ProcessStartInfo("mono", "AIClient.exe localhost 55555 Rome")
					{
						WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
					};
					refused.EnvironmentVariables["MONO_IOMAP"] = "all";
					using (Process client = Process.Start(refused))
					{
						// Standard input is closed at once so the client is never left waiting on
						// it.
						client.StandardInput.Close();
						// Output is read asynchronously before waiting for exit, so a full pipe
						// can't block the child.
						var said = client.StandardOutput.ReadToEndAsync();
						Assert.True(client.WaitForExit(60000), "the refused AI client ends");
						Assert.Contains("Failed to set identity: Another user is already that empire", said.Result);
					}

					// The test process needs the Assets loaded before it can deserialize the
					// server's game.
					TestGame.Load();
					int settlements = 0, turn = 0;
					// Polls the server's game once a second, at most 20 times, until there are
					// more than 3 settlements and at least 5 turns.
					for (int request = 0; request < 20 && (settlements <= 3 || turn < 5); request++)
					{
						Thread.Sleep(1000);
						Send(conn, new JObject { ["Type"] = "RequestGame" });
						JToken game = Next(messages, m => IsType(m, "RequestGame-R"))["Game"];
						Game.Deserialize(game);
						// The hash computed from the deserialized game must equal the one the
						// server sent, so the transfer kept the whole state.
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
					// pkill -f also ends any process whose command line contains the folder path.
					Process.Start("pkill", "-f " + folder).WaitForExit();
				}
				server.WaitForExit();
			}
			string log = string.Join("\n", output);
			Assert.DoesNotContain("not as expected", log);
			// Directory.GetFiles throws if HashFail does not exist, so the folder must be there
			// and empty of .failed files.
			Assert.Empty(Directory.GetFiles(Path.Combine(folder, "HashFail"), "*.failed"));
		}

		/// <summary>
		/// Two arguments where three are expected make the AI client print its usage.
		/// </summary>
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
				// Listen blocks, so it runs on a task while this thread connects.
				Task.Run(() => listener.Listen(port));
				for (int attempt = 0; !conn.Connected; attempt++)
				{
					try { conn.Connect("localhost", port); }
					catch (Exception) when (attempt < 20) { Thread.Sleep(200); }
				}
				Assembly client = Assembly.LoadFrom(Path.Combine(TestGame.Folder, "AIClient.exe"));
				// Setting the AI program's private static sender makes the AI's orders travel over
				// this connection to the listener.
				client.GetType("Empires.Client.AI.Program").GetField("sender", BindingFlags.NonPublic | BindingFlags.Static)
					.SetValue(null, new EventSender(conn));
				Type aiType = client.GetType("Empires.Client.AI.AI");
				// The AI for Rome is built through its constructor, which may be non-public.
				object ai = Activator.CreateInstance(aiType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { rome }, null);
				// Decide runs before Act, within a single turn's work.
				foreach (string step in new[] { "Decide", "Act" })
					aiType.GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ai, null);

				// Waits up to 10 seconds for each of the first three events, then keeps collecting
				// while further events come within a second of each other.
				var events = Enumerable.Range(0, 3).Select(_ => Next(received, m => IsType(m, "GameEvent"), 10)).ToList();
				while (received.TryTake(out JObject more, 1000))
					events.Add(more);
				// Each event is paired with its arguments converted back into game objects, with
				// the target under "o".
				var sent = events.Select(m => (name: EventName(m), args: NetworkConversion.ConvertToEventArgs((JObject)m["Event"].First.First))).ToList();

				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is UnitQueue && ((UnitType)e.args["1"]).Name == "Settler");
				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is BuildingQueue);
				Assert.Contains(sent, e => e.name == "AddItem" && e.args["o"] is ResearchQueue && e.args["1"] is Technology);
				// Every order is for something of the AI's own empire.
				Assert.All(sent, e => Assert.Equal(rome, (Empire)(e.args["o"] as Empire ?? ((dynamic)e.args["o"]).Owner)));
			}
		}

		[Fact]
		public void TheAIStopsTrackingASettlerThatIsGone()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Unit settler = world.CreateUnit(NamedResource<UnitType>.Obtain("Settler"), rome, TestGame.Capital(rome).Location);
			Assembly client = Assembly.LoadFrom(Path.Combine(TestGame.Folder, "AIClient.exe"));
			object ai = Activator.CreateInstance(client.GetType("Empires.Client.AI.AI"), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { rome }, null);
			// Reaches the private expandEmpire part of the AI and its unitDestinations dictionary,
			// which maps tracked units.
			object expand = ai.GetType().GetField("expandEmpire", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ai);
			var tracked = (System.Collections.IDictionary)expand.GetType().GetField("unitDestinations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(expand);
			MethodInfo decide = expand.GetType().GetMethod("Decide");

			// The first Decide picks up the new settler.
			decide.Invoke(expand, null);
			Assert.True(tracked.Contains(settler));
			world.RemoveUnit(settler);
			// After the settler is removed from the world, the next Decide must drop its entry.
			decide.Invoke(expand, null);
			Assert.False(tracked.Contains(settler));
		}

		[Fact]
		public void AServerBroadcastsPastAClientThatLeftAndFreesItsPort()
		{
			TestGame.Load();
			int port = 55900 + new Random().Next(300);
			var received = new BlockingCollection<JObject>();
			var heard = new BlockingCollection<JObject>();
			// The listener is disposed explicitly after the clients, before its port is checked.
			var listener = new ServerConnection();
			listener.MessageReceived += (o, e) => received.Add(e.Message);
			Task.Run(() => listener.Listen(port));
			using (ClientConnection left = Connect(port), staying = Connect(port))
			{
				staying.MessageReceived += (o, e) => heard.Add(e.Message);
				// One client closes before any broadcast is sent.
				left.Dispose();
				// Gives the server time to notice the closed client.
				Thread.Sleep(500);
				for (int ping = 0; ping < 3; ping++)
				{
					var bson = new MemoryStream();
					using (var writer = new BsonWriter(bson))
						new JObject { ["Type"] = "Ping", ["Number"] = ping }.WriteTo(writer);
					listener.SendToAll(bson.ToArray());
					// Each numbered ping must reach the remaining client in order, despite the
					// closed one.
					Assert.Equal(ping, (int)Next(heard, m => IsType(m, "Ping"), 10)["Number"]);
				}
				// The remaining client can still send to the server.
				Send(staying, new JObject { ["Type"] = "Pong" });
				Next(received, m => IsType(m, "Pong"), 10);
			}
			listener.Dispose();

			// Binding a new socket to the same port checks that the disposed listener released it,
			// since Bind throws a SocketException when it can't take the port.
			using (var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				socket.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
			}
		}

		[Fact]
		public void AClientClosesWithItsLinkAndItsEventsStopOnCancel()
		{
			TestGame.Load();
			int port = 56200 + new Random().Next(300);
			var listener = new ServerConnection();
			Task.Run(() => listener.Listen(port));
			using (ClientConnection conn = Connect(port))
			{
				Thread.Sleep(300);
				// Disposing the server must drop the client. The client gets up to 5 seconds,
				// checked every 100 ms.
				listener.Dispose();
				for (int wait = 0; wait < 50 && conn.Connected; wait++)
					Thread.Sleep(100);
				Assert.False(conn.Connected);
			}

			var cts = new CancellationTokenSource();
			// The event loop runs on a task and must return within 5 seconds once its token is
			// cancelled.
			var processor = new ClientEventProcessor(cts.Token);
			Task run = Task.Run(() => processor.Run());
			Thread.Sleep(300);
			cts.Cancel();
			Assert.True(run.Wait(5000), "the event loop ends on cancel");
		}

		/// <summary>
		/// Two overloads that record which one ran and with what value.
		/// </summary>
		public sealed class Overloaded
		{
			public string Taken;
			public void Take(int value) => Taken = "int " + value;
			public void Take(string value) => Taken = "string " + value;
		}

		[Fact]
		public void EventsCallTheOverloadThatFitsTheirArguments()
		{
			var target = new Overloaded();
			foreach (object value in new object[] { 3, "three" })
			{
				// The target goes under "o" and the single argument under "0". PerformEvent must
				// choose the overload by the argument's runtime type.
				GameEventPerformer.PerformEvent(new GameEvent("Take", new ArgDictionary(new[] { new Arg("o", target), new Arg("0", value) }), null));
				Assert.Equal(value.GetType() == typeof(int) ? "int 3" : "string three", target.Taken);
			}
		}

		[Fact]
		public void EventArgumentsConvertBothWays()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Settlement capital = TestGame.Capital(rome);
			Unit unit = rome.OwnedUnits.First();
			// One value of each kind an event argument can carry: game objects, queues, named
			// resources and plain bool, int, double and string.
			object[] values =
			{
				unit, capital.Location, capital, rome, rome.Options, capital.Location.ImprovementQueue, capital.UnitQueue,
				capital.BuildingQueue, rome.ResearchQueue, NamedResource<UnitType>.Obtain("Settler"), (Technology)"Mining",
				(Improvement)"Farm", (Building)"Granary", NamedResource<UnitMission>.Obtain("Settle"), true, 3, 0.5, "text",
			};
			var writer = new JTokenWriter();
			// Arguments are named by their index, "0" through "17", written under one event name
			// and then read back.
			NetworkConversion.ConvertFromEventArgs(writer, "Anything", values.Select((v, i) => new Arg(i.ToString(), v)));
			ArgDictionary back = NetworkConversion.ConvertToEventArgs((JObject)writer.Token["Anything"]);

			// The values must come back equal and in the same order.
			Assert.Equal(values, back.Select(a => a.Value));
			// A plain object has no conversion, so writing it throws.
			Assert.Throws<EmpiresException>(() =>
				NetworkConversion.ConvertFromEventArgs(new JTokenWriter(), "Bad", new[] { new Arg("0", new object()) }));
			// A Unit entry with the value 9999 is rejected when read.
			Assert.Throws<EmpiresException>(() =>
				NetworkConversion.ConvertToEventArgs(JObject.Parse("{\"0\": {\"Empires.Core.Unit\": 9999}}")));
		}
	}
}

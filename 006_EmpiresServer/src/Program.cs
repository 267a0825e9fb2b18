/*
 * Runs the game server: it loads options, scripts, resources and a saved game, then accepts socket
 * clients on a fixed port and starts AI client processes that connect back to it. Incoming
 * messages are dispatched by their "Type" field. Game events are queued on a ServerEventProcessor,
 * while identify, game requests and hash reports are answered here with BSON replies. At each end
 * of turn a hash of the game state is stored by turn number, and clients report their own hashes
 * so any divergence is logged and marked in the HashFail folder. The process stays up until Ctrl+C
 * sets the quit event, and then the processor and connection are disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using Newtonsoft.Json.Bson;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Empires.Core;
using Empires.Core.Serialization;
using Empires.Networking;
using Empires.Networking.Connection;
using Empires.Networking.Event.Receiver;
using Empires.Utils.Collections;
using Debug = Empires.Core.Debug;
using Empires.Core.Event;
using Empires.Core.Locking;
using Empires.Gui.DirectX.Engine;

namespace Empires.Server {
    internal static class Program {
        /// <summary>
        /// Maps each client socket to the empires it has claimed. A socket can hold several, as
        /// when one AI process plays every empire, and ReceiveIdentify refuses an empire that any
        /// socket already holds.
        /// </summary>
        private static readonly MultiValueDictionary<Socket, Empire> identification = new MultiValueDictionary<Socket, Empire>();
        private static readonly ManualResetEvent quitEvent = new ManualResetEvent (false);
        /// <summary>
        /// Base64 game hash per turn number, written at start-up and at each end of turn and read
        /// by ReceiveReportHash; a later write for the same turn replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, string> gameHashes = new Dictionary<int, string> ();

        private static ServerConnection conn;
        private static ServerEventProcessor eventProcessor;

        public const int Port = 55555;
        /// <summary>
        /// These timing counters are touched only by the second EndTurn handler.
        /// </summary>
        private static int endTurnCount = 0;
        private static Stopwatch endTurnTimer = null;
        private static long previousEndTurnTime = 0;

        public static void Main(string[] args) {
            // Ctrl+C only signals the quit event. Setting Cancel keeps the process from ending at
            // once, so Main can reach its finally block and dispose the processor and connection.
            Console.CancelKeyPress += (o, e) => {
                                          quitEvent.Set ();
                                          e.Cancel = true;
                                      };

            Console.Title = "Server:" + Port;

            Game.ReadOptions ("Assets");

            GameResources.InitScripting ();
            GameResources.LoadScriptAssembly ("EmpiresTest");
            GameResources.LoadAllResources (@".\Assets");
            GameResources.LoadAllResources (@".\Assets\Test");

            Manager.RegisterFiles (@".\Assets");
            Game.LoadSave ("Save.minimum.compressed.json");

            // Records the hash reached at the end of each turn so that client reports for that
            // turn can be compared. With the DebugHashFail parameter set, the detailed server
            // state is also saved uncompressed under the turn number.
            Manager.Register ("EndTurn", (a) => {
                var currentHash = Convert.ToBase64String (Game.Hash ());
                gameHashes [Game.TurnCount] = currentHash;

                if ((bool) Game.Parameters ["DebugHashFail"]) {
                    Game.Save ($@"HashFail\{Game.TurnCount}.server.json", Formatting.Indented, SerializeLevel.Detailed, System.IO.Compression.CompressionLevel.NoCompression);
                }
            });

            // The first EndTurn only starts the stopwatch and counts nothing, so the average
            // covers the turns after it. Example: 4 counted turns at 2000 ms give Ave 4 / 2.0 = 2
            // t/s, and if the previous turn ended at 1500 ms, Cur is 1 / (500 / 1000) = 2 t/s.
            Manager.Register ("EndTurn", (a) => {
                if (endTurnTimer == null) {
                    endTurnTimer = Stopwatch.StartNew ();
                } else {
                    endTurnCount++;

                    long totalElapsed = endTurnTimer.ElapsedMilliseconds;
                    double totalTime = totalElapsed / 1000.0;
                    double aveTurnsPerSec = endTurnCount / totalTime;

                    // The stopwatch is read again here rather than reusing totalElapsed.
                    // previousEndTurnTime starts at zero, so the first Cur value is measured from
                    // the stopwatch start.
                    double lastTurnsPerSec = 1.0 / ((endTurnTimer.ElapsedMilliseconds - previousEndTurnTime) / 1000.0);

                    Debug.Performance ("End Turn Statistics: Count:{0} Time:{1}s Ave:[[{2:.##} (t/s)]] Cur:[[{3:.##} (t/s)]]", endTurnCount, totalTime, aveTurnsPerSec, lastTurnsPerSec);
                    previousEndTurnTime = totalElapsed;
                }
            });

            //Before we do a *single thing* interesting clear out the hashfail folder
            try {
                Directory.CreateDirectory ("HashFail");
            } catch (IOException e) {
                /* It's ok if this fails. */
            }
            // Removes the files left by an earlier run, so the folder only holds saves and .failed
            // markers from this run.
            foreach (var f in Directory.GetFiles ("HashFail"))
                File.Delete (f);

            // Stores the hash of the loaded state under its turn, so a client report for the
            // starting turn has an entry to match.
            gameHashes [Game.TurnCount] = Convert.ToBase64String (Game.Hash ());
            Console.WriteLine ("Hash: {0}", gameHashes [Game.TurnCount]);

            conn = new ServerConnection ();
            eventProcessor = new ServerEventProcessor (conn, identification);
            eventProcessor.Start ();

            try {
                // The handler is attached before the listen task is queued, so messages from the
                // first clients are dispatched.
                conn.MessageReceived += MessageReceived;
                Task.Run (() => conn.Listen (Port));

                // The AI clients connect back to localhost on Port, the same port the listen task
                // was given.
                CreateAIProcesses(true);

                try {
                    GameEngine.Initialise ();
                    GameEngine.Run ();
                } catch (Exception ex) {
                    Debug.Error ("Exception when creating or running the gui: {0}", ex);
                } finally {
                    GameEngine.Dispose ();
                }

                // Reached after the engine run ends or fails. The server keeps handling messages
                // until Ctrl+C sets the event.
                quitEvent.WaitOne ();
            } finally {
                eventProcessor.Dispose ();
                conn.Dispose ();
            }
        }

        private static Process[] CreateAIProcesses(bool singleProcess) {
            // One process plays every empire, or else each empire gets a process of its own.
            String directory = Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
            String aiClient = Path.Combine (directory, "AIClient.exe");


            if (singleProcess) {
                // Empire names are joined with commas; for example, empires A and B give the
                // arguments "localhost 55555 A,B".
                String empires = String.Join (",", Game.Universe.Empires.Select ((e) => e.Name));

                var p = new Process ();
                p.StartInfo.FileName = aiClient;
                p.StartInfo.Arguments = "localhost " + Port + " " + empires;
                p.Start ();
                return new [] {p};
            } else {
                var processes = new Process[Game.Universe.Empires.Count];
                var index = 0;
                foreach (var e in Game.Universe.Empires) {
                    var p = new Process ();
                    p.StartInfo.FileName = aiClient;
                    p.StartInfo.Arguments = "localhost " + Port + " " + e.Name;
                    p.Start ();
                    processes [index] = p;
                    index++;
                }
                return processes;
            }
        }

        private static void MessageReceived(object sender, ReceivedMessageEventArgs e) {
            var socket = (Socket) sender;
            var root = e.Message;

            try {
                // A missing Type converts to null, which matches no case and falls to the default
                // branch.
                switch ((String) root ["Type"]) {
                    case "GameEvent":
                        ReceiveGameEvent (socket, root);
                        break;
                    case "Identify":
                        ReceiveIdentify (socket, root);
                        break;
                    case "RequestGame":
                        ReceiveRequestGame (socket, root);
                        break;
                    case "ReportHash":
                        ReceiveReportHash (socket, root);
                        break;
                    default:
                        Debug.Network ("Received message and do not know what to do with it: {0}", root);
                        break;
                }
            } catch (Exception ex) {
                // Exceptions from every handler end here and are only logged, so no reply is sent;
                // ReceiveIdentify instead catches its own failures and answers them.
                Debug.Error ("Failed given: `{0}' and `{1}'.", root, ex);
            }
        }

        private static void ReceiveGameEvent(Socket socket, JObject root) {
            var ge = Communications.ConvertToGameEvent (socket, (JObject) root ["Event"]);
            // The event is only converted and queued here, and applying it is left to
            // eventProcessor.
            eventProcessor.AddGameEvent (ge);
        }

        private static void ReceiveIdentify(Socket socket, JObject root) {
            try {
                var identity = Game.Universe.GetEmpire ((String) root ["Empire"]);
                // Rejects a second claim on the same empire from any socket, including the socket
                // that already holds it.
                if (identification.ContainsValue (identity)) {
                    throw new EmpiresException ("Another user is already that empire");
                }

                identification.Add (socket, identity);

                using (var ms = new MemoryStream ())
                using (var bw = new BsonWriter (ms)) {
                    bw.WriteStartObject ();
                    //Type
                    bw.WritePropertyName ("Type");
                    bw.WriteValue ("Identify-R");
                    //Result
                    bw.WritePropertyName ("Result");
                    bw.WriteValue (true);
                    //Name
                    bw.WritePropertyName ("Name");
                    bw.WriteValue (identity.Name);
                    //}
                    bw.WriteEndObject ();

                    bw.Flush ();
                    // The reply is built in memory and sent as one BSON document. Flush comes
                    // before ToArray so every written byte is in the stream.
                    conn.SendTo (socket, ms.ToArray ());
                }
            } catch (Exception ex) {
                // Every failure, including the duplicate claim above, is answered with Result
                // false and the exception message.
                Debug.Error ("Failed to identify: {0}", ex);
                //return failure message
                using (var ms = new MemoryStream ())
                using (var bw = new BsonWriter (ms)) {
                    bw.WriteStartObject ();
                    //Type
                    bw.WritePropertyName ("Type");
                    bw.WriteValue ("Identify-R");
                    //Result
                    bw.WritePropertyName ("Result");
                    bw.WriteValue (false);
                    //Name, the empire asked for, so the client finds the AI that asked
                    bw.WritePropertyName ("Name");
                    bw.WriteValue ((String) root ["Empire"]);
                    //Text
                    bw.WritePropertyName ("Text");
                    bw.WriteValue (ex.Message);
                    //}
                    bw.WriteEndObject ();

                    bw.Flush ();
                    conn.SendTo (socket, ms.ToArray ());
                }
            }
        }

        private static void ReceiveRequestGame(Socket socket, JToken root) {
            // The game is read under the lock, so events applied meanwhile cannot tear it.
            using (var lockManager = new LockManager (GameLock.Lock))
            using (var ms = new MemoryStream ())
            using (var bw = new BsonWriter (ms)) {
                // The read lock is held across serialization and the send, since both happen
                // inside the same using blocks.
                lockManager.EnterReadLock ();
                bw.WriteStartObject ();
                //Type
                bw.WritePropertyName ("Type");
                bw.WriteValue ("RequestGame-R");
                //Game
                bw.WritePropertyName ("Game");
                Game.Serialize (bw, SerializeLevel.Minimum);
                //}
                bw.WriteEndObject ();

                bw.Flush ();
                conn.SendTo (socket, ms.ToArray ());
            }
        }

        private static void ReceiveReportHash(Socket socket, JToken root) {
            var hashTurn = (int) root ["Turn"];
            var hashVal = (String) root ["Hash"];

            // A turn with no stored hash throws KeyNotFoundException, which MessageReceived logs.
            // On a mismatch an empty "<turn>.failed" file marks the turn in HashFail, beside the
            // server save written at that turn when DebugHashFail is set.
            if (gameHashes [hashTurn] != hashVal) {
                Debug.Error ("Hash received from {0} is not as expected at {1}:\r\nOur Hash: {2}\r\nTheir Hash: {3}", socket.RemoteEndPoint, hashTurn, gameHashes [hashTurn], hashVal);
                File.Create ($@"HashFail\{hashTurn}.failed").Dispose ();
            }
        }
    }
}

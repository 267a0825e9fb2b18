/*
 * Entry point of the AI client. It loads options and resources, connects to the server, requests
 * the game and blocks until the reply is deserialized. It then creates one AI per comma-separated
 * empire name, identifies each in turn and starts each one's think loop on a separate thread.
 * MessageReceived dispatches incoming messages by their Type field: identity replies go to the
 * matching AI, the game reply fills Game and releases Main, and game events are queued for the
 * event processor. The event processor's Run call occupies the main thread. On every EndTurn event
 * the client reports its game hash and turn count.
 */
using Empires.Core;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Empires.Networking;
using Empires.Networking.Connection;
using Empires.Networking.Event.Receiver;
using Empires.Networking.Sender;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.IO.Compression;
using System.Threading;
using static Empires.Core.Debug;

namespace Empires.Client.AI
{
    public static class Program
    {
        /// <summary>
        /// Set once the requested game has been deserialized. Main waits on it before touching
        /// Game.Universe.
        /// </summary>
        static readonly ManualResetEvent reqGame = new ManualResetEvent(false);
        /// <summary>
        /// Cancelled by Ctrl+C; its token is handed to the event processor.
        /// </summary>
        static readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Used in the finally block to dispose each AI and abort its thread.
        /// </summary>
        static readonly Dictionary<AI, Thread> aiThreads = new Dictionary<AI, Thread>();
        /// <summary>
        /// Searched by GetAI to route identity replies to the right AI.
        /// </summary>
        static readonly List<AI> ais = new List<AI>();
        static ClientEventProcessor eventProcessor;

        [Pure]
        public static EventSender Sender => sender;
        static EventSender sender;

        [Pure]
        public static ClientConnection Connection => conn;
        static ClientConnection conn;

        public static void Main(string[] args)
        {
            // The options turn logging on, which the usage below is printed through.
            Game.ReadOptions("Assets");

            // Expects three arguments, for example: localhost 5000 A,B.
            if(args.Length != 3)
            {
                Error("Invalid number of arguments given.");
                Error("Expected 3:");
                Error("   1: Host");
                Error("   2: Port");
                Error("   3: Empire Names (comma separated)");
                return;
            }

            Console.CancelKeyPress += (o, e) =>
            {
                cts.Cancel();
                // Setting e.Cancel keeps the process alive, so Run can end through the token and
                // the finally block still runs.
                e.Cancel = true;
            };

            string host     = args[0];
            int    port     = Convert.ToInt32(args[1]);
            string empNames = args[2];

            Console.Title   = $"AIClient of {empNames}";

            GameResources.InitScripting();
            GameResources.LoadScriptAssembly("EmpiresTest");
            GameResources.LoadAllResources(@".\Assets");
            GameResources.LoadAllResources(@".\Assets\Test");
            Manager.RegisterFiles(@".\Assets");
            // After each turn the client reports its hash. When the DebugHashFail parameter is
            // true, it also saves the game; on turn 12 the file is HashFail\12.client.json.
            Manager.Register("EndTurn", a =>
            {
                SendGameHash();
                if((bool)Game.Parameters["DebugHashFail"])
                    Game.Save($@"HashFail\{Game.TurnCount}.client.json",
                        Formatting.Indented,
                        SerializeLevel.Detailed,
                        CompressionLevel.NoCompression);
            });

            conn = new ClientConnection();
            sender = new EventSender(conn);
            eventProcessor = new ClientEventProcessor(cts.Token);

            try
            {
                // The handler is attached before Connect, so replies arriving right after
                // connecting are not lost.
                conn.MessageReceived += MessageReceived;

                conn.Connect(host, port);
                Console.Title   = $"AIClient:{conn.ConnectedPort} of {empNames}";
                SendRequestGame();
                // Blocks until ReceiveRequestGameResponse has filled Game from the reply.
                reqGame.WaitOne();

                Info("Game Hash: {0}", Convert.ToBase64String(Game.Hash()));

                foreach(string name in empNames.Split(','))
                {
                    // Names are not trimmed, so "A, B" looks up " B".
                    AI ai   = new AI(Game.Universe.GetEmpire(name));
                    // The AI is added before Identify because the reply is routed through GetAI,
                    // which searches this list. Identify blocks, so empires are identified one
                    // after another.
                    ais.Add(ai);
                    ai.Identify();

                    var thread  = new Thread(() => ai.ThinkLoop());
                    thread.Start();
                    aiThreads.Add(ai, thread);
                }

                // Blocks the main thread until the event processor stops.
                eventProcessor.Run();
            }
            catch(Exception ex)
            {
                Error(ex.ToString());
                // Keeps the console open so the error can be read.
                Console.ReadLine();
            }
            finally
            {
                foreach(var kvp in aiThreads)
                {
                    kvp.Key.Dispose();
                    kvp.Value.Abort();
                }

                conn.Dispose();
            }
        }

        static void MessageReceived(object sender, ReceivedMessageEventArgs e)
        {
            JObject root = e.Message;

            try
            {
                // Messages of any other Type are ignored.
                switch((string)root["Type"])
                {
                    case "Identify-R":
                        GetAI((string)root["Name"]).ReceiveIdentityResponse(root);
                        break;
                    case "RequestGame-R":
                        ReceiveRequestGameResponse(root);
                        break;
                    case "GameEvent":
                        ReceiveGameEvent(root);
                        break;
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and not rethrown, including the identity refusal thrown by
                // ReceiveIdentityResponse.
                Error("{0}\r\n\r\n{1}", ex.Message, ex.StackTrace);
                if(ex.InnerException != null)
                    Error("\r\n\r\n{0}\r\n\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
            }
        }
        
        static void SendRequestGame()
        {
            using(var stream = new MemoryStream())
            {
                using(var writer = new BsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("Type");
                    writer.WriteValue("RequestGame");
                    writer.WriteEndObject();
                    writer.Flush();

                    conn.Send(stream.ToArray());
                }
            }
        }
        
        static void ReceiveRequestGameResponse(JToken root)
        {
            // The game is deserialized before the event is set, so Main never sees a half-loaded
            // game.
            Game.Deserialize(root["Game"]);
            reqGame.Set();
        }
        
        static void SendGameHash()
        {
            using(var stream = new MemoryStream())
            {
                using(var writer = new BsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("Type");
                    writer.WriteValue("ReportHash");
                    writer.WritePropertyName("Hash");
                    // Sends the base64 of the game hash together with the turn count, matching the
                    // "Game Hash" value Main logs at startup.
                    writer.WriteValue(Convert.ToBase64String(Game.Hash()));
                    writer.WritePropertyName("Turn");
                    writer.WriteValue(Game.TurnCount);
                    writer.WriteEndObject();
                    writer.Flush();

                    conn.Send(stream.ToArray());
                }
            }
        }
        
        static void ReceiveGameEvent(JToken root)
        {
            var e = Communications.ConvertToGameEvent(null, (JObject) root["Event"]);
            // Events are queued here rather than applied, so they are handled on the thread
            // running eventProcessor.Run.
            eventProcessor.AddGameEvent(e);
        }

        [Pure]
        static AI GetAI(string name)
        {
            // Linear search by exact name. A name with no matching AI throws.
            AI ai = ais.Find(x => x.Empire.Name == name);
            if(ai == null)
                throw new EmpiresException("Failed to find an AI with the name " + name);

            return ai;
        }
    }
}

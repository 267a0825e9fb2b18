/*
 * Runs one computer-controlled empire on the client. It sends the empire's identity to the server
 * and blocks until the reply arrives. It then loops turn by turn on its own thread: the thinking
 * helpers decide, then act, and the loop sends EndTurn and sleeps until the EndTurn event wakes
 * it. Each helper step runs under its own read lock on the shared game lock. Program calls
 * Identify and waits for it to return before it starts ThinkLoop.
 */
using Empires.Core;
using Empires.Core.Event;
using Empires.Core.Locking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Bson;
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;
using Empires.Client.AI.Thinking;
using Diplomacy = Empires.Client.AI.Thinking.Diplomacy;

namespace Empires.Client.AI
{
    internal sealed class AI : IDisposable
    {
        readonly Empire empire;
        /// <summary>
        /// Auto-reset, so each EndTurn event releases exactly one wait in ThinkLoop. An event that
        /// arrives before the wait stays set until the wait consumes it.
        /// </summary>
        readonly AutoResetEvent endTurn = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset. ReceiveIdentityResponse sets it on the message thread for both acceptance
        /// and refusal, and Identify waits on it.
        /// </summary>
        readonly ManualResetEvent reqIdentity = new ManualResetEvent(false);
        /// <summary>
        /// The server's reason for refusing the identity; null until a refusal arrives.
        /// </summary>
        string identityRefusal;

        /// <summary>
        /// Each helper gets a reference to this AI and reaches the empire through the Empire
        /// property.
        /// </summary>
        internal readonly Queues         queues;
        internal readonly Units          units;
        internal readonly ExpandEmpire   expandEmpire;
        internal readonly Diplomacy      diplomacy;

        [Pure]
        public Empire Empire => empire;

        bool disposed;

        public AI(Empire empire)
        {
            this.empire = empire;

            queues          = new Queues(this);
            units           = new Units(this);
            expandEmpire    = new ExpandEmpire(this);
            diplomacy       = new Diplomacy(this);
                
            // Program registers its own EndTurn handler as well; this one only wakes the think
            // loop.
            Manager.Register("EndTurn", a => endTurn.Set());
        }

        /// <summary>
        /// Blocks the calling thread until the server answers; a refusal throws here as well as on
        /// the message thread.
        /// </summary>
        public void Identify()
        {
            using(var stream = new MemoryStream())
            {
                using(var writer = new BsonWriter(stream))
                {
                    // Builds the BSON document {Type: "Identify", Empire: name}. Flush comes
                    // before ToArray so the written bytes are in the stream.
                    writer.WriteStartObject();
                    writer.WritePropertyName("Type");
                    writer.WriteValue("Identify");
                    writer.WritePropertyName("Empire");
                    writer.WriteValue(empire.Name);
                    writer.WriteEndObject();
                    writer.Flush();

                    Program.Connection.Send(stream.ToArray());
                }
            }

            // Program releases this wait when an "Identify-R" message carries this empire's name.
            reqIdentity.WaitOne();
            reqIdentity.Dispose();
            // The refusal text is written before the event is set, so it can be read once the wait
            // returns.
            if (identityRefusal != null)
                throw new EmpiresException($"Failed to set identity: {identityRefusal}");
        }

        internal void ReceiveIdentityResponse(JToken root)
        {
            bool result = (bool) root["Result"];

            if (!result)
            {
                string text = (string) root["Text"];
                Debug.Error(text);
                identityRefusal = text;
                reqIdentity.Set();
                // This exception reaches Program.MessageReceived, which logs it.
                throw new EmpiresException($"Failed to set identity: {text}");
            }

            reqIdentity.Set();
        }

        public void ThinkLoop()
        {
            try
            {
                Program.Sender.Send(empire.Options, "Set", "ConquerWhileMoving", "True");

				// The loop has no normal exit. Only an exception ends it; the exception is logged
				// and rethrown, which ends the thread.
				while(true)
                {
                    Decide();
                    Act();

                    // EndTurn is sent first and then waited on. The auto-reset event keeps a reply
                    // that arrives before WaitOne starts.
                    Program.Sender.Send(Empire, "EndTurn", true);
                    endTurn.WaitOne();
                }
            }
            catch(Exception ex)
            {
                Debug.Error("For AI {0} caught {1}", empire.Name, ex);
                throw;
            }
        }
        
        void Decide()
        {
            foreach(var think in new Action[] {
                expandEmpire.Decide
            })
            {
                // The read lock is taken and released around each step, not held for the whole
                // phase.
                using(var lockManager = new LockManager(GameLock.Lock))
                {
                    lockManager.EnterReadLock();
                    think();
                }
            }
        }
        
        void Act()
        {
            // The steps run in the listed order, each under its own read lock.
            foreach(var act in new Action[] {
                expandEmpire.Act,
                units.Explore,
                units.UpgradeUnits,
                units.PromoteUnits,
                queues.QueueBuildings,
                queues.QueueImprovements,
                queues.QueueTechnology,
                diplomacy.ChangeRelations
            })
            {
                using(var lockManager = new LockManager(GameLock.Lock))
                {
                    lockManager.EnterReadLock();
                    act();
                }
            }
        }
        
        /// <summary>
        /// Releases both wait handles; no finalizer is declared, so SuppressFinalize only follows
        /// the usual pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    endTurn.Dispose();
                    reqIdentity.Dispose();
                }
            }
        }
    }
}

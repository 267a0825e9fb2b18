/*
 * Applies game events on the server side in a dedicated thread that Start launches. The thread
 * waits until the identification map holds as many empires as the universe has, then takes queued
 * events one by one and applies each under the game write lock. Every event that applies without
 * error is serialised to BSON and broadcast to all connected clients through ServerConnection, the
 * client that sent it included; failed events are not sent.
 */
#region USING

using System.Diagnostics.Contracts;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Empires.Core;
using Empires.Core.Locking;
using Empires.Networking.Connection;
using Empires.Utils.Collections;
using Empires.Core.Event;
using Newtonsoft.Json.Bson;

#endregion

namespace Empires.Networking.Event.Receiver {
    public sealed class ServerEventProcessor : EventProcessor {
        #region Fields

        private readonly Thread processingThread;
        private readonly ServerConnection conn;
        /// <summary>
        /// Maps each client socket to its empires; it is only read here, to count the identified
        /// empires.
        /// </summary>
        private readonly IReadOnlyMultiValueDictionary<Socket, Empire> identification;

        #endregion

        #region Constructors
        public ServerEventProcessor(
            ServerConnection conn, IReadOnlyMultiValueDictionary<Socket, Empire> identification) {
            Contract.Requires<System.ArgumentNullException>(conn != null, "conn");
            Contract.Requires<System.ArgumentNullException>(identification != null, "identification");

            processingThread = new Thread(ProcessEvents);
            this.identification = identification;
            this.conn = conn;
        }
        #endregion

        #region PublicMethods

        public void Start() {
            processingThread.Start();
        }
        #endregion

        #region Private methods
        protected override void Dispose(bool disposing) {
            if(!disposed) {
                // Only a started thread is aborted, and Join waits for it to end before base
                // disposal disposes the queue it takes from.
                if(disposing && processingThread.ThreadState != ThreadState.Unstarted) {
                    processingThread.Abort();
                    processingThread.Join();
                }
                base.Dispose(disposing);
            }
        }

        private void ProcessEvents() {
            while(true) {
                // At this point we know, every socket has an appropriate Empire
                if(identification.CountValues() == Core.Game.Universe.Empires.Count) {
                    GameEvent item = workQueue.Take();
                    if(item == null) // Blocking collection returned nothing
                        continue;

                    using(var lockManager = new LockManager(GameLock.Lock)) {
                        lockManager.EnterWriteLock();
                        ServerProcessEvent(item);
                    }
                }
                else {
                    Debug.Info(@"Waiting for all clients to connect...");
                    Thread.Sleep(7500);
                }
            }
        }

        /// <summary>
        /// The broadcast comes only after a successful apply, so clients see the same events the
        /// server applied, in the same order.
        /// </summary>
        private void ServerProcessEvent(GameEvent e) {
            if(ProcessEvent(e)) {
                using(var ms = new MemoryStream()) {
                    using(var writer = new BsonWriter(ms)) {
                        Communications.WriteGameEvent(writer, e);
                        byte[] message = ms.ToArray();
                        conn.SendToAll(message);
                    }
                }
            }
        }
        #endregion
    }
}

/*
 * Base for the event processors: any thread hands events to AddGameEvent, which puts them in a
 * first-in first-out queue, and subclasses take them from that queue and apply them through
 * ProcessEvent, which turns any failure into a logged false.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using Empires.Core;
using Empires.Core.Event;
#endregion

namespace Empires.Networking.Event.Receiver {
    public abstract class EventProcessor : IDisposable {
        #region Fields
        protected readonly BlockingCollection<GameEvent> workQueue = new BlockingCollection<GameEvent>(new ConcurrentQueue<GameEvent>());
        protected bool disposed;
        #endregion

        #region Public methods

        #region Constructors
        protected EventProcessor() {}
        #endregion

        #region Other public methods
        public void AddGameEvent(GameEvent e) {
            Contract.Requires<ArgumentNullException>(e != null, "e");
            workQueue.Add(e);
        }

        /// <summary>
        /// Returns false on any exception so the caller can skip follow-up work; the inner
        /// exception is logged because reflection wraps the one thrown by the invoked method.
        /// </summary>
        protected static bool ProcessEvent(GameEvent e) {
            Contract.Requires<ArgumentNullException>(e != null, "e");
            try {
                GameEventPerformer.PerformEvent(e);
                return true;
            }
            catch(Exception ex) {
                Debug.Error("Cannot perform event `{0}' because of {1}", e.Name, ex);
                if(ex.InnerException != null)
                    Debug.Error("{0} {1}", ex.InnerException.Message, ex.InnerException.StackTrace);
            }
            return false;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Protected/Internal methods
        /// <summary>
        /// After the queue is disposed, Add and Take on it throw ObjectDisposedException, so
        /// producers and the consumer loop must stop first.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(!disposed) {
                disposed = true;
                if(disposing) {
                    workQueue.Dispose();
                }
            }
        }
        #endregion

        #endregion
    }
}

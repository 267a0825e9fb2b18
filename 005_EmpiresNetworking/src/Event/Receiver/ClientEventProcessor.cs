/*
 * Applies queued game events on the calling thread until the token is cancelled, each under the
 * game write lock so no event runs while other code holds that lock.
 */
#region

using System.Threading;
using Empires.Core.Locking;
using Empires.Core.Event;

#endregion

namespace Empires.Networking.Event.Receiver {
    public sealed class ClientEventProcessor : EventProcessor {
        private readonly CancellationToken token;

        public ClientEventProcessor(CancellationToken token) {
            this.token = token;
        }

        /// <summary>
        /// Blocks until cancellation, so it needs a thread of its own.
        /// </summary>
        public void Run() {
            ProcessEvents();
        }

        private void ProcessEvents() {
            while(!token.IsCancellationRequested) {
                GameEvent item;
                try {
                    // If cancellation comes while Take waits, it throws
                    // OperationCanceledException, which ends Run.
                    item = workQueue.Take(token);
                }
                catch(System.OperationCanceledException) {
                    return;
                }
                if(item == null) // Blocking collection returned nothing
                    continue;

                using(var lockManager = new LockManager(GameLock.Lock)) {
                    lockManager.EnterWriteLock();
                    ProcessEvent(item);
                }
            }
        }
    }
}

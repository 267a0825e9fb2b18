using System;
using System.Threading;

namespace Empires.Core.Locking
{
    /// <summary>
    /// Enters a reader/writer lock for the span of a using block: Dispose releases whatever was
    /// entered.
    /// </summary>
    public sealed class LockManager : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;
        private bool readHeld;
        private bool writeHeld;

        public LockManager(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
        }

        public void EnterReadLock()
        {
            rwLock.EnterReadLock();
            readHeld = true;
        }

        public void EnterWriteLock()
        {
            rwLock.EnterWriteLock();
            writeHeld = true;
        }

        /// <summary>False when the lock could not be had within the given milliseconds.</summary>
        public bool TryEnterReadLock(int millisecondsTimeout)
        {
            readHeld = rwLock.TryEnterReadLock(millisecondsTimeout);
            return readHeld;
        }

        public void Dispose()
        {
            if (writeHeld)
                rwLock.ExitWriteLock();
            if (readHeld)
                rwLock.ExitReadLock();
            writeHeld = readHeld = false;
        }
    }
}

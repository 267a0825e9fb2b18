/*
 * Holds one reader/writer lock shared by the whole process through a static field.
 */
using System.Threading;

namespace Empires.Core.Locking
{
    public static class GameLock
    {
        /// <summary>
        /// The lock
        /// </summary>
        public static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();
    }
}

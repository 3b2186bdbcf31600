/*
 * A process-wide queue of database messages. Producers add to it with AddCache, and the background
 * worker takes messages one at a time with GetNextDatabaseMessage.
 */
using System.Collections.Concurrent;

namespace GalbeLor.Helper.Services.Database
{
    public static class DataBaseOperationCache
    {
        /// <summary>
        /// The capacity is 5,000,000, and once the queue is full, Add blocks the caller until an
        /// item is taken.
        /// </summary>
        public static BlockingCollection<DatabaseMessage> WaitingMessages { get; set; } = new(5000000);
        public static void AddCache(DatabaseMessage message)
        {
            WaitingMessages.Add(message);
        }
        public static DatabaseMessage GetNextDatabaseMessage()
        {
            // TryTake returns at once, so on an empty queue retitem stays null and the caller must
            // handle that.
            WaitingMessages.TryTake(out DatabaseMessage retitem);
            return retitem;
        }
    }
}

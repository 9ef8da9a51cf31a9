/*
 * Hands out process-wide ulong IDs as a fixed base plus a counter, under a lock.
 */
using System;
using System.Threading;

namespace EvriTia
{
    public static class FilGuid
    {
        /// <summary>
        /// Computed once at type initialization, so IDs from separate process starts get different
        /// bases.
        /// </summary>
        static ulong baseGuid = (ulong)(DateTime.Now - new DateTime(2019, 1, 1)).TotalMilliseconds * 1000000ul << 8;
        static int lastId = 0;
        static object locker = new object();

        public static ulong NewGuid()
        {
            ulong id;
            lock (locker)
            {
                // First call returns baseGuid, the next baseGuid + 1, and so on.
                id = baseGuid + (uint)lastId;
                Interlocked.Increment(ref lastId);
            }            
            return id;            
        }
    }
}

using System;
using System.Linq;

namespace Hmi_Bridge
{
    public static class IdGenerator
    {
        public static string lastId = "";
        private static readonly object _lock = new object();

        // Generates a unique ID based on the current time in ticks (100 nanosecond intervals)
        // Ensures the new ID is always different from the previous one
        public static string GenerateID()
        {
            lock (_lock)
            {
                string id = DateTime.UtcNow.Ticks.ToString();
                // Spins until the tick counter moves; the lock keeps concurrent callers from
                // receiving the same ID.
                while (lastId == id)
                {
                    id = DateTime.UtcNow.Ticks.ToString();
                }
                lastId = id;
                return id;
            }
        }
    }
}

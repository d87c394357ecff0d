using System;
using System.Linq;

namespace Hmi_Bridge
{
    public static class IdGenerator
    {
        public static string lastId = "";

        // Generates a unique ID based on the current time in ticks (100 nanosecond intervals)
        // Ensures the new ID is always different from the previous one
        public static string GenerateID()
        {
            string id = DateTime.UtcNow.Ticks.ToString();
            // Spins until the tick counter moves; the static lastId is not guarded, so concurrent
            // callers may receive the same ID.
            while (lastId == id)
            {
                id = DateTime.UtcNow.Ticks.ToString();
            }
            lastId = id;
            return id;
        }
    }
}

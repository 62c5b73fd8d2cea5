using System;
using System.Threading;

namespace AgentLibrary.common
{
    /// <summary>One Random per thread, each seeded differently, since Random is not thread-safe.</summary>
    public static class ThreadSafeRandom
    {
        private static int seed = Environment.TickCount;
        private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>(() => new Random(Interlocked.Increment(ref seed)));

        public static int Next(int minValue, int maxValue)
        {
            return random.Value.Next(minValue, maxValue);
        }
    }
}

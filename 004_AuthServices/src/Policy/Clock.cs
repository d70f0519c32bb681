global using MonotonicTime = Policy.Clock;
using System.Diagnostics;

namespace Policy
{
    /// <summary>
    /// A point on the monotonic clock, or a span between two (002 calls it MonotonicTime).
    /// </summary>
    public struct Clock
    {
        private readonly long ticks;

        private Clock(long ticks)
        {
            this.ticks = ticks;
        }

        public static Clock Now() => new Clock(Stopwatch.GetTimestamp());

        public static Clock FromMilliseconds(int ms) => new Clock(ms * Stopwatch.Frequency / 1000);

        public int ToMilliseconds() => (int)(ticks * 1000 / Stopwatch.Frequency);

        public int ToSeconds() => (int)(ticks / Stopwatch.Frequency);

        public static Clock operator +(Clock left, Clock right) => new Clock(left.ticks + right.ticks);
        public static Clock operator -(Clock left, Clock right) => new Clock(left.ticks - right.ticks);
        public static bool operator <(Clock left, Clock right) => left.ticks < right.ticks;
        public static bool operator >(Clock left, Clock right) => left.ticks > right.ticks;
        public static bool operator <=(Clock left, Clock right) => left.ticks <= right.ticks;
        public static bool operator >=(Clock left, Clock right) => left.ticks >= right.ticks;
    }
}

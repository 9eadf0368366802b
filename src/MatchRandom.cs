using System;

namespace BraleMex
{
    /// <summary>
    /// The saved, deterministic random stream of a match (xorshift32, integers only, so the same
    /// state gives the same sequence on every platform).
    /// </summary>
    public static class MatchRandom
    {
        /// <summary>
        /// Returns 0..bound-1 and advances state. A zero state (a new, unseeded match) is seeded
        /// first, since xorshift would stay at 0 forever.
        /// </summary>
        public static int Next(ref uint state, int bound)
        {
            if (bound <= 0) throw new ArgumentOutOfRangeException(nameof(bound));
            if (state == 0) state = Seed();
            // Rejection sampling keeps the result uniform.
            uint limit = uint.MaxValue - uint.MaxValue % (uint)bound;
            uint x;
            do
            {
                x = state;
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                state = x;
            }
            while (x >= limit);
            return (int)(x % (uint)bound);
        }

        /// <summary>
        /// A fresh non-zero seed; 0 means "unseeded".
        /// </summary>
        public static uint Seed()
        {
            uint seed = (uint)Guid.NewGuid().GetHashCode();
            return seed == 0 ? 0x9E3779B9u : seed;
        }
    }
}

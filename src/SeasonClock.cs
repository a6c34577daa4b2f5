/*
 * Converts a day count into a position in a four-season year, where each season may have its own
 * length and the year may start at any season, wrapping every year. The int overload builds
 * uniform lengths and defers to the array overload, which repairs a bad length array before use.
 */
namespace CyriBex.World
{
    /// <summary>Maps a 1-based world day to its season and the day within that season.</summary>
    public static class SeasonClock
    {
        public const int Count = 4;

        public static Info At(int worldDay, int daysPerSeason, Season start)
        {
            return At(worldDay, Uniform(daysPerSeason), start);
        }

        /// <summary>
        /// Counts from start in season order. With lengths {10,10,10,10}, start 2 and day 25,
        /// elapsed 24 passes seasons 2 and 3 (acc 20) and lands in season 0 with Day 5, DaysLeft 5
        /// and Length 10. Day 41 wraps to elapsed 0, which is day 1 of season 2.
        /// </summary>
        public static Info At(int worldDay, int[] lengths, Season start)
        {
            int[] safe = IsValid(lengths) ? lengths : Sanitize(lengths);
            int year = 0;
            for (int i = 0; i < Count; i++) year += safe[i];
            // Days below 1 count as day 1.
            int elapsed = System.Math.Max(1, worldDay) - 1;
            if (year > 0) elapsed %= year;
            int first = (int)start;
            int acc = 0;
            for (int n = 0; n < Count; n++)
            {
                int season = (first + n) % Count;
                int length = safe[season];
                if (elapsed < acc + length)
                {
                    int dayInSeason = elapsed - acc;
                    return new Info { Season = (Season)season, Day = dayInSeason + 1, DaysLeft = length - dayInSeason - 1, Length = length };
                }
                acc += length;
            }
            // Used only when no season matched: the last season in order, on its final day.
            int last = (first + Count - 1) % Count;
            return new Info { Season = (Season)last, Day = safe[last], DaysLeft = 0, Length = safe[last] };
        }

        private static readonly int[][] UniformCache = BuildUniformCache();
        // Uniform lengths up to this value are cached, so day lookups for them do not allocate.
        private const int CachedLengths = 64;

        private static int[][] BuildUniformCache()
        {
            int[][] cache = new int[CachedLengths + 1][];
            for (int length = 1; length <= CachedLengths; length++) cache[length] = new[] { length, length, length, length };
            return cache;
        }

        /// <summary>
        /// Values below 1 become 1. Lengths up to 64 return a shared cached array, so callers must
        /// not write into the result.
        /// </summary>
        public static int[] Uniform(int daysPerSeason)
        {
            int length = System.Math.Max(1, daysPerSeason);
            return length <= CachedLengths ? UniformCache[length] : new[] { length, length, length, length };
        }

        private static bool IsValid(int[] lengths)
        {
            if (lengths == null || lengths.Length < Count) return false;
            for (int i = 0; i < Count; i++) if (lengths[i] < 1) return false;
            return true;
        }

        /// <summary>
        /// Null gives uniform 10s; otherwise missing seasons get 10 and values below 1 become 1, so
        /// {5, 0} gives {5, 1, 10, 10}.
        /// </summary>
        private static int[] Sanitize(int[] lengths)
        {
            if (lengths == null) return Uniform(10);
            int[] safe = new[] { 10, 10, 10, 10 };
            for (int i = 0; i < Count && i < lengths.Length; i++) safe[i] = System.Math.Max(1, lengths[i]);
            return safe;
        }

        public struct Info { public Season Season; public int Day; public int DaysLeft; public int Length; }
        public static readonly string[] Names = { "Spring", "Summer", "Fall", "Winter" };

        /// <summary>
        /// Compares enum member names ignoring case, so "winter" gives Season.Winter; a null or
        /// unknown name gives fallback.
        /// </summary>
        public static Season Parse(string name, Season fallback)
        {
            foreach (Season season in System.Enum.GetValues(typeof(Season)))
                if (string.Equals(season.ToString(), name, System.StringComparison.OrdinalIgnoreCase)) return season;
            return fallback;
        }
    }
}

/*
 * Pure checks for bed claiming: whether the native exposure check still applies, and which
 * attachment points a three-point layout uses.
 */
namespace CyriBex.World
{
    public static class BedClaimRules
    {
        /// <summary>
        /// True unless the feature is on, the server supports it and a
        /// claim is in progress.
        /// </summary>
        public static bool NeedsExposure(
            bool enabled, bool serverSupports, bool claiming)
        {
            return !enabled || !serverSupports || !claiming;
        }

        /// <summary>The attachment point indexes for a three-point layout;
        /// null for any other layout.</summary>
        public static int[] ClaimExposureIndexes(int count)
        {
            // For example, count 3 gives indexes 0 and 2, while count 2 or 4 gives null.
            return count == 3 ? new[] { 0, 2 } : null;
        }
    }
}

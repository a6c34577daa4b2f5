/*
 * NeedsExposure is true unless enabled, serverSupports and claiming all hold; ClaimExposureIndexes
 * gives positions 0 and 2 only when count is 3, and null otherwise.
 */
namespace CyriBex.World
{
    public static class BedClaimRules
    {
        public static bool NeedsExposure(bool enabled, bool serverSupports, bool claiming)
        {
            return !enabled || !serverSupports || !claiming;
        }

        public static int[] ClaimExposureIndexes(int count)
        {
            if (count != 3) return null;
            return new[] { 0, 2 };
        }
    }
}

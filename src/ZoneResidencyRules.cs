/*
 * The zones that stay resident: each remembered zone is held for a while after it was left, a death
 * zone for longer, and only the most recent few are kept.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.World
{
    public sealed class ZoneResidencyRules<TZone>
    {
        public const float HoldSeconds = 300f, DeathHoldSeconds = 600f;
        public const int MaxZones = 8;
        readonly Dictionary<TZone, float> _until = new Dictionary<TZone, float>();

        public void Clear() { _until.Clear(); }

        public void Remember(TZone zone, float now, bool death)
        {
            float until = now + (death ? DeathHoldSeconds : HoldSeconds);
            _until[zone] = _until.TryGetValue(zone, out float had) && had > until ? had : until;
            foreach (TZone old in _until.OrderByDescending(z => z.Value).Skip(MaxZones).Select(z => z.Key).ToList()) { _until.Remove(old); }
        }

        public bool Holds(TZone zone, float now)
        {
            if (!_until.TryGetValue(zone, out float until)) { return false; }
            if (now <= until) { return true; }
            _until.Remove(zone);
            return false;
        }
    }
}

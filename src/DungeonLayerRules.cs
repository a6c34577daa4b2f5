/*
 * Decides, per peer, whether an object update is held back while the peer and the object sit on
 * opposite sides of a height split at InteriorHeight. Classify sorts a height into Surface or
 * Interior, with a hysteresis band in which the earlier layer stands. ParsePrefabs reads a prefab
 * name list, and AlwaysSend tests a name against it. Peer<T> keeps one peer's state: BeginRound
 * runs first each round to classify the peer and decide whether filtering is on, ShouldDefer is
 * then asked for each object, and EndRound drops the waits of objects not asked about that round.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    public static class DungeonLayerRules
    {
        public const float InteriorHeight = 3000f;
        public const float DefaultHysteresis = 100f, DefaultGrace = 10f, DefaultMaxWait = 5f;
        public const string DefaultPrefabs = "Player,Player_tombstone,Raft,Karve,VikingShip,VikingShip_Ashlands,Cart,portal,portal_wood,portal_stone,LocationProxy,dungeon_forestcrypt_door,dungeon_sunkencrypt_irongate,dungeon_queen_door,sunken_crypt_gate";
        public static bool Active(bool enabled, bool server) { return enabled && server; }
        public enum Layer { Unknown, Surface, Interior }
        /// <summary>
        /// Example with hysteresis 100: 3150 gives Interior, 2850 gives Surface, and 3050 or
        /// exactly 3100 keeps previous, so a height wobbling near 3000 does not flip the layer. A
        /// NaN or infinite height gives Unknown.
        /// </summary>
        public static Layer Classify(float height, Layer previous, float hysteresis)
        {
            if (float.IsNaN(height) || float.IsInfinity(height)) return Layer.Unknown;
            if (height > InteriorHeight + hysteresis) return Layer.Interior;
            if (height < InteriorHeight - hysteresis) return Layer.Surface;
            return previous;
        }
        public static HashSet<string> ParsePrefabs(string text)
        {
            // Prefab names are case-sensitive asset identities.
            var output = new HashSet<string>(StringComparer.Ordinal);
            // Commas, semicolons and line breaks all separate names. Blank entries are dropped,
            // duplicates collapse, and null text gives an empty set. Example: "Cart; portal,,"
            // gives {Cart, portal}.
            foreach (var entry in (text ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = entry.Trim();
                if (trimmed.Length > 0) output.Add(trimmed);
            }
            return output;
        }
        /// <summary>
        /// A null prefab is never in the set. With a set from ParsePrefabs, names must match
        /// exactly, including case.
        /// </summary>
        public static bool AlwaysSend(ISet<string> names, string prefab) { return prefab != null && names.Contains(prefab); }

        public sealed class Peer<T>
        {
            private readonly Dictionary<T, Wait> _waiting = new Dictionary<T, Wait>();
            private readonly HashSet<T> _seen = new HashSet<T>();
            /// <summary>
            /// Reused scratch list: EndRound collects keys here first, because a Dictionary can't
            /// be changed while it is being enumerated.
            /// </summary>
            private readonly List<T> _remove = new List<T>();
            private Layer _layer;
            /// <summary>
            /// _lastTime starts as NaN, so the first BeginRound opens a grace period.
            /// </summary>
            private double _lastTime = double.NaN, _graceUntil;
            private bool _filter;
            private float _hysteresis;
            private struct Wait { public double Since; public ulong Receipt; }
            public int Pending { get { return _waiting.Count; } }
            public void BeginRound(float height, double now, float hysteresis, double grace)
            {
                _seen.Clear(); _hysteresis = hysteresis;
                Layer current = Classify(height, _layer, hysteresis);
                // A grace period restarts on the first round, when the clock goes backwards, or
                // when the peer changes layer. Until it ends, filtering stays off.
                if (double.IsNaN(_lastTime) || now < _lastTime || current != _layer) _graceUntil = now + grace;
                _layer = current; _lastTime = now;
                // Filtering also needs the peer strictly outside the band. A layer kept by
                // hysteresis at 3050 still leaves it off.
                _filter = current != Layer.Unknown && now >= _graceUntil && Math.Abs(height - InteriorHeight) > hysteresis && !double.IsNaN(now) && !double.IsInfinity(now);
                // With filtering off, every pending wait is dropped, so timers start anew once
                // filtering is back on.
                if (!_filter) _waiting.Clear();
            }
            public bool ShouldDefer(T id, float height, bool known, bool protectedObject, double now, double maxWait, ulong receipt = 0UL)
            {
                // Objects are classified with no earlier layer, so an object inside the band is
                // Unknown and is not deferred.
                Layer objectLayer = Classify(height, Layer.Unknown, _hysteresis);
                if (!_filter || !known || protectedObject || objectLayer == Layer.Unknown || objectLayer == _layer) { _waiting.Remove(id); return false; }
                _seen.Add(id); Wait wait;
                // A wait starts when the id has none yet, or when the receipt differs from the
                // stored one; in that case the clock restarts.
                if (!_waiting.TryGetValue(id, out wait) || wait.Receipt != receipt) _waiting[id] = wait = new Wait { Since = now, Receipt = receipt };
                // Example with maxWait 5: a wait that started at now 10 still defers at 14.9 and
                // releases at 15.
                return now - wait.Since < maxWait;
            }
            public void EndRound()
            { _remove.Clear(); foreach (var entry in _waiting) if (!_seen.Contains(entry.Key)) _remove.Add(entry.Key); foreach (var id in _remove) _waiting.Remove(id); }
        }
    }
}

/*
 * Ranks candidate peers into a send order for a scheduler that runs only on an enabled server, and
 * decides which peers count as relevant. Queue keeps per-id state across calls to Order. An id
 * seen for the first time gets a start time and the next ticket number, and a revision change
 * stamps a change time. Ids missing from a call are dropped. Order builds one sort key per
 * candidate, sorts an index array with ByKey and returns that array, which the next call
 * overwrites. Sent forgets an id, so its wait starts again when it next appears.
 */
namespace CyriBex.World
{
    public static class PeerSchedulerRules
    {
        public const float DefaultMaxWait = 5f;
        public const float DefaultBoost = 100f;
        public const float RecentSeconds = 2f;

        public static bool ShouldSchedule(bool enabled, bool server)
        {
            return enabled && server;
        }

        /// <summary>
        /// True in three cases: the peer owns a vehicle or tamed object; a vehicle's nonzero player
        /// id equals user; or a tamed object's non-empty name equals follow. The zero and empty
        /// checks mean unset ids or names never match each other.
        /// </summary>
        public static bool Relevant(
            long peer,
            long owner,
            long player,
            long user,
            string name,
            string follow,
            bool vehicle,
            bool tamed)
        {
            return (
                peer != 0L
                && peer == owner
                && (vehicle || tamed)
            )
            || (
                vehicle
                && player != 0L
                && player == user
            )
            || (
                tamed
                && !System.String.IsNullOrEmpty(name)
                && name == follow
            );
        }

        /// <summary>
        /// Revision is compared with the stored revision to detect changes, and Known decides
        /// whether a first sighting counts as a recent change.
        /// </summary>
        public struct Candidate<TKey>
        {
            public TKey Id;
            public ulong Revision;
            public bool Known;
            public bool Forced;
            public bool VanillaPriority;
            public bool Relevant;
            public bool Combat;
            public double DistanceScore;
        }

        public sealed class Queue<TKey>
        {
            /// <summary>
            /// Since is when the id first appeared, Changed is when its revision last changed, and
            /// Ticket is its arrival rank.
            /// </summary>
            private sealed class Pending
            {
                public double Since;
                public double Changed;
                public long Ticket;
                public ulong Revision;
            }

            private struct Key
            {
                public bool Forced;
                public bool Old;
                public long Ticket;
                public int Priority;
                public double Score;
            }

            private readonly System.Collections.Generic.Dictionary<TKey, Pending> _pending =
                new System.Collections.Generic.Dictionary<TKey, Pending>();

            private readonly System.Collections.Generic.HashSet<TKey> _present =
                new System.Collections.Generic.HashSet<TKey>();

            private readonly System.Collections.Generic.List<TKey> _gone =
                new System.Collections.Generic.List<TKey>();

            private readonly ByKey _byKey = new ByKey();

            /// <summary>
            /// Both arrays are indexed by candidate position and reused between calls, so the
            /// returned order is only valid until the next Order call.
            /// </summary>
            private Key[] _keys = System.Array.Empty<Key>();
            private int[] _order = System.Array.Empty<int>();
            private long _ticket;

            public int Count => _pending.Count;

            public void Sent(TKey id)
            {
                _pending.Remove(id);
            }

            public int[] Order(
                System.Collections.Generic.IReadOnlyList<Candidate<TKey>> candidates,
                double now,
                double maxWait,
                double boost)
            {
                // Clamps maxWait to 1–30 seconds and boost to 0–500, so a maxWait of 0.2 becomes
                // 1.
                maxWait = System.Math.Max(
                    1.0,
                    System.Math.Min(30.0, maxWait));

                boost = System.Math.Max(
                    0.0,
                    System.Math.Min(500.0, boost));

                int count = candidates.Count;

                // The arrays are reallocated only when the count changes; otherwise every slot is
                // rewritten below.
                if (_order.Length != count)
                {
                    _order = new int[count];
                    _keys = new Key[count];
                }

                _present.Clear();

                for (int index = 0; index < count; index++)
                {
                    Candidate<TKey> item = candidates[index];
                    _present.Add(item.Id);

                    // An unknown first sighting sets Changed to negative infinity so it is never
                    // recent, while a known one counts as recent for RecentSeconds.
                    if (!_pending.TryGetValue(item.Id, out Pending info))
                    {
                        info = new Pending
                        {
                            Since = now,
                            Ticket = _ticket++,
                            Revision = item.Revision,
                            Changed = item.Known
                                ? now
                                : System.Double.NegativeInfinity
                        };

                        _pending.Add(item.Id, info);
                    }
                    else if (info.Revision != item.Revision)
                    {
                        info.Revision = item.Revision;
                        info.Changed = now;
                    }

                    // For example, Changed 10.0 and now 11.5 give 1.5, which is under 2, so the
                    // candidate is recent.
                    bool recent = now - info.Changed < RecentSeconds;

                    _keys[index].Forced = item.Forced;

                    // A candidate turns Old once it has waited maxWait since it first appeared;
                    // Sent resets this by removing its entry.
                    _keys[index].Old =
                        now - info.Since >= maxWait;

                    _keys[index].Ticket = info.Ticket;

                    _keys[index].Priority =
                        item.VanillaPriority
                            ? 2
                            : ((item.Relevant || item.Combat) || recent ? 1 : 0);

                    // Lower scores sort first. With boost 100, a relevant, recent candidate at
                    // distance 300 scores 300 - 100 × 1.5 = 150.
                    _keys[index].Score =
                        item.DistanceScore
                        - (
                            boost
                            * (
                                (item.Relevant ? 1.0 : 0.0)
                                + (item.Combat ? 1.0 : 0.0)
                                + (recent ? 0.5 : 0.0)
                            )
                        );

                    _order[index] = index;
                }

                // Stale ids are gathered first and removed afterwards, because a Dictionary cannot
                // be changed while its keys are being enumerated.
                _gone.Clear();

                foreach (TKey key in _pending.Keys)
                    if (!_present.Contains(key))
                        _gone.Add(key);

                for (int index = 0; index < _gone.Count; index++)
                    _pending.Remove(_gone[index]);

                _byKey.Keys = _keys;

                if (count > 1)
                    System.Array.Sort(_order, 0, count, _byKey);

                return _order;
            }

            private sealed class ByKey : System.Collections.Generic.IComparer<int>
            {
                public Key[] Keys;

                /// <summary>
                /// Forced candidates come first, in input order. Old ones come next, oldest ticket
                /// first. Then higher Priority wins; priority 0 keeps input order, and the rest go
                /// by ascending Score. Array.Sort is not stable, so each tie falls back to the
                /// index to keep the result deterministic.
                /// </summary>
                public int Compare(int a, int b)
                {
                    Key left = Keys[a];
                    Key right = Keys[b];

                    if (left.Forced != right.Forced)
                        return left.Forced ? -1 : 1;

                    if (left.Forced)
                        return a.CompareTo(b);

                    if (left.Old != right.Old)
                        return left.Old ? -1 : 1;

                    if (left.Old)
                    {
                        int aged = left.Ticket.CompareTo(right.Ticket);

                        return aged == 0
                            ? a.CompareTo(b)
                            : aged;
                    }

                    int priority = right.Priority.CompareTo(left.Priority);

                    if (priority != 0)
                        return priority;

                    if (left.Priority == 0)
                        return a.CompareTo(b);

                    int score = left.Score.CompareTo(right.Score);

                    return score == 0
                        ? a.CompareTo(b)
                        : score;
                }
            }
        }
    }
}

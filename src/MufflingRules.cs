/*
 * Numbers and small helpers for muffling long outdoor sounds: which sources qualify, where a
 * candidate ranks among the nearest, how the muffle amount fades, the low-pass cutoff for an
 * amount, and a volume scaling that can be undone.
 */
using System;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // Spatial muffling is only allowed to use finite players already exposed to the client. These
    // constants cover transformed native sound loss, multiple outside sources, doorway edges and
    // indoor long-source walk-away without relying on field lists retained by the native audio game.
    public static class MufflingRules
    {
        public const int SourceLimit = 12;
        public const float SelectionInterval = 0.25f, LongSeconds = 2f, Reach = 35f;
        public const float OwnEffectRadius = 2.25f, EndClearance = 0.35f, FadeSeconds = 0.3f;
        public const float ClearHz = 22000f, MuffledHz = 2800f, GainFloor = 0.76f;

        public static bool Eligible(bool playing, bool spatial, bool effectsBus, bool own, bool loop, float seconds)
        { return playing && spatial && effectsBus && !own && (loop || seconds >= LongSeconds); }

        // Keep the nearest SourceLimit players using a fixed array and return at the insertion
        // point. This avoids LINQ/list allocation every scan while players sit at shelter entrances.
        public static int NearestIndex(float[] ordered, int count, float distanceSquared)
        {
            // ordered holds count ascending squared distances; the loop steps back past larger
            // entries, so with 4, 9 and 16 a new 10 gets index 2.
            int i = count;
            while (i > 0 && distanceSquared < ordered[i - 1]) i--;
            // An index at SourceLimit or beyond means the candidate is farther than all twelve
            // kept, and it is rejected with -1.
            return i < SourceLimit ? i : -1;
        }

        public static float Blend(float current, bool blocked, float dt)
        {
            // Linear fade over FadeSeconds: a 0.1 s frame moves the amount by a third, clamped to
            // 0..1.
            float change = dt / FadeSeconds;
            return blocked ? Math.Min(1f, current + change) : Math.Max(0f, current - change);
        }

        // One exponential interpolation from 22 kHz (clear) down to 2.8 kHz (fully muffled).
        public static float Cutoff(float amount)
        { return ClearHz * (float)Math.Pow(MuffledHz / ClearHz, amount); }

        // Volume attenuation on the source itself, without touching the mixer. Remember the value
        // before attenuation and restore that exact value only while the applied value is still live.
        public struct Volume
        {
            float _base, _applied;
            bool _owns;

            public float Apply(float live, float amount)
            {
                _base = Restore(live);
                // Amount 1 scales volume to GainFloor, 0.76 of the base; amount 0 leaves it equal,
                // and nothing is then owned.
                _applied = _base * (1f - (1f - GainFloor) * amount);
                _owns = _applied != _base;
                return _applied;
            }

            public float Restore(float live)
            {
                // If something else changed the volume since Apply, the live value is kept instead
                // of the old base.
                float value = _owns && live == _applied ? _base : live;
                _owns = false;
                return value;
            }
        }
    }
}

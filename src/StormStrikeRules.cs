/*
 * The rules of a storm's lightning strikes: the time slots with their warning and impact windows, the
 * cell and point a strike lands on, who counts as a witness, what spares a point and when a strike hits
 * the player. StormStrikeEffects places the warning marker and plays the impact.
 */
using System;
using UnityEngine;

namespace CyriBex.World
{
    public static class StormStrikeRules
    {
        public const double SlotSeconds = 30d, WarningSeconds = 5d, ImpactWindow = 2d;
        public const float CellSize = 120f, WitnessRange = 60f, ShelterRange = 12f, HitRange = 5f, HelmRange = 20f;

        public static long Slot(double now) { return (long)Math.Floor(now / SlotSeconds); }
        public static double ImpactAt(long slot) { return slot * SlotSeconds + WarningSeconds; }
        /// <summary>The warning opens with the slot and stays open until the impact time.</summary>
        public static bool WarningOpen(long slot, double now) { return now >= slot * SlotSeconds && now < ImpactAt(slot); }
        public static bool ImpactOpen(long slot, double now) { return now >= ImpactAt(slot) && now < ImpactAt(slot) + ImpactWindow; }

        /// <summary>The storm weathers: those whose damage is lightning.</summary>
        public static bool IsStorm(string id)
        {
            return id != null && WeatherCatalog.TryGet(id, out WeatherDef def) && def.DamageKind == WeatherDamage.Lightning;
        }

        /// <summary>The cell of the sample point: its grid indices and its centre.</summary>
        public static (int, int, float, float) Cell(long seed, long slot, float x, float z)
        {
            int cx = (int)Math.Floor(x / CellSize), cz = (int)Math.Floor(z / CellSize);
            return (cx, cz, (cx + 0.5f) * CellSize, (cz + 0.5f) * CellSize);
        }

        /// <summary>The strike covers its warning and impact only while the weather is in its full stage for all of it.</summary>
        public static bool EntireStrikeInFullStage(WeatherRules.State weather, long slot)
        {
            double start = slot * SlotSeconds, end = ImpactAt(slot) + ImpactWindow;
            var (stage, until) = WeatherStageRules.Resolve(weather, start);
            return stage == WeatherStage.Full && until >= end;
        }

        /// <summary>A point in the cell drawn from the world seed, the slot and the weather, the same on every machine.</summary>
        public static (float, float) Point(long seed, long slot, WeatherRules.State weather, (int, int, float, float) cell)
        {
            unchecked
            {
                ulong h = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)slot * 0xBF58476D1CE4E5B9UL ^ (ulong)(uint)cell.Item1 << 20 ^ (uint)cell.Item2;
                foreach (char c in weather.Id ?? "") { h = (h ^ c) * 0x100000001B3UL; }
                h ^= h >> 31;
                float u = (h & 0xFFFF) / 65536f, v = (h >> 16 & 0xFFFF) / 65536f;
                return (cell.Item3 + (u - 0.5f) * CellSize, cell.Item4 + (v - 0.5f) * CellSize);
            }
        }

        /// <summary>A strike lands on the water where the water stands above the ground.</summary>
        public static float SurfaceHeight(float ground, float water) { return Math.Max(ground, water); }

        public static bool HasWitness(float distanceSquared) { return distanceSquared <= WitnessRange * WitnessRange; }

        /// <summary>An interior, a cut-off search, a player's piece or base area, or a tame animal within reach spares the point.</summary>
        public static bool Spares(bool interior, bool searchFull, float shelterSquared, bool nearbyShelter, float tamedSquared)
        {
            float reach = ShelterRange * ShelterRange;
            return interior || searchFull || nearbyShelter || shelterSquared <= reach || tamedSquared <= reach;
        }

        /// <summary>The strike hits a player out of shelter who stands at the point, or who steers a ship near it.</summary>
        public static bool Hits(float warningSquared, float impactSquared, bool atHelm, bool inShelter)
        {
            if (inShelter) return false;
            return impactSquared <= HitRange * HitRange || (atHelm && Math.Min(warningSquared, impactSquared) <= HelmRange * HelmRange);
        }
    }

    internal static class StormStrikeEffects
    {
        /// <summary>The warning marker at the point; it floats with the water volume where there is one.</summary>
        internal static GameObject Mark(Vector3 point, WaterVolume water, StormStrikes owner)
        {
            GameObject marker = new GameObject("CyriBex.StormStrikeMarker");
            marker.transform.position = point;
            marker.AddComponent<Marker>().Owner = owner;
            if (water != null) marker.transform.SetParent(water.transform, true);
            return marker;
        }

        /// <summary>Each frame the pending strike checks its warning and lands once its impact time is reached.</summary>
        sealed class Marker : MonoBehaviour
        {
            internal StormStrikes Owner;
            void Update() { Owner.AdvanceWarning(); }
        }

        /// <summary>The strike itself: the game's lightning effect where its prefab is loaded.</summary>
        internal static void Impact(Vector3 point)
        {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("fx_Lightning");
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
        }
    }
}

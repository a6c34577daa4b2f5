/*
 * Carries the local player's Rested, Wet and Poison effects across save and reload as JSON in
 * m_customData. The Save prefix snapshots the live effects and then writes or removes the key. The
 * OnSpawned postfix reads the key back and re-adds each missing effect with its stored timing and
 * poison state. The shared _ready field orders these calls: Save writes only after Spawn has
 * handled that same instance, and Load, ZNet Awake, a failed restore and the ledger action each
 * clear it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
namespace CyriBex.World
{
    /// <summary>
    /// Format rules with no game state: the storage key, the entry shape, validation and the JSON
    /// round trip.
    /// </summary>
    public static class SavedStatusRules
    {
        public const string Key = "cyribex.world.statuses";
        /// <summary>
        /// One saved effect. Time and Ttl copy the effect's m_time and m_ttl; the last three fields
        /// are filled only for Poison and stay 0 otherwise.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public float Time;
            public float Ttl;
            public float DamageLeft;
            public float DamagePerHit;
            public float TickTimer;
        }

        public sealed class Snapshot
        {
            /// <summary>
            /// TryRead accepts only version 1.
            /// </summary>
            public int Version = 1;
            public List<Entry> Effects = new List<Entry>();
        }

        /// <summary>
        /// NaN fails every comparison, so without this test a NaN Time would slip past the Time
        /// &lt; 0 check below.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Accepts only the three known names, a Time of at least 0 that is strictly below Ttl, and
        /// a Ttl of at most 2592000; Time 5 with Ttl 5 fails, so an effect at its end is dropped.
        /// Poison also needs DamageLeft and DamagePerHit in (0, 1000000] and TickTimer in [0,
        /// 3600].
        /// </summary>
        public static bool Valid(Entry entry)
        {
            if (entry == null || (entry.Name != "Rested" && entry.Name != "Wet" && entry.Name != "Poison")) return false;
            if (!Finite(entry.Time) || !Finite(entry.Ttl) || entry.Time < 0 || entry.Ttl <= entry.Time || entry.Ttl > 2592000) return false;
            return entry.Name != "Poison" || (Finite(entry.DamageLeft) && entry.DamageLeft > 0 && entry.DamageLeft <= 1000000 &&
                Finite(entry.DamagePerHit) && entry.DamagePerHit > 0 && entry.DamagePerHit <= 1000000 &&
                Finite(entry.TickTimer) && entry.TickTimer >= 0 && entry.TickTimer <= 3600);
        }

        /// <summary>
        /// Null or empty text gives an empty snapshot and true, so a blank value never blocks Save.
        /// Otherwise snapshot stays null and the result is false for text over 4096 characters, a
        /// JSON error, a wrong version, more than 3 entries, an invalid entry or a repeated name.
        /// </summary>
        public static bool TryRead(string text, out Snapshot snapshot)
        {
            snapshot = null;
            if (string.IsNullOrEmpty(text)) { snapshot = new Snapshot(); return true; }
            if (text.Length > 4096) return false;
            try
            {
                // Nesting deeper than 8 makes the reader throw a JsonException, caught below.
                Snapshot parsed = JsonConvert.DeserializeObject<Snapshot>(text, new JsonSerializerSettings { MaxDepth = 8 });
                // Effects is null when the JSON sets it to null; more than 3 entries cannot all be
                // distinct known names.
                if (parsed == null || parsed.Version != 1 || parsed.Effects == null || parsed.Effects.Count > 3) return false;
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Entry entry in parsed.Effects)
                    if (!Valid(entry) || !seen.Add(entry.Name)) return false;
                snapshot = parsed; return true;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Does not validate; Save passes only entries that Valid accepted.
        /// </summary>
        public static string Write(Snapshot snapshot) { return JsonConvert.SerializeObject(snapshot); }
    }

    internal static class SavedStatuses
    {
        private static readonly string[] Names = { "Rested", "Wet", "Poison" };
        /// <summary>
        /// Local player whose saved effects Spawn has handled. A Save before that is skipped, so an
        /// empty early snapshot cannot replace stored data.
        /// </summary>
        private static Player _ready;
        public static void Init()
        {
            Harmony h = new Harmony("miteren.cyribex.world.savedstatuses");
            LedgerTrack.Patch(h, "world saved statuses");
            h.PatchAll(typeof(Patches));
            Ledger.Add("world saved statuses state", () => _ready = null);
        }
        private static bool Local(Player player) { return player != null && player == Player.m_localPlayer; }
        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "Save"), HarmonyPrefix]
            private static void Save(Player __instance)
            {
                if (!Local(__instance) || _ready != __instance) return;
                Dictionary<string, string> data = __instance.m_customData;
                string previous;
                // Stored text that TryRead rejects is kept as it is rather than replaced by the
                // current effects.
                if (data.TryGetValue(SavedStatusRules.Key, out previous) && !SavedStatusRules.TryRead(previous, out _)) return;
                SavedStatusRules.Snapshot snapshot = new SavedStatusRules.Snapshot();
                // A dead player saves no effects, so the key is removed below.
                if (!__instance.IsDead())
                    foreach (string name in Names)
                    {
                        StatusEffect effect = __instance.GetSEMan().GetStatusEffect(name.GetStableHashCode());
                        if (effect == null) continue;
                        SavedStatusRules.Entry e = new SavedStatusRules.Entry { Name = name, Time = effect.m_time, Ttl = effect.m_ttl };
                        if (effect is SE_Poison poison) { e.DamageLeft = poison.m_damageLeft; e.DamagePerHit = poison.m_damagePerHit; e.TickTimer = poison.m_timer; }
                        if (SavedStatusRules.Valid(e)) snapshot.Effects.Add(e);
                    }
                // An empty snapshot removes the key rather than storing an empty list.
                if (snapshot.Effects.Count == 0) data.Remove(SavedStatusRules.Key);
                else data[SavedStatusRules.Key] = SavedStatusRules.Write(snapshot);
            }
            [HarmonyPatch(typeof(Player), "Load"), HarmonyPrefix]
            private static void Load(Player __instance) { if (_ready == __instance) _ready = null; }
            [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
            private static void Spawn(Player __instance)
            {
                if (!Local(__instance) || _ready == __instance || __instance.IsDead()) return;
                // Set before the key is read, so a player with no stored data can still save
                // later.
                _ready = __instance;
                string text;
                if (!__instance.m_customData.TryGetValue(SavedStatusRules.Key, out text)) return;
                SavedStatusRules.Snapshot snapshot;
                if (!SavedStatusRules.TryRead(text, out snapshot)) { MwLog.Warn("world: saved status data unreadable; preserved without applying"); return; }
                SEMan manager = __instance.GetSEMan();
                foreach (SavedStatusRules.Entry e in snapshot.Effects)
                {
                    int hash = e.Name.GetStableHashCode();
                    // An effect the player already has is kept as is, not overwritten from the
                    // save.
                    if (manager.GetStatusEffect(hash) != null) continue;
                    StatusEffect effect = manager.AddStatusEffect(hash);
                    // Clearing _ready stops Save from rewriting the key without this effect; the
                    // remaining entries are still restored.
                    if (effect == null) { _ready = null; MwLog.Warn("world: saved status unavailable; preserving character data"); continue; }
                    effect.m_ttl = e.Ttl;
                    effect.m_time = e.Time;
                    if (effect is SE_Poison poison) { poison.m_damageLeft = e.DamageLeft; poison.m_damagePerHit = e.DamagePerHit; poison.m_timer = e.TickTimer; }
                }
            }
            [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
            private static void Death(Player __instance) { if (Local(__instance) && __instance.IsDead()) __instance.m_customData.Remove(SavedStatusRules.Key); }
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void Reset() { _ready = null; }
        }
    }
}

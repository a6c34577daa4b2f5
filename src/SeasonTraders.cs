/*
 * Changes what traders offer according to the current season's list. Init installs a Harmony
 * postfix on Trader.GetAvailableItems. The postfix deletes offers named by removed entries, then
 * appends the other entries that are still missing, built through Find and CreateTrade and marked
 * as seasonal. Find resolves prefab names through ZNetScene and keeps every result in Prefabs,
 * misses included. A callback registered with Ledger clears that cache.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // Season stock: items a trader carries only while the world is on the
    // current season. A postfix on the trader's GetAvailableItems list removes
    // the season's removed entries by prefab name and offers the season's
    // listed items, so buying and the GUI serve them unchanged.
    public static class SeasonTraders
    {
        private static Harmony _harmony;
        /// <summary>
        /// Keyed by the exact name passed in, with the dictionary's default case-sensitive
        /// comparer, so names that differ only in case get separate entries. A null value marks a
        /// name that was not resolved.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> Prefabs = new Dictionary<string, ItemDrop>();

        public static void Init()
        {
            _harmony = new Harmony("miteren.cyribex.world.seasontraders");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world seasonal traders");
            Ledger.Add("world seasonal traders state", () => Prefabs.Clear());
        }

        internal static ItemDrop Find(string name)
        {
            ItemDrop item;
            // A cached null is returned here too, so an unresolved name is logged only once until
            // Prefabs is cleared.
            if (Prefabs.TryGetValue(name, out item)) return item;
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    // This fallback is used only when the exact GetPrefab lookup fails. It takes
                    // the first prefab whose name matches ignoring case.
                    List<GameObject> scene = ZNetScene.instance.m_prefabs;
                    if (scene != null)
                        for (int i = 0; i < scene.Count; i++)
                        {
                            GameObject candidate = scene[i];
                            if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                            {
                                prefab = candidate;
                                break;
                            }
                        }
                }
                if (prefab != null)
                {
                    item = prefab.GetComponent<ItemDrop>();
                    if (item != null)
                    {
                        Prefabs[name] = item;
                        return item;
                    }
                }
            }
            // A miss is cached even when ZNetScene has no instance yet, so a lookup made before
            // the scene exists keeps returning null until the cache is cleared.
            Prefabs[name] = null;
            MwLog.Warn("season trader stock: unknown item prefab " + name);
            return null;
        }

        private static Trader.TradeItem CreateTrade(ItemDrop item, int price)
        {
            // Each seasonal offer sells a single item at the entry's price, with an empty tooltip
            // and a new, empty effect list.
            return new Trader.TradeItem
            {
                m_prefab = item,
                m_stack = 1,
                m_price = price,
                m_tooltip = "",
                m_buyPlayerEffects = new EffectList()
            };
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
            [HarmonyPostfix]
            private static void Stock(Trader __instance, List<Trader.TradeItem> __result)
            {
                // The entry list does not depend on __instance, so every trader gets the same
                // seasonal changes. A null list or result leaves the vanilla offers as they are.
                List<SeasonListRules.Entry> entries = SeasonModifiers.TraderItems();
                if (entries == null || __result == null) return;

                // Remove every offer whose prefab name matches a removed entry.
                for (int i = __result.Count - 1; i >= 0; i--)
                {
                    Trader.TradeItem offer = __result[i];
                    ItemDrop item = offer == null ? null : offer.m_prefab;
                    if (item == null) continue;
                    bool remove = false;
                    for (int r = 0; r < entries.Count && !remove; r++)
                        if (entries[r].Removed && string.Equals(entries[r].Name, item.name, StringComparison.OrdinalIgnoreCase)) remove = true;
                    if (remove) __result.RemoveAt(i);
                }

                for (int i = 0; i < entries.Count; i++)
                {
                    SeasonListRules.Entry entry = entries[i];
                    if (entry.Removed) continue;
                    bool present = false;
                    // Presence is checked against the list as it is after removal, including
                    // offers added earlier in this loop. A name listed twice is added once, and a
                    // name both removed and listed is replaced by the seasonal offer at the
                    // entry's price.
                    for (int j = 0; j < __result.Count && !present; j++)
                    {
                        ItemDrop other = __result[j] == null ? null : __result[j].m_prefab;
                        if (other != null && string.Equals(other.name, entry.Name, StringComparison.OrdinalIgnoreCase))
                            present = true;
                    }
                    if (present) continue;  // already vanilla or regularly stocked
                    ItemDrop item = Find(entry.Name);
                    if (item == null) continue;
                    __result.Add(CreateTrade(item, entry.Price));
                    // Marks the offer just appended, using the current season's name.
                    TraderPresentation.MarkSeasonal(__result[__result.Count - 1], Seasons.Current.ToString());
                }
            }
        }
    }
}

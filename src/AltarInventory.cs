/*
 * Lets a player offer an altar's boss item straight from inventory. A Harmony prefix on
 * OfferingBowl.Interact finds the inventory item whose shared name equals the boss item prefab's,
 * then hands it to the bowl's own UseItem. A postfix on GetHoverText replaces the hover text with
 * the use prompt. Both patches read the shared _live flag, which Init sets and the delegate
 * registered with Ledger clears. When the flag is false, or the bowl uses item stands, both
 * patches leave the native behaviour in place.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>
    /// Offer boss items from inventory at offering altars that do not use
    /// item stands. A matching inventory item is used through the altar's
    /// own logic. Off, while holding, or with item stands, native behaviour.
    /// </summary>
    public static class AltarInventoryRules
    {
        /// <summary>
        /// Whether to use an inventory item; false keeps native behaviour.
        /// </summary>
        public static bool FindOffering(
            bool enabled, bool hold, bool stands, bool hasOffering)
        {
            // All four must hold, so holding the interact key or a bowl with item stands keeps the
            // native path. For example, enabled, not holding, no stands and an offering present
            // gives true.
            return enabled && !hold && !stands && hasOffering;
        }
    }

    internal static class AltarInventory
    {
        /// <summary>
        /// Set by Init and cleared by the Ledger delegate; both patches act only while it is true.
        /// </summary>
        static bool _live;

        public static void Init()
        {
            _live = true;
            var h = new Harmony("miteren.cyribex.world.altarinventory");
            h.PatchAll(typeof(Patches));
            h.PatchAll(typeof(HoverPatch));
            LedgerTrack.Patch(h, "world altar inventory");
            Ledger.Add(
                "world altar inventory state",
                delegate { _live = false; });
        }

        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        static class Patches
        {
            [HarmonyPrefix]
            static bool Interact(OfferingBowl __instance,
                Humanoid user, bool hold, ref bool __result,
                bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original, so returning false keeps it
                // skipped and leaves __result as that prefix set it.
                if (!__runOriginal) return false;
                // Returning true on any missing piece lets the native Interact run unchanged.
                if (__instance == null || user == null
                    || user.GetInventory() == null)
                    return true;
                var prefab = __instance.m_bossItem;
                if (prefab == null || prefab.m_itemData?.m_shared == null)
                    return true;
                if (!AltarInventoryRules.FindOffering(_live, hold,
                    __instance.m_useItemStands, prefab != null))
                    return true;
                // Name identity: the boss item matches the inventory
                // copy made from the same prefab.
                if (user == null) return true;
                // The lookup is by the shared name string, so any inventory item made from the
                // same prefab matches.
                var item = user.GetInventory().GetItem(
                    prefab.m_itemData.m_shared.m_name);
                if (item == null) return true;
                // UseItem applies the bowl's own checks and effects, and its result becomes
                // Interact's result.
                __result = __instance.UseItem(user, item);
                // The native interact never runs once an inventory item
                // was offered, whatever the result.
                return false;
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
        static class HoverPatch
        {
            [HarmonyPostfix]
            static void GetHoverText(OfferingBowl __instance,
                ref string __result)
            {
                if (!_live || __instance == null
                    || __instance.m_useItemStands || __instance.m_bossItem == null
                    || Localization.instance == null) return;
                // Replaces the whole native hover text, passed through Localize so the $KEY_Use
                // token and any tokens in the name or use text are resolved.
                __result = Localization.instance.Localize(
                    __instance.m_name + "\n"
                    + "[<color=yellow><b>$KEY_Use</b></color>] "
                    + __instance.m_useItemText);
            }
        }
    }
}

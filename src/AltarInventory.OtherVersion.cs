/*
 * When a player interacts with an offering bowl that does not use item stands and is not a hold
 * interaction, the Interact prefix finds the bowl's boss item in the player's inventory by its
 * shared name. It then offers that item through UseItem and skips the native interaction. The
 * hover postfix rewrites the bowl's prompt to a single use line. Init sets _live and registers a
 * ledger callback that clears it, which leaves both patches in place but makes them do nothing.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>Offering altars use the sacrifice pieces already in the inventory when none is held or stands.</summary>
    public static class AltarInventoryRules
    {
        public static bool FindOffering(bool enabled, bool hold, bool stands, bool hasOffering)
        {
            // True only when the feature is live, the interaction is not a hold, the bowl takes no
            // item stands and an offering item is configured.
            return enabled && !hold && !stands && hasOffering;
        }
    }

    internal static class AltarInventory
    {
        static bool _live;

        public static void Init()
        {
            _live = true;
            var harmony = new Harmony("miteren.cyribex.world.altarinventory");
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(HoverPatch));
            LedgerTrack.Patch(harmony, "world altar inventory");
            // Both patches check _live, so clearing it on teardown turns them off without
            // unpatching.
            Ledger.Add("world altar inventory state", delegate { _live = false; });
        }

        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        static class Patches
        {
            [HarmonyPrefix]
            static bool Interact(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result,
                                 bool __runOriginal = true)
            {
                // Another prefix has already cancelled the original, so this one keeps it
                // cancelled and does nothing more.
                if (!__runOriginal) return false;
                // Any missing bowl, user, inventory or offering definition returns to the native
                // Interact instead of failing here.
                if (__instance == null || user == null || user.GetInventory() == null ||
                    __instance.m_bossItem == null || __instance.m_bossItem.m_itemData?.m_shared == null) return true;
                if (!AltarInventoryRules.FindOffering(_live, hold, __instance.m_useItemStands,
                                                      __instance.m_bossItem != null) || user == null) return true;
                var item = user.GetInventory().GetItem(__instance.m_bossItem.m_itemData.m_shared.m_name, -1, false);
                // No matching item in the inventory leaves the choice to the native interaction.
                if (item == null) return true;
                // The bowl's own UseItem result becomes Interact's return value, and returning
                // false skips the native body.
                __result = __instance.UseItem(user, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
        static class HoverPatch
        {
            [HarmonyPostfix]
            static void GetHoverText(OfferingBowl __instance, ref string __result)
            {
                // Bowls that use item stands, or that have no boss item, keep their native hover
                // text.
                if (!_live || __instance == null || __instance.m_useItemStands ||
                    __instance.m_bossItem == null || Localization.instance == null) return;
                // The rebuilt text is the bowl name, a newline and a use-key prompt followed by
                // the bowl's use text, all passed through Localize.
                __result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                                                          __instance.m_useItemText);
            }
        }
    }
}

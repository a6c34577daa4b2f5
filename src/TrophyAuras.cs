/*
 * Gives the local player buffs for trophies mounted on nearby item stands. Harmony patches on
 * ItemStand record which stands hold a trophy listed in AuraRules.Table. StandLife components and
 * the two settings mark the state dirty when something changes. The Watcher runs every half
 * second, also marks dirty when the player moved or changed, and calls Scan. Scan recomputes the
 * chosen auras through AuraRules.Select when dirty, then re-adds a cached SE_Stats effect for each
 * active aura. Run and fire-damage auras are applied instead through SEMan postfixes that read
 * Amount.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World;

public static class TrophyAuras
{
    /// <summary>
    /// One effect per trophy name, built on first use, reused across scans and destroyed by the
    /// ledger cleanup.
    /// </summary>
    private static readonly Dictionary<string, SE_Stats> Effects = new();
    private static AuraDef[] _active = System.Array.Empty<AuraDef>();
    private static Setting<bool> _on;
    private static Setting<float> _radius;
    /// <summary>
    /// Only stands currently holding a trophy from AuraRules.Table, mapped to that trophy's name.
    /// </summary>
    private static readonly Dictionary<ItemStand, string> Stands = new Dictionary<ItemStand, string>();
    private static Player _player;
    private static Vector3 _position;
    /// <summary>
    /// Starts true so the first Scan computes the active set.
    /// </summary>
    private static bool _dirty = true;

    private static void Invalidate() { _dirty = true; }

    public static string Status()
    {
        return "auras=" + string.Join(", ", _active.Select(d => d.Name)) + " radius=" + _radius?.Value;
    }

    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("trophy_auras", "Trophy auras", true, SettingPolicy.Synced, false);
        _radius = page.Slider("trophy_aura_radius", "Trophy aura radius", 10, 1, 30, 1, SettingPolicy.Synced, true);
        _on.Changed += Invalidate;
        _radius.Changed += Invalidate;
        var harmony = new Harmony("miteren.cyribex.world.auras");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "trophy auras");
        var host = new GameObject("CyriBex.TrophyAuras");
        Object.DontDestroyOnLoad(host);
        host.AddComponent<Watcher>();
        LedgerTrack.Object(host, "trophy aura watcher");
        // Cleanup unsubscribes from the settings before nulling them, then removes the player's
        // effects and destroys the cached ones.
        Ledger.Add("trophy aura state", () =>
        {
            _on.Changed -= Invalidate;
            _radius.Changed -= Invalidate;
            Clear();
            Stands.Clear();
            foreach (var effect in Effects.Values) Object.Destroy(effect);
            Effects.Clear();
            _on = null;
            _radius = null;
        });
    }

    private static void Clear()
    {
        if (_player != null && _player.GetSEMan() != null)
            foreach (var d in _active) _player.GetSEMan().RemoveStatusEffect(("MW_Aura_" + d.Trophy).GetStableHashCode(), false);
        _active = System.Array.Empty<AuraDef>();
        _player = null;
        _dirty = true;
    }

    private static float Amount(AuraKind kind)
    {
        if (_on == null || !_on.Value) return 0f;
        // Returns the strength of the first active aura of that kind, or 0 when none is active or
        // the feature is off.
        return _active.Where(d => d.Kind == kind).Select(d => d.Strength).FirstOrDefault();
    }

    private static void Scan()
    {
        if (_on == null || _radius == null) { Clear(); return; }
        var player = Player.m_localPlayer;
        if (player != null && player.GetSEMan() == null) { Clear(); return; }
        // A different player, a dead one, or turning the feature off drops all auras. Only a new,
        // living player with the feature on continues to recompute.
        if (player != _player || player == null || player.IsDead() || !_on.Value)
        {
            Clear();
            if (player == null || player.IsDead() || !_on.Value) return;
        }
        if (_dirty)
        {
            var seen = new List<string>();
            foreach (var kv in Stands)
            {
                var stand = kv.Key;
                // Unity's overloaded null check skips destroyed stands, and disabled stands are
                // skipped too.
                if (!(stand != null) || !stand.isActiveAndEnabled) continue;
                // Stands that hold a guardian power are not used as aura sources.
                if (stand.m_guardianPower != null) continue;
                var delta = stand.transform.position - player.transform.position;
                // The squared distance is passed to AuraRules.InRange, so no square root is taken.
                if (!AuraRules.InRange(delta.sqrMagnitude, _radius.Value)) continue;
                seen.Add(kv.Value);
            }
            var fresh = AuraRules.Select(seen);
            foreach (var old in _active)
                if (!fresh.Any(d => d.Trophy == old.Trophy))
                    player.GetSEMan().RemoveStatusEffect(("MW_Aura_" + old.Trophy).GetStableHashCode(), false);
            _player = player;
            _active = fresh;
            _dirty = false;
        }
        // Scan runs every half second from the Watcher and adds each active effect again; the
        // effect's ttl is 3 seconds.
        foreach (var a in _active)
        {
            SE_Stats effect;
            if (!Effects.TryGetValue(a.Trophy, out effect))
            {
                var item = ObjectDB.instance?.GetItemPrefab(a.Trophy)?.GetComponent<ItemDrop>();
                // If the trophy's item prefab is not found, that aura is skipped and nothing is
                // cached, so the next scan tries again.
                if (item == null) continue;
                effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = "MW_Aura_" + a.Trophy;
                effect.m_name = AuraRules.Shown(a);
                effect.m_icon = ItemIcons.Default(item);
                effect.m_ttl = 3f;
                effect.m_tooltip = AuraRules.Tooltip(a);
                if (a.Kind == AuraKind.Move) effect.m_speedModifier = a.Strength;
                // Example: strength 0.2 gives a stamina regeneration multiplier of 1.2.
                if (a.Kind == AuraKind.Stamina) effect.m_staminaRegenMultiplier = 1f + a.Strength;
                if (a.Kind == AuraKind.Health) effect.m_healthRegenMultiplier = 1f + a.Strength;
                // Example: strength 0.1 adds 30 to maximum carry weight.
                if (a.Kind == AuraKind.Carry) effect.m_addMaxCarryWeight = 300f * a.Strength;
                if (a.Kind == AuraKind.Poison || a.Kind == AuraKind.Frost || a.Kind == AuraKind.Fire)
                    effect.m_mods.Add(new HitData.DamageModPair { m_type = a.Kind == AuraKind.Poison ? HitData.DamageType.Poison : a.Kind == AuraKind.Frost ? HitData.DamageType.Frost : HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant });
                Effects.Add(a.Trophy, effect);
            }
            player.GetSEMan().AddStatusEffect(effect, true);
        }
    }

    private static void Track(ItemStand stand, int itemHash)
    {
        // Items are matched by the stable hash of each table entry's trophy name. An item not in
        // the table removes the stand from tracking.
        var d = AuraRules.Table.FirstOrDefault(t => t.Trophy.GetStableHashCode() == itemHash);
        if (d == null) { if (Stands.Remove(stand)) Invalidate(); return; }
        // Re-reporting the same trophy for a stand does not mark the state dirty.
        if (Stands.TryGetValue(stand, out var current) && current == d.Trophy) return;
        Stands[stand] = d.Trophy;
        Invalidate();
    }

    private sealed class Watcher : MonoBehaviour
    {
        private float _next;
        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            var player = Player.m_localPlayer;
            // Any movement marks the state dirty, so the active set is recomputed while the player
            // moves.
            if (player != _player || (player != null && player.transform.position != _position)) _dirty = true;
            if (player != null) _position = player.transform.position;
            Scan();
        }
    }

    private sealed class StandLife : MonoBehaviour
    {
        internal ItemStand Stand;
        /// <summary>
        /// Enabling or disabling a stand changes Scan's filter, and destroying it drops its entry;
        /// each of these marks the state dirty.
        /// </summary>
        private void OnDestroy() { if ((object)Stand != null) Stands.Remove(Stand); Invalidate(); }
        private void OnEnable() { Invalidate(); }
        private void OnDisable() { Invalidate(); }
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Awake)), HarmonyPostfix]
        private static void StandAwake(ItemStand __instance)
        {
            // Reuses an existing StandLife so repeated Awake calls do not stack components.
            var life = __instance.gameObject.GetComponent<StandLife>();
            if (life == null)
            {
                life = __instance.gameObject.AddComponent<StandLife>();
                LedgerTrack.Object(life, "trophy stand lifetime");
            }
            life.Stand = __instance;
            // The attached item is only read when the stand's network view is valid.
            if (__instance.m_nview != null && __instance.m_nview.IsValid())
                Track(__instance, __instance.GetAttachedItem());
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem)), HarmonyPostfix]
        private static void AttachmentChanged(ItemStand __instance, int itemHash) { Track(__instance, itemHash); }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods)), HarmonyPostfix]
        private static void Run(SEMan __instance, ref float speed)
        {
            var player = Player.m_localPlayer;
            // Applies only while running. Example: strength 0.1 multiplies speed by 1.1.
            if (player != null && player.GetSEMan() == __instance && player.IsRunning()) speed *= 1f + Amount(AuraKind.Run);
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack)), HarmonyPostfix]
        private static void Fire(SEMan __instance, ref HitData hitData)
        {
            var player = Player.m_localPlayer;
            // Scales the local player's outgoing fire damage; with no fire aura the factor is 1.
            if (player != null && hitData != null && player.GetSEMan() == __instance) hitData.m_damage.m_fire *= 1f + Amount(AuraKind.FireDamage);
        }
    }
}

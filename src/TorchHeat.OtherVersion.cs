/*
 * Gives player-built torches, braziers and the snow lantern a heat area, if they have none, with
 * the same radius as the campfire's. Both Fireplace.Awake and Piece.SetCreator lead to Add, which
 * asks TorchHeatRules.Gives whether the fire qualifies. Add then builds a trigger sphere with a
 * Heat EffectArea, sized from the cached fire_pit radius. Every created object goes into Made so
 * the ledger cleanup can destroy it, and a scene shutdown drops the list and the radius cache.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.World;

public static class TorchHeatRules
{
    public static bool Gives(string prefab, bool playerPlaced, bool alreadyHeats)
    {
        // Requires a recorded creator and no existing heat area. Torch and brazier names match by
        // prefix, so variants count; the snow lantern must match exactly.
        return playerPlaced && !alreadyHeats && prefab != null &&
               (prefab.StartsWith("piece_groundtorch", StringComparison.Ordinal) ||
                prefab.StartsWith("piece_walltorch", StringComparison.Ordinal) ||
                prefab.StartsWith("piece_brazier", StringComparison.Ordinal) ||
                prefab == "piece_snowlantern");
    }
}

internal static class TorchHeat
{
    /// <summary>
    /// Areas created by Add, pruned of destroyed entries on each add and destroyed by the ledger
    /// cleanup.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();
    private const string AreaName = "CyriBexHeat";

    public static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.world.torchheat");
        CyriBex.Core.LedgerTrack.Patch(harmony, "world torch heat");
        harmony.PatchAll(typeof(Patches));
        CyriBex.Core.Ledger.Add("world torch heat areas", delegate
        {
            foreach (var area in Made)
                if (area != null) UnityEngine.Object.Destroy(area);
            Made.Clear();
            _radiusScene = null;
            _radius = 0;
        });
    }

    // The campfire's own area radius: one flame's warmth, the same for torches.
    private static ZNetScene _radiusScene;
    private static float _radius;

    /// <summary>
    /// The result is cached per ZNetScene instance and recomputed when the scene changes. If the
    /// scene or the fire_pit prefab is missing, it returns 0 without caching.
    /// </summary>
    private static float Radius()
    {
        var scene = ZNetScene.instance;
        if (scene != null && scene == _radiusScene) return _radius;
        var fire = scene != null ? scene.GetPrefab("fire_pit") : null;
        if (fire == null) return 0f;
        _radiusScene = scene;
        _radius = 0f;
        // Takes the first heat EffectArea with a SphereCollider, counting inactive children. If
        // none is found, 0 is cached and Add gives no heat.
        foreach (var area in fire.GetComponentsInChildren<EffectArea>(true))
            if ((area.m_type & EffectArea.Type.Heat) != 0)
                if (((Component)area).GetComponent<Collider>() is SphereCollider s)
                {
                    var scale = ((Component)s).transform.lossyScale;
                    // Example: radius 2 under scale (1, 1.5, 1) gives a world radius of 3.
                    _radius = s.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                    break;
                }
        return _radius;
    }

    private static bool HasHeat(GameObject root)
    {
        foreach (var area in root.GetComponentsInChildren<EffectArea>(true))
            if ((area.m_type & EffectArea.Type.Heat) != 0) return true;
        return false;
    }

    private static void Add(Fireplace fire)
    {
        var net = fire.m_nview;
        if (net == null || !net.IsValid()) return;
        // A creator id of 0 means no player is recorded as having built the piece.
        var playerPlaced = net.GetZDO().GetLong(ZDOVars.s_creator, 0) != 0L;
        var prefab = Utils.GetPrefabName(fire.gameObject);
        // Add runs from both Awake and SetCreator. The Heat area it adds makes HasHeat true, so a
        // second call on the same fire adds nothing.
        if (!TorchHeatRules.Gives(prefab, playerPlaced, HasHeat(fire.gameObject))) return;
        var distance = Radius();
        if (distance <= 0) return;
        // As a child of m_enabledObject, the area is only active while that object is, in Unity's
        // hierarchy rules.
        var parent = fire.m_enabledObject != null ? fire.m_enabledObject.transform : ((Component)fire).transform;
        var area = new GameObject(AreaName);
        // Kept inactive until the collider and effect type are set, then activated.
        area.SetActive(false);
        area.layer = LayerMask.NameToLayer("character_trigger");
        area.transform.SetParent(parent, false);
        area.transform.position = ((Component)fire).transform.position;
        var col = area.AddComponent<SphereCollider>();
        col.isTrigger = true;
        var scale = area.transform.lossyScale;
        var lossy = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        // Divides out the parent's scale so the world radius equals distance. Example: distance 3
        // under scale 0.5 gives a collider radius of 6.
        col.radius = lossy > 0 ? distance / lossy : distance;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        area.SetActive(true);
        Made.RemoveAll(m => m == null);
        Made.Add(area);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake)), HarmonyPostfix]
        private static void TorchAwake(Fireplace __instance) { if (__instance != null) TorchHeat.Add(__instance); }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator)), HarmonyPostfix]
        private static void Placed(Piece __instance)
        {
            var fire = __instance != null ? __instance.GetComponent<Fireplace>() : null;
            if (fire != null) TorchHeat.Add(fire);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown)), HarmonyPostfix]
        private static void SceneShutdown()
        {
            // Drops references and the radius cache so the next scene recomputes the campfire
            // radius.
            Made.Clear();
            _radiusScene = null;
            _radius = 0f;
        }
    }
}

/*
 * Adds heat to fire pieces. Harmony postfixes on Fireplace.Awake and Piece.SetCreator call Add,
 * which asks TorchHeatRules whether the piece qualifies. Add then attaches a child object with a
 * trigger SphereCollider and a Heat EffectArea, sized to the fire_pit prefab's heat radius. That
 * radius is cached per ZNetScene instance. Created objects are tracked in Made so ledger cleanup
 * can destroy them, and scene shutdown forgets them along with the cached radius.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World;
/// <summary>Gives a fire_pit-sized <c>Heat</c> area to player-built torches.</summary>
internal static class TorchHeat{
    const string AreaName="CyriBexHeat"; static readonly List<GameObject> Made=new();
    static ZNetScene _radiusScene; static float _radius;

    public static void Init(){
        var p=new Harmony("miteren.cyribex.world.torchheat");
        LedgerTrack.Patch(p,"world torch heat");
        p.PatchAll(typeof(Patches));
        Ledger.Add("world torch heat areas",()=>{ foreach(GameObject area in Made) if(area!=null) Object.Destroy(area); Made.Clear(); _radiusScene=null; _radius=0; });
    }
    /// <summary>Reads the heat radius from the sphere collider of the <c>fire_pit</c> prefab.</summary>
    static float Radius(){
        // The cache is keyed by the scene reference. A missing prefab returns 0 without caching,
        // so later calls try again.
        ZNetScene scene=ZNetScene.instance; if(scene!=null&&ReferenceEquals(scene,_radiusScene)) return _radius;
        GameObject prefab=scene!=null?scene.GetPrefab("fire_pit"):null; if(prefab==null) return 0;
        _radiusScene=scene; _radius=0;
        foreach(EffectArea source in prefab.GetComponentsInChildren<EffectArea>(true)) if((source.m_type&EffectArea.Type.Heat)!=0) if(source.GetComponent<Collider>() is SphereCollider sphere){
            // The world radius uses the largest absolute scale axis: a radius of 5 under lossy
            // scale (1,2,1) gives 10.
            Vector3 scale=sphere.transform.lossyScale; _radius=sphere.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z)); break; }
        return _radius;
    }
    static bool HasHeat(GameObject root){
        foreach(EffectArea effect in root.GetComponentsInChildren<EffectArea>(true)) if((effect.m_type&EffectArea.Type.Heat)!=0) return true; return false; }
    static void Add(Fireplace fire){
        ZNetView nview=fire.m_nview; if(nview==null||!nview.IsValid()) return;
        // A nonzero creator id marks the piece as player-placed. HasHeat also sees an area added
        // earlier, so the Awake and SetCreator calls never stack two areas.
        if(!TorchHeatRules.Gives(Utils.GetPrefabName(fire.gameObject),nview.GetZDO().GetLong(ZDOVars.s_creator)!=0L,HasHeat(fire.gameObject))) return;
        float radius=Radius(); if(radius<=0) return;
        // Under the enabled object, the heat area is active only while that object is active.
        Transform parent=fire.m_enabledObject!=null?fire.m_enabledObject.transform:fire.transform;
        // Keep it inactive until its collider is parented and set up.
        GameObject area=new(AreaName); area.SetActive(false); area.layer=LayerMask.NameToLayer("character_trigger"); area.transform.SetParent(parent,false); area.transform.position=fire.transform.position;
        SphereCollider zone=area.AddComponent<SphereCollider>(); zone.isTrigger=true; Vector3 scale=area.transform.lossyScale;
        // Dividing by the parent scale restores the world radius: 10 under a scale of 2 becomes a
        // local radius of 5. A zero scale keeps the raw value.
        float maximum=Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z)); zone.radius=maximum>0?radius/maximum:radius; EffectArea effect=area.AddComponent<EffectArea>(); effect.m_type=EffectArea.Type.Heat;
        // Made is pruned of destroyed entries before the new one is added.
        area.SetActive(true); Made.RemoveAll(item=>item==null); Made.Add(area); }

    static class Patches{
        [HarmonyPatch(typeof(Fireplace),"Awake"),HarmonyPostfix]static void TorchAwake(Fireplace __instance){ if(__instance!=null) Add(__instance); }
        [HarmonyPatch(typeof(Piece),"SetCreator"),HarmonyPostfix]static void Placed(Piece __instance){ Fireplace fire=__instance!=null?__instance.GetComponent<Fireplace>():null; if(fire!=null) Add(fire); }
        // Scene references do not survive a menu round trip.
        [HarmonyPatch(typeof(ZNetScene),"Shutdown"),HarmonyPostfix]static void SceneShutdown(){ Made.Clear(); _radiusScene=null; _radius=0; }
    }
}

/*
 * Drives at most one lightning strike per time slot around the local player. Pulse picks a point
 * once the slot's warning window opens and places a marker there. AdvanceWarning then checks the
 * pending strike: it cancels if the player, network or storm event changed, and calls Impact once
 * the slot's impact time is reached. Impact refreshes the water height and removes the marker. It
 * then plays the strike and applies weather damage only while the local weather still matches the
 * warned event. Cancel clears the marker and the water volume reference.
 */
using System;
using UnityEngine;
using static CyriBex.World.WeatherDef;

namespace CyriBex.World;
/// <summary>One visible warning and one impact per strike slot.</summary>
internal sealed class StormStrikes(){
    /// <summary>
    /// Switching players forgets the last slot, so the new player can still get a strike in the
    /// current slot. A live marker means a strike is already pending, so nothing new is planned.
    /// </summary>
    internal void Pulse(Player player){ if(_player!=player){ Cancel(); _player=player; _lastSlot=long.MinValue; } if(player==null||player.IsDead()||player.InInterior()){ Cancel(); return; } if(_marker!=null) return;
        // _lastSlot is stored before the StrikesActive check, so each slot is tried at most once
        // even when no strike is planned.
        double now=Weather.Now(); long slot=StormStrikeRules.Slot(now); if(slot==_lastSlot||!StormStrikeRules.WarningOpen(slot,now)) return; _lastSlot=slot;
        if(Weather.StrikesActive(now)) Plan(player,slot,now); }
    void Plan(Player player,long slot,double now){ Vector3 sample=player.transform.position; long seed=ZNet.instance.GetWorldUID(); var cell=StormStrikeRules.Cell(seed,slot,sample.x,sample.z);
        // A strike is planned only when the weather event in the cell's biome covers the whole
        // strike in its full stage.
        _biome=Weather.StrikeBiome(new(cell.Item3,0,cell.Item4),now); _event=Weather.StrikeWeatherIn(_biome); if(!StormStrikeRules.EntireStrikeInFullStage(_event,slot)) return;
        var xz=StormStrikeRules.Point(seed,slot,_event,cell); Vector3 candidate=new(xz.Item1,0,xz.Item2); _warningDistance=DistanceSquared(sample,candidate);
        // 3600 is a squared horizontal distance, so points more than 60 units from the player are
        // dropped. Points in a different biome from the cell sample are also dropped.
        if(_warningDistance>3600||Weather.StrikeBiome(candidate,now)!=_biome) return; ZoneSystem zones=ZoneSystem.instance;
        // y starts at the sea level so the water query samples there. SurfaceHeight then combines
        // that water level with the ground height, and _water receives the volume through the ref
        // argument.
        if(zones==null||!zones.GetGroundHeight(candidate,out _ground)) return; _water=null; candidate.y=zones.m_waterLevel; candidate.y=StormStrikeRules.SurfaceHeight(_ground,Floating.GetWaterLevel(candidate,ref _water));
        // When the local player is too far away to count as a witness, AllowedAt looks for another
        // living player outdoors.
        if(!AllowedAt(candidate,StormStrikeRules.HasWitness(_warningDistance))) return;
        // The helm state is kept from warning time, so steering a ship at either the warning or
        // the impact counts.
        _point=candidate;_helmAtWarning=player.GetControlledShip()!=null;_marker=StormStrikeEffects.Mark(candidate,_water,this);
    }
    /// <summary>
    /// No strike lands within 12 units of any enabled PrivateArea.
    /// </summary>
    bool AllowedAt(Vector3 point,bool witness){ foreach(PrivateArea area in PrivateArea.m_allAreas) if(area.IsEnabled()&&area.IsInside(point,12)) return false;
        if(!witness) foreach(Player other in Player.GetAllPlayers()) witness|=!other.IsDead()&&!other.InInterior()&&StormStrikeRules.HasWitness(DistanceSquared(point,other.transform.position));
        if(!witness) return false; int count=Physics.OverlapSphereNonAlloc(point,20,_nearby,-1,QueryTriggerInteraction.Collide);
        // The finally block clears the shared 512-slot buffer, so collider references are not kept
        // between calls.
        try{
            // A full buffer (count equal to its length) may have cut off results, so it spares the
            // point just as an interior does.
            if(StormStrikeRules.Spares(Character.InInterior(point),count==_nearby.Length,float.PositiveInfinity,false,float.PositiveInfinity)) return false;
            for(int i=0;i<count;i++){ Collider collider=_nearby[i]; if(collider==null) continue; Piece piece=collider.GetComponentInParent<Piece>();
                EffectArea effect=collider.GetComponent<EffectArea>(); Character character=collider.GetComponentInParent<Character>(); float distance=collider.bounds.SqrDistance(point);
                float shelter=piece!=null&&piece.IsPlacedByPlayer()?Mathf.Min(distance,DistanceSquared(point,piece.transform.position)):float.PositiveInfinity;
                // 144 is 12 squared: a player-base effect area whose collider comes within 12
                // units shelters the point.
                bool nearbyShelter=effect!=null&&(effect.m_type&EffectArea.Type.PlayerBase)!=0&&(collider.ClosestPoint(point)-point).sqrMagnitude<=144;
                float tamed=character!=null&&character.IsTamed()?distance:float.PositiveInfinity;
                if(StormStrikeRules.Spares(false,false,shelter,nearbyShelter,tamed)) return false; }
            return true;
        }finally{Array.Clear(_nearby,0,count);}
    }
    /// <summary>
    /// Only x and z count; height differences are ignored.
    /// </summary>
    static float DistanceSquared(Vector3 a,Vector3 b){ float x=a.x-b.x,z=a.z-b.z; return x*x+z*z; }
    internal void AdvanceWarning(){ Player player=_player; var current=Weather.StrikeWeatherIn(_biome);
        // The event is matched by id and end time, so a storm that was replaced or extended
        // cancels the warning.
        if(player==null||player!=Player.m_localPlayer||ZNet.instance==null||player.IsDead()||player.InInterior()||_event.Id!=current.Id||_event.EndsAt!=current.EndsAt){ Cancel(); return; }
        double now=Weather.Now(); if(now>=StormStrikeRules.ImpactAt(_lastSlot)) Impact(player,now);
    }
    /// <summary>
    /// Eligibility is read before Cancel. A check that comes after the impact window has closed
    /// still removes the marker but never strikes.
    /// </summary>
    void Impact(Player player,double now){ bool eligible=StormStrikeRules.ImpactOpen(_lastSlot,now);
        if(_water!=null) _point.y=StormStrikeRules.SurfaceHeight(_ground,_water.GetWaterSurface(_point,1)); Cancel(); if(!eligible) return;
        StormStrikeEffects.Impact(_point);
        bool sheltered=StormStrikeRules.Hits(_warningDistance,(player.transform.position-_point).sqrMagnitude,_helmAtWarning||player.GetControlledShip()!=null,player.InShelter());
        // Hit only with the same weather the warning was drawn for.
        if(sheltered&&WeatherEffects.Local() is { } applied&&applied.Id==_event.Id&&Weather.DisplayState(player).EndsAt==_event.EndsAt) WeatherEffects.ApplyDamage(player,applied);
    }
    internal void Cancel(){ if(_marker!=null){ _marker.SetActive(false); UnityEngine.Object.Destroy(_marker); } _marker=null; _water=null; }
    readonly Collider[] _nearby=new Collider[512]; long _lastSlot=long.MinValue; Player _player; WeatherRules.State _event; int _biome; Vector3 _point; float _warningDistance; bool _helmAtWarning; GameObject _marker; WaterVolume _water; float _ground;
}

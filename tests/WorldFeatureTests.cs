/*
 * Checks world features through the Host and the patched game types. It covers saved wetness,
 * altar offerings, batched release of a disconnected peer's objects, zone residency, the arrival
 * creation budget, small-movement throttling, sound muffling, dungeon layer syncing, far cloth,
 * and pruning of transient world keys from the player profile. Most tests drive Frames.Tick with a
 * chosen delta and flip a Host setting to compare behaviour on and off.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WorldFeatureTests
{
    [Fact]
    public void WetnessSavedWithTheCharacterComesBackOnSpawn()
    {
        using var host = new Host();
        Player player = host.Player;
        player.OnSpawned(false);
        // The wet effect gets a custom time and ttl so a restored effect can be told apart from a
        // fresh one.
        StatusEffect wet = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
        wet.m_ttl = 60f;
        wet.m_time = 10f;
        var pkg = new ZPackage();
        player.Save(pkg);
        // Removing the effect before Load means the checked values can only come from the package.
        player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);

        player.Load(pkg);
        player.OnSpawned(false);
        StatusEffect back = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet);
        Assert.Equal((10f, 60f), (back.m_time, back.m_ttl));
    }

    [Fact]
    public void UsingAnAltarOffersTheBossItemFromTheInventory()
    {
        using var host = new Host();
        var boss = new GameObject("TrophyDeer").AddComponent<ItemDrop>();
        boss.m_itemData.m_shared.m_name = "$item_trophy_deer";
        var altar = new GameObject("altar").AddComponent<OfferingBowl>();
        altar.m_bossItem = boss;
        // The inventory item shares the boss item's data, so the altar can match it by name.
        host.Player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = boss.m_itemData.m_shared });

        // Interacting consumes the trophy and spawns once. A second call with the second flag set
        // returns false.
        Assert.True(altar.Interact(host.Player, false, false));
        Assert.Equal(1, altar.Spawned);
        Assert.Equal(0, host.Player.GetInventory().CountItems("$item_trophy_deer"));
        Assert.False(altar.Interact(host.Player, true, false));
    }

    [Fact]
    public void ADisconnectFreesThePeersObjects250AFrame()
    {
        using var host = new Host();
        var owned = Enumerable.Range(0, 600).Select(i => ZDOMan.instance.CreateNewZDO(Vector3.zero, 0)).ToList();
        // 600 objects belong to peer 42 and are marked in use. The one object owned by 43 must be
        // left alone.
        foreach (ZDO zdo in owned) { zdo.SetOwner(42L); zdo.Set(ZDOVars.s_inUse, 1); }
        ZDO other = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        other.SetOwner(43L);
        var peer = new ZNetPeer(null, false) { m_uid = 42L };
        ZNet.instance.m_peers.Add(peer);
        ZNet.instance.Disconnect(peer);

        // Release runs 250 a frame: 250 after one tick, 500 after two and all 600 after three,
        // each with owner 0 and in-use cleared.
        Frames.Tick();
        Assert.Equal(250, owned.Count(z => z.GetOwner() == 0L));
        Frames.Tick();
        Frames.Tick();
        Assert.All(owned, z => Assert.Equal((0L, 0), (z.GetOwner(), z.GetInt(ZDOVars.s_inUse))));
        Assert.Equal(43L, other.GetOwner());
    }

    [Fact]
    public void ZonesThePlayerStayedInStayLoadedAfterLeaving()
    {
        using var host = new Host();
        // The player stays near zone (0,0) for 20 s (40 half-second ticks), then moves to x 320
        // for another 10 s.
        Host.Set("zone_residency", true);
        ZoneSystem zones = ZoneSystem.instance;
        ZDO body = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        ZNetScene.instance.m_instances[body] = host.Player.gameObject.AddComponent<ZNetView>();
        var stayed = new Vector2s(0, 0);
        zones.m_loadedZones.Add(stayed);
        zones.m_loadedZones.Add(new Vector2s(5, 0));
        for (int i = 0; i < 40; i++) Frames.Tick(0.5f);
        host.Player.transform.position = new Vector3(320, 0, 0);
        body.SetPosition(host.Player.transform.position);
        for (int i = 0; i < 20; i++) Frames.Tick(0.5f);
        // The zone the player stayed in is expected to remain loaded. Turning residency off lets
        // it unload within 10 s.
        Assert.True(zones.IsZoneLoaded(stayed));

        Host.Set("zone_residency", false);
        for (int i = 0; i < 20; i++) Frames.Tick(0.5f);
        Assert.False(zones.IsZoneLoaded(stayed));
    }

    /// <summary>
    /// Each Slow Awake sleeps 2 ms, so every creation spends measurable time against the budget.
    /// </summary>
    sealed class Slow : MonoBehaviour { void Awake() { System.Threading.Thread.Sleep(2); } }

    [Fact]
    public void TheArrivalBudgetCutsObjectCreationInTheLoadingScreen()
    {
        using var host = new Host();
        Host.Set("arrival_scene_budget", 1f);
        ZNetScene scene = ZNetScene.instance;
        var prefab = new GameObject("slow");
        prefab.AddComponent<Slow>();
        scene.m_prefabs.Add(prefab);
        var objects = Enumerable.Range(0, 10).Select(i => ZDOMan.instance.CreateNewZDO(Vector3.zero, "slow".GetStableHashCode())).ToList();
        // objects[9] is marked Distant. While Loading, only one object is created in the frame
        // under a budget of 1, and all ten are created once loading ends.
        objects[9].Distant = true;

        scene.Loading = true;
        Frames.Tick();
        Assert.Equal(1, objects.Count(scene.m_instances.ContainsKey));

        scene.Loading = false;
        Frames.Tick();
        Assert.Equal(10, objects.Count(scene.m_instances.ContainsKey));
    }

    [Fact]
    public void TinyMovesAreHeldBackWhileTheToggleIsOn()
    {
        using var host = new Host();
        var go = new GameObject("cart");
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        zdo.SetOwner(ZDOMan.GetSessionID());
        go.AddComponent<ZNetView>().SetZDO(zdo);
        ZSyncTransform sync = go.AddComponent<ZSyncTransform>();
        // Shifts the cart ten times by 0.005 with a 0.005 s tick and counts the ZSyncTransform
        // writes.
        int Moves()
        {
            int before = sync.Writes;
            for (int i = 0; i < 10; i++) { go.transform.position += new Vector3(0.005f, 0, 0); Frames.Tick(0.005f); }
            return sync.Writes - before;
        }
        Assert.Equal(10, Moves());
        Host.Set("movement_payload", true);
        // With the toggle off every step writes. With it on, only one to five writes are expected
        // for the same ten moves.
        Assert.InRange(Moves(), 1, 5);
    }

    [Fact]
    public void ASoundBehindAWallIsMuffledUntilTheToggleIsOff()
    {
        using var host = new Host();
        AudioMan audio = host.World.AddComponent<AudioMan>();
        // The wall at x 5 stands between the origin and the source at x 10, and the source plays
        // on the SFX group.
        var wall = new GameObject("wall");
        wall.transform.position = new Vector3(5, 0, 0);
        wall.AddComponent<BoxCollider>().size = new Vector3(1, 10, 10);
        var sfx = new GameObject("sfx");
        sfx.transform.position = new Vector3(10, 0, 0);
        AudioSource source = sfx.AddComponent<AudioSource>();
        source.clip = new AudioClip { length = 5f };
        source.spatialBlend = 1f;
        source.outputAudioMixerGroup = audio.m_masterMixer.FindMatchingGroups("SFX")[0];
        source.Play();
        sfx.AddComponent<ZSFX>();
        // After four 0.1 s ticks, the low-pass cutoff must drop below 22000 Hz and the volume
        // below 1.
        for (int i = 0; i < 4; i++) Frames.Tick(0.1f);
        Assert.True(sfx.GetComponent<AudioLowPassFilter>().cutoffFrequency < 22000f);
        Assert.True(source.volume < 1f);

        Host.Set("room_sound", false);
        // Turning room_sound off gives back full volume at once, without a tick.
        Assert.Equal(1f, source.volume);
    }

    [Fact]
    public void ObjectsOnAnotherLayerWaitBeforeTheyAreSent()
    {
        using var host = new Host();
        Host.Set("dungeon_layers", true);
        ZNetScene.instance.m_prefabs.Add(new GameObject("rock"));
        ZDO deep = ZDOMan.instance.CreateNewZDO(new Vector3(0, 5000, 0), "rock".GetStableHashCode());
        ZDO near = ZDOMan.instance.CreateNewZDO(Vector3.zero, "rock".GetStableHashCode());
        var peer = new ZDOMan.ZDOPeer { m_peer = new ZNetPeer(null, false) { m_uid = 9L } };
        // The peer already knows the deep object, so the first sync still lists it.
        peer.m_zdos[deep.m_uid] = default;
        List<ZDO> Sync() { var list = new List<ZDO>(); ZDOMan.instance.CreateSyncList(peer, list); return list; }

        Assert.Contains(deep, Sync());
        // After 11 s the deep object at height 5000 is left out. After 6 more, 17 s in all, it is
        // sent again.
        Frames.Tick(11f);
        Assert.Equal(new[] { near }, Sync());
        Frames.Tick(6f);
        Assert.Contains(deep, Sync());
    }

    [Fact]
    public void AFarPlayersClothIsSwitchedOffAndBackWhenNear()
    {
        using var host = new Host();
        Player far = new GameObject("Other").AddComponent<Player>();
        far.transform.position = new Vector3(100, 0, 0);
        var cloth = new GameObject("cape");
        cloth.transform.SetParent(far.transform, false);
        MagicaCloth2.MagicaCloth cape = cloth.AddComponent<MagicaCloth2.MagicaCloth>();
        // A player 100 units away has its cloth disabled after one 0.6 s tick, and re-enabled once
        // it is 10 units away.
        Frames.Tick(0.6f);
        Assert.False(cape.enabled);

        far.transform.position = new Vector3(10, 0, 0);
        Frames.Tick(0.6f);
        Assert.True(cape.enabled);
    }

    [Fact]
    public void TheProfileForgetsTheWorldsTransientKeysOnceAtGameStart()
    {
        using var host = new Host();
        var saved = new PlayerStats();
        // A transient key saved under the world's id is removed on the first tick. One added after
        // that survives, so the pruning runs once.
        saved.m_knownWorldKeys["MWSeason 3"] = 1f;
        Game.instance.GetPlayerProfile().Stats[ZNet.instance.GetWorldUID()] = saved;
        Frames.Tick();
        Assert.Empty(saved.m_knownWorldKeys);
        saved.m_knownWorldKeys["MWWeather 2"] = 1f;
        Frames.Tick();
        Assert.Single(saved.m_knownWorldKeys);
        saved.m_knownWorldKeys.Clear();

        // Of two new global keys, only defeated_bonemass reaches the profile's known keys.
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        ZoneSystem.instance.SetGlobalKey("MWRaidDuration army_eikthyr|300");
        Dictionary<string, float> known = Game.instance.GetPlayerProfile().m_playerStats.Single().m_knownWorldKeys;
        Assert.Equal(new[] { "defeated_bonemass" }, known.Keys);

        // Transient matching ignores case and rejects MWWeatherX, and Prune accepts null.
        Assert.True(CyriBex.World.WorldProfileKeyRules.Transient("mwweatherclock 2"));
        Assert.False(CyriBex.World.WorldProfileKeyRules.Transient("MWWeatherX"));
        CyriBex.World.WorldProfileKeyRules.Prune(null);
    }
}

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
        StatusEffect wet = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
        wet.m_ttl = 60f;
        wet.m_time = 10f;
        var pkg = new ZPackage();
        player.Save(pkg);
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
        host.Player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = boss.m_itemData.m_shared });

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
        foreach (ZDO zdo in owned) { zdo.SetOwner(42L); zdo.Set(ZDOVars.s_inUse, 1); }
        ZDO other = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        other.SetOwner(43L);
        var peer = new ZNetPeer(null, false) { m_uid = 42L };
        ZNet.instance.m_peers.Add(peer);
        ZNet.instance.Disconnect(peer);

        Frames.Tick();
        Assert.Equal(250, owned.Count(z => z.GetOwner() == 0L));
        Frames.Tick();
        Frames.Tick();
        Assert.All(owned, z => Assert.Equal((0L, 0), (z.GetOwner(), z.GetInt(ZDOVars.s_inUse))));
        Assert.Equal(43L, other.GetOwner());
    }
}

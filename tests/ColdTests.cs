/*
 * Checks the Cold and Freezing effects the world plug-in gives the player. These depend on season,
 * time of day, biome and nearby placed fires, and both are read after one extra frame.
 */
using System.Linq;
using CyriBex.World;
using UnityEngine;
using Xunit;

public class ColdTests
{
    /// <summary>Cold and Freezing after one more frame, which lets the season catch up with a jump of the clock.</summary>
    static (bool, bool) Chill(Host host)
    {
        Frames.Tick();
        SEMan se = host.Player.GetSEMan();
        return (se.HaveStatusEffect(SEMan.s_statusEffectCold), se.HaveStatusEffect(SEMan.s_statusEffectFreezing));
    }

    [Fact]
    public void WinterIsColdByDayAndFreezingByNightOutsideTheAshlands()
    {
        using var host = new Host();
        // 2*1200+600 reaches 600 seconds into day 2, which is spring, and the next +500 reaches
        // 1100; neither point chills in spring.
        host.Advance(1200 * 2 + 600);
        Assert.Equal((false, false), Chill(host));
        host.Advance(500);
        Assert.Equal((false, false), Chill(host));

        // 36700 more seconds land at 40200, which is 600 seconds into day 33, in winter: cold only
        // at first, then freezing once +500 reaches 1100.
        host.Advance(1200 * 30 + 700);
        Assert.Equal(Season.Winter, Seasons.Current);
        Assert.Equal((true, false), Chill(host));
        host.Advance(500);
        Assert.Equal((true, true), Chill(host));

        host.Player.m_currentBiome = Heightmap.Biome.AshLands;
        host.Advance(1);
        Assert.Equal((false, false), Chill(host));
    }

    [Fact]
    public void APlayerBetweenTwoPlacedTorchesIsNotFreezing()
    {
        using var host = new Host();
        var pit = new GameObject("fire_pit");
        var heat = new GameObject("heat");
        heat.transform.SetParent(pit.transform, false);
        heat.AddComponent<SphereCollider>().radius = 1.5f;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        ZNetScene.instance.m_prefabs.Add(pit);
        // Deactivated after registering, so the template lying at the origin is not itself a live
        // heat area beside the player.
        pit.SetActive(false);

        foreach (float x in new[] { 0f, 2.8f })
        {
            var torch = new GameObject("piece_groundtorch_wood");
            torch.transform.position = new Vector3(x, 0, 0);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            // Creator 7 is Host's player, so each torch counts as built by that player.
            zdo.Set(ZDOVars.s_creator, 7L);
            torch.AddComponent<ZNetView>().SetZDO(zdo);
            torch.AddComponent<Fireplace>();
            Assert.Equal(1.5f, torch.GetComponentsInChildren<EffectArea>(true).Single().GetComponent<SphereCollider>().radius);
        }
        // At x=1.4 the player is 1.4 from each torch, inside the 1.5 radius each torch gets from
        // the fire_pit prefab; the clock then sits at day 32, 1100 seconds in, which is a freezing
        // winter night.
        host.Player.transform.position = new Vector3(1.4f, 0, 0);
        host.Advance(1200 * 32 + 1100);
        Assert.Equal((false, false), Chill(host));

        host.Player.transform.position = new Vector3(10f, 0, 0);
        host.Advance(1);
        Assert.Equal((true, true), Chill(host));
    }
}

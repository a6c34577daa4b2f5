using System.Linq;
using UnityEngine;
using Xunit;

public class ColdTests
{
    [Fact]
    public void WinterNightsFreezeThePlayerOutsideTheAshlands()
    {
        using var host = new Host();
        host.Advance(1200 * 32);
        host.Player.UpdateEnvStatusEffects(0f);
        Assert.True(host.Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));

        host.Player.m_currentBiome = Heightmap.Biome.AshLands;
        host.Player.UpdateEnvStatusEffects(0f);
        Assert.False(host.Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));
    }

    [Fact]
    public void APlacedTorchGetsTheFirePitsHeat()
    {
        using var host = new Host();
        var pit = new GameObject("fire_pit");
        var heat = new GameObject("heat");
        heat.transform.SetParent(pit.transform, false);
        heat.AddComponent<SphereCollider>().radius = 5f;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        ZNetScene.instance.m_prefabs.Add(pit);

        var torch = new GameObject("piece_groundtorch_wood");
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        zdo.Set(ZDOVars.s_creator, 7L);
        torch.AddComponent<ZNetView>().SetZDO(zdo);
        torch.AddComponent<Fireplace>();
        EffectArea area = torch.GetComponentsInChildren<EffectArea>(true).Single();
        Assert.Equal(EffectArea.Type.Heat, area.m_type);
        Assert.Equal(5f, area.GetComponent<SphereCollider>().radius);
    }
}

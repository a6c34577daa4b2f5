using CyriBex.World;
using Xunit;

public class WorldRuleTests
{
    static (bool, bool) Cold(bool nativeCold, bool nativeFreezing, bool night, ColdRules.Kind kind, bool outdoors = true)
    {
        ColdRules.Apply(nativeCold, nativeFreezing, false, false, night, kind, outdoors, out bool cold, out bool freezing);
        return (cold, freezing);
    }

    [Fact]
    public void ColdKindsStepTheNativeFlagsOutdoorsOnly()
    {
        Assert.Equal((ColdRules.Kind.Soften, ColdRules.Kind.None, ColdRules.Kind.ForceCold, ColdRules.Kind.FreezeAtNight, ColdRules.Kind.Freeze),
            (ColdRules.FromMult(0.5f), ColdRules.FromMult(1f), ColdRules.FromMult(1.2f), ColdRules.FromMult(1.5f), ColdRules.FromMult(2.5f)));
        Assert.Equal((true, false), Cold(true, true, false, ColdRules.Kind.Soften));
        Assert.Equal((false, false), Cold(true, false, false, ColdRules.Kind.Soften));
        Assert.Equal((true, false), Cold(false, false, false, ColdRules.Kind.FreezeAtNight));
        Assert.Equal((true, true), Cold(false, false, true, ColdRules.Kind.FreezeAtNight));
        Assert.Equal((false, false), Cold(false, false, true, ColdRules.Kind.Freeze, outdoors: false));
        ColdRules.ApplyHost(99, false, false, false, false, true, true, false, out bool cold, out bool freezing);
        Assert.Equal((false, false), (cold, freezing));
        ColdRules.ApplyHost((int)ColdRules.Kind.Freeze, false, true, false, false, true, true, true, out cold, out freezing);
        Assert.Equal((false, true), (cold, freezing));
        Assert.Equal(ColdRules.Kind.None, ColdRules.ForDisplayed("W3", 1, false));
    }

    [Fact]
    public void BedsAndTorchesFollowTheirKeysAndPrefabs()
    {
        Assert.False(UnownedBedRules.CanUse(true, true, false));
        Assert.False(UnownedBedRules.CanUse(true, false, true));
        Assert.True(UnownedBedRules.UseNativeSleep(false, true, true));
        Assert.False(UnownedBedRules.UseNativeSleep(true, true, true));
        Assert.DoesNotContain("$piece_bed_setspawn", UnownedBedRules.SleepHover(false, false, false, "Ada", false));
        Assert.Contains("$KEY_JoyAltKeys + $KEY_JoyUse", UnownedBedRules.SleepHover(true, true, true, null, false));
        Assert.False(BedClaimRules.NeedsExposure(true, true, true));
        Assert.True(BedClaimRules.NeedsExposure(true, false, true));
        Assert.Equal(new[] { 0, 2 }, BedClaimRules.ClaimExposureIndexes(3));
        Assert.Null(BedClaimRules.ClaimExposureIndexes(4));
        Assert.True(TorchHeatRules.Gives("piece_walltorch", true, false));
        Assert.True(TorchHeatRules.Gives("piece_snowlantern", true, false));
        Assert.False(TorchHeatRules.Gives("piece_snowlantern2", true, false));
        Assert.False(TorchHeatRules.Gives("piece_brazierceiling01", false, false));
        Assert.False(TorchHeatRules.Gives("piece_groundtorch", true, true));
    }
}

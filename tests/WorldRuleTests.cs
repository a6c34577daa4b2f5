/*
 * Checks the pure rules behind cold, beds, torches, disconnect release, movement publishing,
 * muffling and zone residency by feeding plain values in and reading the results. Cold wraps
 * ColdRules.Apply with its third and fourth flags fixed at false. Each case then varies only the
 * native flags, night, the kind and outdoors.
 */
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
        // Multipliers map to kinds: 0.5 softens, exactly 1 does nothing, 1.2 forces cold, 1.5
        // freezes at night and 2.5 freezes.
        Assert.Equal((ColdRules.Kind.Soften, ColdRules.Kind.None, ColdRules.Kind.ForceCold, ColdRules.Kind.FreezeAtNight, ColdRules.Kind.Freeze),
            (ColdRules.FromMult(0.5f), ColdRules.FromMult(1f), ColdRules.FromMult(1.2f), ColdRules.FromMult(1.5f), ColdRules.FromMult(2.5f)));
        // Soften steps freezing down to cold and cold down to nothing. FreezeAtNight raises
        // nothing to cold by day and to freezing at night. Indoors, Freeze leaves both flags off.
        Assert.Equal((true, false), Cold(true, true, false, ColdRules.Kind.Soften));
        Assert.Equal((false, false), Cold(true, false, false, ColdRules.Kind.Soften));
        Assert.Equal((true, false), Cold(false, false, false, ColdRules.Kind.FreezeAtNight));
        Assert.Equal((true, true), Cold(false, false, true, ColdRules.Kind.FreezeAtNight));
        Assert.Equal((false, false), Cold(false, false, true, ColdRules.Kind.Freeze, outdoors: false));
        // An unknown kind value such as 99 yields neither flag. With Freeze and native freezing
        // set, ApplyHost reports freezing without cold.
        ColdRules.ApplyHost(99, false, false, false, false, true, true, false, out bool cold, out bool freezing);
        Assert.Equal((false, false), (cold, freezing));
        ColdRules.ApplyHost((int)ColdRules.Kind.Freeze, false, true, false, false, true, true, true, out cold, out freezing);
        Assert.Equal((false, true), (cold, freezing));
        // W3 in biome 1 with the flag false gives no cold kind.
        Assert.Equal(ColdRules.Kind.None, ColdRules.ForDisplayed("W3", 1, false));
    }

    [Fact]
    public void BedsAndTorchesFollowTheirKeysAndPrefabs()
    {
        // Bed use, native sleep and hover text each follow their flags. The set-spawn prompt drops
        // out with all flags false, and the joystick key text appears with them true.
        Assert.False(UnownedBedRules.CanUse(true, true, false));
        Assert.False(UnownedBedRules.CanUse(true, false, true));
        Assert.True(UnownedBedRules.UseNativeSleep(false, true, true));
        Assert.False(UnownedBedRules.UseNativeSleep(true, true, true));
        Assert.DoesNotContain("$piece_bed_setspawn", UnownedBedRules.SleepHover(false, false, false, "Ada", false));
        Assert.Contains("$KEY_JoyAltKeys + $KEY_JoyUse", UnownedBedRules.SleepHover(true, true, true, null, false));
        // No exposure check is needed when all three flags are true. Claim exposure indexes are 0
        // and 2 for 3, and null for 4.
        Assert.False(BedClaimRules.NeedsExposure(true, true, true));
        Assert.True(BedClaimRules.NeedsExposure(true, false, true));
        Assert.Equal(new[] { 0, 2 }, BedClaimRules.ClaimExposureIndexes(3));
        Assert.Null(BedClaimRules.ClaimExposureIndexes(4));
        // Wall torches and snow lanterns give heat and snowlantern2 does not. A false second flag
        // or a true third flag switches heat off.
        Assert.True(TorchHeatRules.Gives("piece_walltorch", true, false));
        Assert.True(TorchHeatRules.Gives("piece_snowlantern", true, false));
        Assert.False(TorchHeatRules.Gives("piece_snowlantern2", true, false));
        Assert.False(TorchHeatRules.Gives("piece_brazierceiling01", false, false));
        Assert.False(TorchHeatRules.Gives("piece_groundtorch", true, true));
    }

    [Fact]
    public void DisconnectsFreeOnlyAKnownPeersObjectsInBatches()
    {
        // Either flag false, a last value of 0, or equal ids stop a disconnect from being handled.
        Assert.False(DisconnectedOwnershipRules.ShouldHandle(false, true, 1, 5));
        Assert.False(DisconnectedOwnershipRules.ShouldHandle(true, false, 1, 5));
        Assert.False(DisconnectedOwnershipRules.ShouldHandle(true, true, 1, 0));
        Assert.False(DisconnectedOwnershipRules.ShouldHandle(true, true, 5, 5));
        // PlanFor frees objects only when the two ids match (5 and 5), and also clears the in-use
        // mark when it is 1. Batch caps at 250 and turns negatives into 0.
        Assert.Equal((DisconnectedOwnershipRules.Plan.None, DisconnectedOwnershipRules.Plan.Free, DisconnectedOwnershipRules.Plan.ClearUse),
            (DisconnectedOwnershipRules.PlanFor(5, 6, 0), DisconnectedOwnershipRules.PlanFor(5, 5, 0), DisconnectedOwnershipRules.PlanFor(5, 5, 1)));
        Assert.Equal((250, 100, 0), (DisconnectedOwnershipRules.Batch(600), DisconnectedOwnershipRules.Batch(100), DisconnectedOwnershipRules.Batch(-3)));
    }

    [Fact]
    public void MovementPublishesOnEdgesStalenessAndBadValues()
    {
        // A still change is held at age 0.05 unless forced, or the context changed. An age that is
        // NaN, negative or 0.1 publishes.
        var still = new MovementPayloadRules.Change();
        Assert.False(MovementPayloadRules.ShouldPublish(still, 0.05, false));
        Assert.True(MovementPayloadRules.ShouldPublish(still, 0.05, true));
        Assert.True(MovementPayloadRules.ShouldPublish(new MovementPayloadRules.Change { ContextChanged = true }, 0.05, false));
        Assert.True(MovementPayloadRules.ShouldPublish(still, double.NaN, false));
        Assert.True(MovementPayloadRules.ShouldPublish(still, -1, false));
        Assert.True(MovementPayloadRules.ShouldPublish(still, 0.1, false));
        // Position 0.01 with rotation 0.4 stays below the threshold, while rotation 0.5 crosses
        // it. A NaN velocity forces a publish.
        Assert.False(MovementPayloadRules.ShouldPublish(new MovementPayloadRules.Change { Position = 0.01, Rotation = 0.4 }, 0.05, false));
        Assert.True(MovementPayloadRules.ShouldPublish(new MovementPayloadRules.Change { Rotation = 0.5 }, 0.05, false));
        Assert.True(MovementPayloadRules.ShouldPublish(new MovementPayloadRules.Change { Velocity = double.NaN }, 0.05, false));
        // Stopped is true for (1, 0) and false when both are 0.
        Assert.True(MovementPayloadRules.Stopped(1, 0));
        Assert.False(MovementPayloadRules.Stopped(0, 0));
    }

    [Fact]
    public void MufflingRanksFadesAndGivesBackALiveVolume()
    {
        // Eligibility fails with the fourth and fifth flags set, or with a distance of 1 instead
        // of 2.
        Assert.True(MufflingRules.Eligible(true, true, true, false, false, 2f));
        Assert.False(MufflingRules.Eligible(true, true, true, true, true, 5f));
        Assert.False(MufflingRules.Eligible(true, true, true, false, false, 1f));
        // Twelve slots at SourceLimit with a value of 1 give no index.
        Assert.Equal(2, MufflingRules.NearestIndex(new float[] { 4, 9, 16 }, 3, 10));
        Assert.Equal(-1, MufflingRules.NearestIndex(new float[12], MufflingRules.SourceLimit, 1));
        // Blend steps toward 1 or 0 by the given 0.1 and clamps, so 0.9 rises to 1 and 0.1 falls
        // to 0.
        Assert.Equal((1f, 0f), (MufflingRules.Blend(0.9f, true, 0.1f), MufflingRules.Blend(0.1f, false, 0.1f)));
        var volume = new MufflingRules.Volume();
        // Apply at full volume gives 0.76, and Restore returns the original 1 while the source
        // still holds 0.76. A volume changed to 0.5 elsewhere is kept as it is.
        float applied = volume.Apply(1f, 1f);
        Assert.Equal(0.76f, applied, 3);
        Assert.Equal(1f, volume.Restore(applied));
        volume.Apply(1f, 1f);
        Assert.Equal(0.5f, volume.Restore(0.5f));
    }

    [Fact]
    public void ZonesHoldLongerAfterDeathAndOnlyTheLatestEight()
    {
        var zones = new ZoneResidencyRules<int>();
        // A zone left by death still holds after 500 s while a normal zone does not. Eight newer
        // zones push zone 1 out.
        zones.Remember(1, 0, true);
        zones.Remember(2, 0, false);
        Assert.True(zones.Holds(1, 500));
        Assert.False(zones.Holds(2, 500));
        for (int zone = 10; zone < 18; zone++) zones.Remember(zone, 400 + zone, false);
        Assert.False(zones.Holds(1, 500));
        Assert.True(zones.Holds(10, 500));
    }
}

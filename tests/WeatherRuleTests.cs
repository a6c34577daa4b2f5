/*
 * Exercises the pure weather rules without a running game. It covers sync validation, packing,
 * start conditions, warning lead, stage timing, alert receipts, seasonal weights, HUD text,
 * heatwave and storm-strike checks. Every assertion feeds plain values in and reads the result
 * back, so each expected number here is a contract those rule classes must keep. Def looks up a
 * catalogued definition by id and unwraps it.
 */
using System.Collections.Generic;
using CyriBex.World;
using Xunit;

public class WeatherRuleTests
{
    static WeatherDef Def(string id) { return WeatherCatalog.Find(id).Value; }

    [Fact]
    public void ASyncedStateIsRefusedWhenItsIdsOrTimesCannotBeTrue()
    {
        // With now at 1000, an end 500 s away is accepted but one 700 s away is refused. W13
        // ending at 1100 is refused, as are a W27 warning at 1100, an end with no id and a NaN
        // clock.
        Assert.True(WeatherRules.ValidSync(new WeatherRules.State { Id = "W3", EndsAt = 1500 }, 1000));
        Assert.False(WeatherRules.ValidSync(new WeatherRules.State { Id = "W3", EndsAt = 1700 }, 1000));
        Assert.False(WeatherRules.ValidSync(new WeatherRules.State { Id = "W13", EndsAt = 1100 }, 1000));
        Assert.False(WeatherRules.ValidSync(new WeatherRules.State { WarnId = "W27", WarnAt = 1100 }, 1000));
        Assert.True(WeatherRules.ValidSync(new WeatherRules.State { WarnId = "W3", WarnAt = 2000, NextId = "W3", NextAt = 2000 }, 1000));
        Assert.False(WeatherRules.ValidSync(new WeatherRules.State { EndsAt = 1100 }, 1000));
        Assert.False(WeatherRules.ValidSync(default, double.NaN));
    }

    [Fact]
    public void APackedStateComesBackWithItsShiftAndWithoutUnknownIds()
    {
        // Every field, Shift included, must survive Pack then Unpack through the KnownId filter
        // for the equality below to hold.
        var state = new WeatherRules.State { Id = "W3", EndsAt = 1200.5, WarnId = "W17", WarnAt = 1500, NextId = "W17", NextAt = 1500, Shift = 3 };
        WeatherRules.State back = WeatherRules.Unpack(WeatherRules.Pack(state), WeatherRules.KnownId);
        Assert.Equal(state, back);
        // With no filter, the fifth bar-separated field is read back as Shift, and an empty middle
        // field is accepted.
        Assert.Equal(3, WeatherRules.Unpack("W1|500||0|3", null).Shift);
        // An id the filter rejects comes back null rather than failing the whole state.
        Assert.Null(WeatherRules.Unpack("W99|500", WeatherRules.KnownId).Id);
        var states = new Dictionary<int, WeatherRules.State> { [8] = state, [1] = default };
        // Per-biome states pack into one string. A "+" before a biome key makes the whole string
        // refuse to unpack.
        Assert.True(BiomeWeatherRules.TryUnpack(BiomeWeatherRules.Pack(states), out var unpacked));
        Assert.Equal(state, unpacked[8]);
        Assert.False(BiomeWeatherRules.TryUnpack("v2;+8=W3|1", out _));
        // The save reader keeps biome 8's current weather and end but drops the W40 warning
        // fields.
        Assert.True(BiomeWeatherRules.TryUnpackSave("v2;8=W3|1200|W40|1500", out var saved));
        Assert.Equal(new WeatherRules.State { Id = "W3", EndsAt = 1200 }, saved[8]);
    }

    [Fact]
    public void OnlyWeatherThatFitsTheBiomeTimeAndFightStarts()
    {
        // W1 may start in biome 1 at 0.5 with flags true, false, false, true. It is refused at 0.9
        // with the first two flags swapped, and refused in biome 64. W3 is refused once the third
        // flag is set, and W13 is refused in biome 64.
        Assert.True(WeatherRules.CanStart(Def("W1"), 1, 0.5f, true, false, false, true));
        Assert.False(WeatherRules.CanStart(Def("W1"), 1, 0.9f, false, true, false, true));
        Assert.False(WeatherRules.CanStart(Def("W1"), 64, 0.5f, true, false, false, true));
        Assert.False(WeatherRules.CanStart(Def("W3"), 1, 0.5f, true, false, true, true));
        Assert.False(WeatherRules.CanStart(Def("W13"), 64, 0.5f, true, false, false, true));
        // A roll of -1 picks W4, the last of the three candidates.
        Assert.Equal(Def("W4").Id, WeatherRules.Pick(new[] { Def("W1"), Def("W3"), Def("W4") }, -1)?.Id);
        // ClearInterval maps 10 to 90 and returns 60000 for 0.
        Assert.Equal(90f, WeatherRules.ClearInterval(10f));
        Assert.Equal(60000f, WeatherRules.ClearInterval(0f));
    }

    [Fact]
    public void AWarningRunsInItsLeadAndAComingSquallTakesTheCoast()
    {
        var state = new WeatherRules.State { WarnId = "W3", WarnAt = 1000 };
        // The warning opens 180 s before WarnAt (820 = 1000 − 180) and closes at WarnAt itself.
        Assert.False(WeatherRules.WarningActive(state, 819));
        Assert.True(WeatherRules.WarningActive(state, 820));
        Assert.False(WeatherRules.WarningActive(state, 1000));
        // Once a current weather is set, here with a lowercase id, the warning no longer shows at
        // 900.
        state.Id = "w3"; state.EndsAt = 1600;
        Assert.False(WeatherRules.WarningActive(state, 900));
        var land = new WeatherRules.State { Id = "W27", EndsAt = 700, NextId = "W6", NextAt = 1200 };
        var ocean = new WeatherRules.State { NextId = "W38", NextAt = 900 };
        // At the coast the land's current weather is kept, and the ocean's next weather wins when
        // it comes sooner (900 before 1200). With the ocean's next at 1300, the land's W6 stays.
        WeatherRules.State coast = WeatherRules.AtCoast(land, ocean, 500);
        Assert.Equal(("W27", "W38", 900d), (coast.Id, coast.NextId, coast.NextAt));
        Assert.Equal("W6", WeatherRules.AtCoast(land, new WeatherRules.State { NextId = "W38", NextAt = 1300 }, 500).NextId);
    }

    [Fact]
    public void AWeatherBuildsHoldsAndClearsByAQuarterOfItsLength()
    {
        double end = 1000 + Def("W3").DurationSec;
        var state = new WeatherRules.State { Id = "W3", EndsAt = end };
        // Start is end minus DurationSec, which is 1000. Before the start the stage is None and
        // 1000 is the next change. Building then runs to 1060, Full holds until end − 60, and
        // Clearing lasts until end.
        Assert.Equal((WeatherStage.None, 1000d), WeatherStageRules.Resolve(state, 999));
        Assert.Equal((WeatherStage.Building, 1060d), WeatherStageRules.Resolve(state, 1000));
        Assert.Equal((WeatherStage.Full, end - 60), WeatherStageRules.Resolve(state, 1060));
        Assert.Equal((WeatherStage.Clearing, end), WeatherStageRules.Resolve(state, end - 60));
        Assert.Equal(WeatherStage.None, WeatherStageRules.Resolve(state, end).Stage);
        // An endless weather is Full from its start and reports no next change.
        Assert.Equal((WeatherStage.Full, double.PositiveInfinity), WeatherStageRules.Resolve(new WeatherRules.State { Id = "W13", EndsAt = double.PositiveInfinity }, 0));
    }

    [Fact]
    public void AnAlertIsTakenOncePerWorldAndOccurrence()
    {
        // With both a warning and a running weather, the alert names the W17 warning as
        // approaching. Without a warning it is Begun, and StartsAt is end minus W3's duration.
        // With the last flag false, no alert is chosen.
        var warned = WeatherAlertRules.Select(new WeatherRules.State { Id = "W3", EndsAt = 1300, WarnId = "W17", WarnAt = 1100 }, 1, 1000, true);
        Assert.Equal((WeatherAlertKind.Approaching, "W17"), (warned.Kind, warned.Id));
        var begun = WeatherAlertRules.Select(new WeatherRules.State { Id = "W3", EndsAt = 1300 }, 1, 1000, true);
        Assert.Equal((WeatherAlertKind.Begun, 1300d - Def("W3").DurationSec), (begun.Kind, begun.StartsAt));
        Assert.Equal(WeatherAlertKind.None, WeatherAlertRules.Select(new WeatherRules.State { Id = "W3", EndsAt = 1300 }, 1, 1000, false).Kind);
        // TryTake keys receipts by world and occurrence. The warned alert is taken once in world 1
        // and again in world 2. The begun alert at 1200 is still taken despite the seeded Begun
        // key, leaving three receipts.
        var receipts = new Dictionary<string, string> { ["cyribex.world.weather-alert.12.W3.1.Begun"] = "1" };
        Assert.True(WeatherAlertRules.TryTake(receipts, 1, warned, 1000));
        Assert.False(WeatherAlertRules.TryTake(receipts, 1, warned, 1000));
        Assert.True(WeatherAlertRules.TryTake(receipts, 2, warned, 1000));
        Assert.True(WeatherAlertRules.TryTake(receipts, 1, begun, 1200));
        Assert.Equal(3, receipts.Count);
    }

    [Fact]
    public void SeasonsWeighTheWeatherPick()
    {
        // Winter weighs W1 at 0 and W3 at 0.75, and summer gives W30 a weight of 3.
        Assert.Equal(0f, WeatherSeasonRules.Weight("W1", Season.Winter));
        Assert.Equal(0.75f, WeatherSeasonRules.Weight("W3", Season.Winter));
        Assert.Equal(3f, WeatherSeasonRules.Weight("W30", Season.Summer));
        var candidates = new[] { Def("W1"), Def("W27") };
        // With W1 weighted 0 in winter, a roll of 0 picks W27. With the third argument false, W1
        // can still come back at 0.3. A roll of 1 picks nothing.
        Assert.Equal("W27", WeatherSeasonRules.Pick(candidates, Season.Winter, true, 0d)?.Id);
        Assert.Equal("W1", WeatherSeasonRules.Pick(candidates, Season.Winter, false, 0.3d)?.Id);
        Assert.Null(WeatherSeasonRules.Pick(candidates, Season.Winter, true, 1d));
    }

    [Fact]
    public void TheHudHidesARepeatedForecastAndCountsUpToWholeSeconds()
    {
        // The forecast is hidden for Clear then Clear Skies, and when it equals the third
        // argument. Rain then Hailstorm with null is shown.
        Assert.False(WeatherHudRules.ForecastShown("Clear", "Clear Skies", null));
        Assert.False(WeatherHudRules.ForecastShown("Rain", "Hailstorm", "Hailstorm"));
        Assert.True(WeatherHudRules.ForecastShown("Rain", "Hailstorm", null));
        // Clock rounds up: 3725.2 becomes 3726 s, which is 1 h 2 min 6 s, and 59.1 becomes 1:00.
        // NaN prints 0:00.
        Assert.Equal("1:02:06", WeatherHudRules.Clock(3725.2));
        Assert.Equal("1:00", WeatherHudRules.Clock(59.1));
        Assert.Equal("0:00", WeatherHudRules.Clock(double.NaN));
        // FormatRemaining also rounds up, so 61 s shows as 2 m, and an endless time shows a dash.
        // ShownId gives W13 for W1 in biome 64 and an empty string in biome 2.
        Assert.Equal("2 m", WeatherRules.FormatRemaining(61f));
        Assert.Equal("—", WeatherRules.FormatRemaining(float.PositiveInfinity));
        Assert.Equal("W13", WeatherRules.ShownId("W1", 64));
        Assert.Equal("", WeatherRules.ShownId("W1", 2));
    }

    [Fact]
    public void AHeatwaveHeatsOnlyTheExposedLocalPlayerButDoublesWetTimeEvenInShade()
    {
        // Hot needs the first two flags and no wet flag. When wet, ExtraWetTime adds as much again
        // as the 0.5 s elapsed. With the second flag false it adds nothing, and a false first flag
        // does not heat.
        Assert.True(HeatwaveRules.Evaluate("W1", true, true, false, false).Hot);
        HeatwaveRules.State wet = HeatwaveRules.Evaluate("W1", true, true, false, true);
        Assert.False(wet.Hot);
        Assert.Equal(0.5f, wet.ExtraWetTime(0.5f));
        Assert.Equal(0f, HeatwaveRules.Evaluate("W1", true, false, false, false).ExtraWetTime(0.5f));
        Assert.False(HeatwaveRules.Evaluate("W1", false, true, false, false).Hot);
    }

    [Fact]
    public void StormStrikesWarnThenHitOnlyTheUnshelteredNearby()
    {
        // Time 64 falls in slot 2. Its warning is open at 64 but not at 65, and its impact is open
        // at 66.9 but not at 67.
        long slot = StormStrikeRules.Slot(64);
        Assert.Equal(2, slot);
        Assert.True(StormStrikeRules.WarningOpen(slot, 64));
        Assert.False(StormStrikeRules.WarningOpen(slot, 65));
        Assert.True(StormStrikeRules.ImpactOpen(slot, 66.9));
        Assert.False(StormStrikeRules.ImpactOpen(slot, 67));
        Assert.Equal((-1, 0, -60f, 60f), StormStrikeRules.Cell(1, slot, -10, 10));
        // With the other arguments equal, the last one decides: 144 spares and 1000 does not.
        Assert.True(StormStrikeRules.Spares(false, false, 1000, false, 144));
        Assert.False(StormStrikeRules.Spares(false, false, 1000, false, 1000));
        // A distance of 25 against 1000 hits unless the fourth flag is set. A distance of 1000
        // against 400 hits only with the third flag.
        Assert.True(StormStrikeRules.Hits(1000, 25, false, false));
        Assert.False(StormStrikeRules.Hits(1000, 25, false, true));
        Assert.True(StormStrikeRules.Hits(400, 1000, true, false));
        Assert.False(StormStrikeRules.Hits(400, 1000, false, false));
        // Sleep adds elapsed world time to the base: 2 + (110 − 100) = 12. A clock that runs
        // backwards adds nothing.
        Assert.Equal(12.0, SleepWeatherRules.Advance(2, 100, 110));
        Assert.Equal(2.0, SleepWeatherRules.Advance(2, 110, 100));
        // A NaN value, or a second argument past the third, is invalid.
        Assert.False(SleepWeatherRules.Valid(double.NaN, 0, 10));
        Assert.False(SleepWeatherRules.Valid(0, 11, 10));
    }
}

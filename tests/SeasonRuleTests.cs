/*
 * Checks the pure season rules without a Host. These cover parsing modifier tables and item lists
 * with their problem reports, the cached list parse, when a season is announced, and loading,
 * validating and naming preset files.
 */
using System.Collections.Generic;
using CyriBex.World;
using Xunit;

public class SeasonRuleTests
{
    [Fact]
    public void ModifierTablesClampTheirNumbersAndReportWhatTheyDrop()
    {
        var problems = new List<string>();
        var whys = new List<string>();
        // Season names match regardless of case; each dropped entry goes into problems as written,
        // and its reason goes into whys at the same index.
        Dictionary<Season, float> read = SeasonModifierRules.Parse("winter=7, Spring=0, Fall=x, Monsoon=2, Summer", problems, whys);
        // 7 is cut to the ceiling of 5, and 0 is raised to the floor of 0.1.
        Assert.Equal((5f, 0.1f), (read[Season.Winter], read[Season.Spring]));
        Assert.Equal(new[] { "Fall=x", "Monsoon=2", "Summer" }, problems);
        Assert.Equal(new[] { "\"x\" is not a number", "\"Monsoon\" is not a season", "needs Season=number" }, whys);
        Assert.Equal(1f, SeasonModifierRules.Clamp(float.NaN));
        // Summer was dropped, so its multiplier falls back to 1, the same value Clamp gives NaN.
        Assert.Equal(1f, SeasonModifierRules.Multiplier(read, Season.Summer));
        // 3*0.5=1.5 becomes 2 and 1*0.3 becomes 1, so these nonzero amounts keep at least one,
        // while 0 stays 0.
        Assert.Equal((2, 1, 0), (SeasonModifierRules.Amount(3, 0.5f), SeasonModifierRules.Amount(1, 0.3f), SeasonModifierRules.Amount(0, 2f)));
        Assert.Equal((0f, 5f, 3f), (SeasonModifierRules.FuelAfter(4f, 1f, 2f), SeasonModifierRules.FuelAfter(4f, 5f, 2f), SeasonModifierRules.FuelAfter(4f, 3f, 1f)));
        var terms = new Dictionary<string, float>();
        Assert.Null(SeasonModifierRules.ActiveWeatherTerms(false, true, terms, terms));
        Assert.Null(SeasonModifierRules.ActiveWeatherTerms(true, true, null, terms));
    }

    [Fact]
    public void SeasonListsReadPricesAndRemovalsAndDropBadNames()
    {
        var problems = new List<string>();
        var whys = new List<string>();
        Dictionary<Season, List<SeasonListRules.Entry>> read = SeasonListRules.Parse("Winter=Mead|Lantern:250|-Helmet|Axe:0|Bow:x|-, Winter=Mead, Dusk=Mead, Fall", problems, whys);
        List<SeasonListRules.Entry> winter = read[Season.Winter];
        // An entry without a price gets 100, a minus marks a removal, and a second Winter group is
        // appended to the first, so Mead appears twice.
        Assert.Equal(new[] { ("Mead", 100, false), ("Lantern", 250, false), ("Helmet", 100, true), ("Mead", 100, false) },
            winter.ConvertAll(e => (e.Name, e.Price, e.Removed)));
        // Axe:0, Bow:x and the bare minus are dropped in that order, before the bad season and the
        // group without an equals sign.
        Assert.Equal(new[] { "needs a name and a price of 1 or more", "the price is not a whole number", "a name must follow the minus", "\"Dusk\" is not a season", "needs Season=name" }, whys);
        // Each dropped entry is quoted, with its reason in parentheses when one exists, and the
        // entries are joined by semicolons.
        Assert.Equal("season list \"L\" dropped \"a\" (x); \"b\"", SeasonListNotice.Line("L", new[] { "a", "b" }, new[] { "x" }));
        Assert.Null(SeasonListNotice.Line("L", new string[0], null));

        int parses = 0;
        var cache = new SeasonListCache<Dictionary<Season, List<SeasonListRules.Entry>>>();
        var warned = new List<string>();
        // Two reads of the same text parse once; Reset forces a new parse, and each parse warns
        // once about the Fall entry.
        for (int i = 0; i < 2; i++) cache.Get("Fall", "L", (t, p, w) => { parses++; return SeasonListRules.Parse(t, p, w); }, warned.Add);
        cache.Reset();
        cache.Get("Fall", "L", (t, p, w) => { parses++; return SeasonListRules.Parse(t, p, w); }, warned.Add);
        Assert.Equal((2, 2), (parses, warned.Count));
    }

    [Fact]
    public void ASeasonIsAnnouncedOnlyAtTheDawnOfItsFirstDay()
    {
        var notice = new SeasonNoticeRules();
        Assert.False(notice.Observe(Season.Spring, 5, 5, true, true));
        Assert.False(notice.Observe(Season.Summer, 11, 1, false, true));
        // Announced on the season's first day with the dawn flag set; asking again on that day
        // gives false.
        Assert.True(notice.Observe(Season.Summer, 11, 1, true, true));
        Assert.False(notice.Observe(Season.Summer, 11, 1, true, true));
        Assert.False(notice.Observe(Season.Fall, 22, 2, true, true));
        Assert.False(notice.Observe(Season.Winter, 31, 1, false, true));
        // Day 31 passed without the dawn flag, and day 32 is not a first day, so this winter is
        // never announced.
        Assert.False(notice.Observe(Season.Winter, 32, 2, true, true));
        Assert.False(notice.Observe(Season.Spring, 41, 1, true, false));
        Assert.False(notice.Observe(Season.Summer, 51, 1, true, true));
    }

    [Fact]
    public void APresetFileIsCheckedAndMatchedByName()
    {
        Assert.True(SeasonPresetRules.TryLoadLocal("{\"Days\":[2,2,2,2]}", "mine", out SeasonPreset preset, out string packed, out _));
        Assert.Equal("mine", preset.Name);
        Assert.Equal(new[] { 2, 2, 2, 2 }, SeasonPresetRules.Lengths(preset, 10));
        Assert.True(SeasonPresetRules.TryUnpack(packed, out _, out _));
        Assert.Equal(new[] { 10, 10, 10, 10 }, SeasonPresetRules.Lengths(null, 10));
        Assert.False(SeasonPresetRules.TryUnpack("{", out _, out string error));
        Assert.StartsWith("is not valid JSON", error);
        Assert.False(SeasonPresetRules.TryUnpack("{\"Days\":[1,0,1,1]}", out _, out error));
        Assert.Equal("needs four season lengths of at least one day", error);
        Assert.False(SeasonPresetRules.TryUnpack("{\"Fuel\":[1,1,-1,1]}", out _, out _));
        Assert.False(SeasonPresetRules.TryUnpack("{\"Grass\":[1]}", out _, out _));
        Assert.False(SeasonPresetRules.TryUnpack("null", out _, out error));
        Assert.Equal("is empty", error);
        // The name is trimmed, an exact-case file wins over a case-insensitive match, and the
        // case-insensitive match is used when no exact one exists.
        Assert.Equal(("Short", "short"), (SeasonPresetRules.ResolveFileName(" Short", new[] { "short", "Short" }), SeasonPresetRules.ResolveFileName("SHORT", new[] { "short" })));
        Assert.Null(SeasonPresetRules.ResolveFileName("x", new[] { "short" }));
        // The 65536-byte limit is inclusive, and an empty file is refused.
        Assert.Equal((false, true, false), (SeasonPresetRules.FileSizeOk(0), SeasonPresetRules.FileSizeOk(65536), SeasonPresetRules.FileSizeOk(65537)));
    }
}

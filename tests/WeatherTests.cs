using System.Linq;
using CyriBex.Core;
using CyriBex.World;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class WeatherTests
{
    readonly ITestOutputHelper _out;
    public WeatherTests(ITestOutputHelper o) { _out = o; }

    [Fact]
    public void Probe()
    {
        using var host = new Host();
        host.Advance(600);
        _out.WriteLine(Weather.DebugVerb("W3"));
        Frames.Tick(0.5f); _out.WriteLine("after tick: " + Weather.StateFor(1).Id + " " + Weather.Describe());
        _out.WriteLine("keys: " + string.Join(" ; ", ZoneSystem.instance.m_globalKeysValues.Select(k => k.Key + "=" + k.Value)));
        for (int i = 0; i < 6; i++) { host.Advance(10); var st = Weather.State; _out.WriteLine(Weather.Describe() + $" now={Weather.Now()} id={st.Id} ends={st.EndsAt} next={st.NextId}@{st.NextAt} biome={(int)host.Player.GetCurrentBiome()}"); }
        _out.WriteLine(Weather.Describe());
        var d = WeatherDisplay.Read();
        _out.WriteLine($"id={d.Id} name={d.Name} warn={d.WarnName} has={d.HasWarning} env={d.Environment}");
        _out.WriteLine("msgs: " + string.Join(" | ", MessageHud.Shown));
        _out.WriteLine("side: " + HudMapSide.Showing + " " + string.Join(" | ", HudMapSide.Lines));
        _out.WriteLine("hits: " + host.Player.Hits.Count + " health " + host.Player.GetHealth());
        _out.WriteLine("log: " + string.Join("\n", MwLog.Lines.TakeLast(10)));
    }
}

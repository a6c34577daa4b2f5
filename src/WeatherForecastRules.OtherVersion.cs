namespace CyriBex.World;

public static class WeatherForecastRules
{

    public static string BackgroundEnvironment(int biome)
    {
        // Only biome 64 has a background environment. Every other biome gets null.
        return biome == 64 ? W13Environment : null;
    }

    /// <summary>While a weather is active: wait. Once it has ended: plan the next. While the
    /// planned one is still ahead: wait. Then start it.</summary>
    public static WeatherStep Step(WeatherRules.State state, double now)
    {
        // The checks run in this order. An active weather waits; a finished one is replaced by a
        // plan; a future plan waits; a due plan starts.
        if (WeatherRules.Active(state, now)) return WeatherStep.Wait;
        if (!string.IsNullOrEmpty(state.Id)) return WeatherStep.Plan;
        if (state.NextAt > now) return WeatherStep.Wait;
        if (!string.IsNullOrEmpty(state.NextId)) return WeatherStep.Start;
        return WeatherStep.Plan;
    }

    /// <summary>Declares the next pick, with a warning when it is severe.</summary>
    public static WeatherRules.State Plan(WeatherDef? next, double at)
    {
        // A fresh state, so Id and EndsAt reset and the finished weather is cleared. With no next
        // pick, NextId is empty, and Step plans again once the time comes.
        return new WeatherRules.State
        {
            NextId = next?.Id ?? "", NextAt = at,
            WarnId = next?.IsSevere == true ? next.Value.Id : "",
            WarnAt = next?.IsSevere == true ? at : 0,
        };
    }

    /// <summary>Starts a weather now, running until its end time.</summary>
    public static WeatherRules.State Start(WeatherDef def, double now)
    {
        // NextAt matches EndsAt with no NextId, so Step returns Plan once the weather ends.
        return new WeatherRules.State
        {
            Id = def.Id,
            EndsAt = WeatherRules.EndTime(now, def),
            NextAt = WeatherRules.EndTime(now, def),
        };
    }
}

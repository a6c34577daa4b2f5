/*
 * Visibility and text rules for the season HUD line. They take plain values rather than game
 * objects. TextLine names the season, using a pinned season ahead of the computed one, and adds
 * either a day-of-season count or a timer formatted by SeasonRules.FormatTimer.
 */
using System;

namespace CyriBex.World
{
    public static class SeasonStatusRules
    {
        public static bool Shows(bool enabled, bool minimapText, bool inWorld)
        {
            return enabled && minimapText && inWorld;
        }

        public static string SeasonName(Season season, Func<string, string, string> localize)
        {
            // Any value that is not Spring, Summer or Fall is named Winter.
            return season == Season.Spring ? localize("mw_season_spring", "Spring")
                : season == Season.Summer ? localize("mw_season_summer", "Summer")
                : season == Season.Fall ? localize("mw_season_fall", "Fall")
                : localize("mw_season_winter", "Winter");
        }

        public static string TextLine(
            SeasonClock.Info info, Season? pin, bool holding, SeasonRules.Timer timer,
            double dayFraction, double dayLength, Func<string, string, string> localize = null)
        {
            // With no localizer the enum name is used as it stands, for example "Summer".
            string season = localize == null
                ? (pin ?? info.Season).ToString() : SeasonName(pin ?? info.Season, localize);
            // The "day $1 of $2" form is used only for the DayOfSeason timer when no season is
            // pinned; a pin sends every timer choice to FormatTimer with its pinned flag set. For
            // example, Day 3 and Length 10 give "day 3 of 10".
            string time = timer == SeasonRules.Timer.DayOfSeason && pin == null
                ? (localize == null ? "day $1 of $2" : localize("mw_season_day", "day $1 of $2"))
                .Replace("$1", info.Day.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("$2", info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)) : SeasonRules.FormatTimer(
                timer, pin != null, holding, info, dayFraction, dayLength);
            // An empty timer text leaves the season name alone, with no trailing comma; otherwise
            // the result reads like "Summer, day 3 of 10".
            return string.IsNullOrEmpty(time) ? season : season + ", " + time;
        }
    }
}

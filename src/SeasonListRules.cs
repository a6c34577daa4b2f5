/*
 * Turns a comma-separated season table into per-season entry lists. Parse splits each part at its
 * first '=', resolves the season through SeasonClock.Parse, and hands each '|'-separated word to
 * Read. Every rejected part or word is reported through SeasonModifierRules.Problem. For example,
 * "Summer=boar:150|-wolf" gives Summer → boar at 150 kept, wolf at 100 removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.World;

// Season=name:price|other-name. A minus in front of a name removes it for that season, and
// prices are invariant whole numbers.
public static class SeasonListRules
{
    public const int DefaultPrice = 100;
    // No seasonal raid events or trader offers until the table names some.
    public const string DefaultRaidTemplate = "";
    public const string DefaultTraderTemplate = "";

    public readonly struct Entry
    {
        public readonly string Name;
        public readonly int Price;
        public readonly bool Removed;
        public Entry(string name, int price, bool removed)
        {
            Name = name;
            Price = price;
            Removed = removed;
        }
    }

    // The problem strings for the setting's log line, one per dropped entry, each stating its reason
    public static Dictionary<Season, List<Entry>> Parse(string text, List<string> problems, List<string> whys = null)
    {
        var result = new Dictionary<Season, List<Entry>>();
        if (string.IsNullOrEmpty(text)) return result;
        foreach (string raw in text.Split(','))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            int equals = part.IndexOf('=');
            if (equals < 0)
            {
                Problem(problems, whys, part, "needs Season=name");
                continue;
            }
            string season = part.Substring(0, equals).Trim();
            string names = part.Substring(equals + 1).Trim();
            if (season.Length == 0 || names.Length == 0)
            {
                Problem(problems, whys, part, "needs Season=name");
                continue;
            }

            // (Season)(-1) is passed as the fallback, so a negative result is read as an unknown
            // season name.
            var season_ = SeasonClock.Parse(season, (Season)(-1));
            if ((int)season_ < 0)
            {
                Problem(problems, whys, part, "\"" + season + "\" is not a season");
                continue;
            }
            List<Entry> entries;
            // entries stays null until a word is accepted, so a season whose words are all
            // rejected never appears in the result.
            if (!result.TryGetValue(season_, out entries)) entries = null;

            // A second = part for the same season stacks onto the first instead of replacing it
            foreach (string word in names.Split('|'))
            {
                string name = word.Trim();
                if (name.Length == 0) continue;
                Entry entry;
                string why;
                if (!Read(name, out entry, out why))
                {
                    // Problems at word level report the single word, not the whole comma part.
                    Problem(problems, whys, name, why);
                    continue;
                }
                if (entries == null)
                {
                    entries = new List<Entry>();
                    result[season_] = entries;
                }
                entries.Add(entry);
            }
        }
        return result;
    }

    static bool Read(string word, out Entry entry, out string why)
    {
        why = null;
        // The minus check runs first, so in "-wolf:5" everything after the minus, colon included,
        // becomes the name of a removed entry; removed entries carry DefaultPrice.
        if (word.StartsWith("-", StringComparison.Ordinal))
        {
            string name = word.Substring(1).Trim();
            if (name.Length == 0)
            {
                entry = default;
                why = "a name must follow the minus";
                return false;
            }
            entry = new Entry(name, DefaultPrice, true);
            return true;
        }
        int price = DefaultPrice;
        int colon = word.IndexOf(':');
        if (colon >= 0)
        {
            int read;
            // NumberStyles.Integer accepts a sign and surrounding spaces. Text outside the int
            // range fails here as "not a whole number", while 0 and negatives get past this step
            // and are rejected below.
            if (!int.TryParse(word.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out read))
            {
                entry = default;
                why = "the price is not a whole number";
                return false;
            }
            string name = word.Substring(0, colon).Trim();
            if (name.Length == 0 || read < 1)
            {
                entry = default;
                why = "needs a name and a price of 1 or more";
                return false;
            }
            price = read;
            word = name;
        }
        entry = new Entry(word, price, false);
        return true;
    }

    static void Problem(List<string> problems, List<string> whys, string part, string why)
    {
        // Shares the modifier rules' helper so both parsers fill problems and whys the same way.
        SeasonModifierRules.Problem(problems, whys, part, why);
    }
}

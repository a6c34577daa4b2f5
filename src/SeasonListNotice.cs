/*
 * Builds one log line that names each dropped part, with its reason in brackets when whys has a
 * matching index; returns null when nothing was dropped.
 */
using System.Collections.Generic;

namespace CyriBex.World;

public static class SeasonListNotice
{
    public static string Line(string setting, IList<string> parts, IList<string> whys)
    {
        if (parts == null || parts.Count == 0) return null;
        string line = "season list \"" + setting + "\" dropped";
        for (int i = 0; i < parts.Count; i++)
        {
            line += (i == 0 ? " " : "; ") + "\"" + parts[i] + "\""
                + (whys != null && i < whys.Count ? " (" + whys[i] + ")" : "");
        }
        return line;
    }
}

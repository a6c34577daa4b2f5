/*
 * Keeps one parsed value keyed on the exact config text. It gives the parser fresh dropped-entry
 * lists and passes SeasonListNotice's line to warn when there is one.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World;

// Parsing once per distinct config text, and warning once about what that text dropped.
public sealed class SeasonListCache<T> where T : class
{
    string _text;
    T _value;
    /// <summary>
    /// Kept apart from _text so a null text can be cached too, because string.Equals(null, null) is
    /// true.
    /// </summary>
    bool _parsed;

    public T Get(string text, string setting, Func<string, List<string>, List<string>, T> parse, Action<string> warn)
    {
        if (_parsed && string.Equals(text, _text, StringComparison.Ordinal)) return _value;
        var parts = new List<string>();
        var whys = new List<string>();
        _value = parse(text, parts, whys);
        _text = text;
        _parsed = true;
        string warning = SeasonListNotice.Line(setting, parts, whys);
        if (warning != null && warn != null) warn(warning);
        return _value;
    }

    public void Reset()
    {
        _text = null;
        _value = default;
        _parsed = false;
    }
}

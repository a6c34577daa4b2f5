namespace CyriBex.World
{
    /// <summary>Cold effect of the displayed weather.</summary>
    public static class ColdRules
    {
        public enum Kind { None = 0, Soften = 1, ForceCold = 2, FreezeAtNight = 3, Freeze = 4 }

        /// <summary>Cut lines over an effective ColdMult.</summary>
        public static Kind FromMult(float coldMult)
        {
            // 0.99 to 1.01 is a dead band meaning None. Example: 0.5 gives Soften, 1.0 None, 1.2
            // ForceCold, 1.5 FreezeAtNight, 3 Freeze. NaN fails every test and gives None.
            if (coldMult < 0.99f) return Kind.Soften;
            if (coldMult >= 2.5f) return Kind.Freeze;
            if (coldMult >= 1.5f) return Kind.FreezeAtNight;
            if (coldMult > 1.01f) return Kind.ForceCold;
            return Kind.None;
        }

        public static int ShiftAfter(WeatherRules.State state, double now, int biome)
        {
            // An inactive state passes an empty ID, with effects always on. The kind is returned
            // as its int value.
            return (int)ForDisplayed(WeatherRules.Active(state, now) ? state.Id : "", biome, true);
        }

        /// <summary>Kind of the displayed ID; an unknown ID or disabled effects mean None.</summary>
        public static Kind ForDisplayed(string activeId, int biome, bool effectsOn)
        {
            if (!effectsOn) return Kind.None;
            WeatherDef def;
            if (!WeatherCatalog.TryGet(WeatherRules.Displayed(true, activeId, biome), out def)) return Kind.None;
            return FromMult(def.ColdMult);
        }

        /// <summary>Host side of the result. A plain server keeps Valheim's own calculation; an unknown host
        /// kind counts as None.</summary>
        public static void ApplyHost(int hostKind, bool nativeCold, bool nativeFreezing,
                                     bool seasonCold, bool seasonFreezing, bool night, bool outdoors,
                                     bool plainServer, out bool cold, out bool freezing)
        {
            if (plainServer) { cold = nativeCold; freezing = nativeFreezing; return; }
            // Any value outside 1 to 4, including 0, becomes None.
            Kind kind = hostKind == (int)Kind.Soften || hostKind == (int)Kind.ForceCold ||
                        hostKind == (int)Kind.FreezeAtNight || hostKind == (int)Kind.Freeze
                      ? (Kind)hostKind : Kind.None;
            Apply(nativeCold, nativeFreezing, seasonCold, seasonFreezing, night, kind, outdoors, out cold, out freezing);
        }

        /// <summary>Indoors the native answer stands unchanged; outdoors season cold and freezing add to it,
        /// then the kind is applied.</summary>
        public static void Apply(bool nativeCold, bool nativeFreezing, bool seasonCold, bool seasonFreezing,
                                 bool night, Kind hostKind, bool outdoors, out bool cold, out bool freezing)
        {
            // Indoors ignores both season and kind.
            if (!outdoors) { cold = nativeCold; freezing = nativeFreezing; return; }
            cold = nativeCold || seasonCold;
            freezing = nativeFreezing || seasonFreezing;
            // None keeps the combined native and season result.
            switch (hostKind)
            {
                case Kind.Soften:
                    // Soften lowers by one step: freezing becomes plain cold, and plain cold
                    // becomes no cold.
                    if (freezing) { freezing = false; cold = true; }
                    else cold = false;
                    break;
                case Kind.ForceCold:
                    cold = true;
                    break;
                case Kind.FreezeAtNight:
                    cold = true;
                    if (night) freezing = true;
                    break;
                case Kind.Freeze:
                    cold = true;
                    freezing = true;
                    break;
            }
        }
    }
}

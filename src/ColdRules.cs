/*
 * Maps weather to a cold effect and combines it with the game's own cold and freezing flags.
 * FromMult sorts a weather's ColdMult into a Kind. ShiftAfter and ForDisplayed find that kind for
 * the active or displayed weather. ApplyHost and Apply turn a received kind, plus native and
 * season flags, into the final cold and freezing outputs.
 */
namespace CyriBex.World
{
    public static class ColdRules
    {
        /// <summary>
        /// Host-owned outdoor temperature effect. None leaves Valheim
        /// native; Soften lowers freezing to cold and otherwise clears
        /// cold; ForceCold forces cold; FreezeAtNight forces cold and adds
        /// freezing at night; Freeze forces both.
        /// </summary>
        public enum Kind
        {
            None,
            Soften,
            ForceCold,
            FreezeAtNight,
            Freeze
        }

        public static Kind FromMult(float coldMult)
        {
            // Thresholds: below 0.99 is Soften, 0.99 to 1.01 is None, above 1.01 is ForceCold,
            // from 1.5 is FreezeAtNight and from 2.5 is Freeze. For example, 1.2 gives ForceCold
            // and 1.0 gives None.
            if (coldMult < 0.99f) return Kind.Soften;
            if (coldMult >= 2.5f) return Kind.Freeze;
            if (coldMult >= 1.5f) return Kind.FreezeAtNight;
            return coldMult > 1.01f ? Kind.ForceCold : Kind.None;
        }

        /// <summary>The cold kind, as a number, for the weather active at
        /// the given time.</summary>
        public static int ShiftAfter(WeatherRules.State state, double now,
            int biome)
        {
            // When the state is not active at now, an empty id is passed, so the kind is whatever
            // Displayed gives for no active weather in that biome.
            return (int)ForDisplayed(
                WeatherRules.Active(state, now) ? state.Id : "", biome, true);
        }

        public static Kind ForDisplayed(string activeId, int biome,
            bool effectsOn)
        {
            if (!effectsOn) return Kind.None; // host effect off
            WeatherDef d;
            return WeatherCatalog.TryGet(
                WeatherRules.Displayed(
                    true, activeId, biome), out d)
                ? FromMult(d.ColdMult) : Kind.None;
        }

        /// <summary>Plain servers keep Valheim's local temperature
        /// state intact.</summary>
        public static void ApplyHost(int hostKind,
            bool nativeCold, bool nativeFreezing,
            bool seasonCold, bool seasonFreezing,
            bool night, bool outdoors, bool plainServer,
            out bool cold, out bool freezing)
        {
            if (plainServer)
            {
                cold = nativeCold; freezing = nativeFreezing; return;
            }
            // A newer host can put a kind on the wire before this client
            // learns it. Unknown kinds have no client effect, not a silent
            // soften or freeze.
            Kind match = hostKind == (int)Kind.Soften
                || hostKind == (int)Kind.ForceCold
                || hostKind == (int)Kind.FreezeAtNight
                || hostKind == (int)Kind.Freeze
                ? (Kind)hostKind : Kind.None;
            Apply(nativeCold, nativeFreezing, seasonCold,
                seasonFreezing, night, match, outdoors,
                out cold, out freezing);
        }

        public static void Apply(bool nativeCold, bool nativeFreezing,
            bool seasonCold, bool seasonFreezing, bool night,
            Kind hostKind, bool outdoors, out bool cold, out bool freezing)
        {
            // Indoors, the native flags pass through unchanged, and season and host kind are
            // ignored.
            if (!outdoors)
            {
                cold = nativeCold; freezing = nativeFreezing; return;
            }
            cold = nativeCold || seasonCold;
            freezing = nativeFreezing || seasonFreezing;
            // None leaves the combined native and season flags as they are.
            switch (hostKind)
            {
                case Kind.Soften:
                    // Soften steps down one level: freezing becomes cold, and cold alone is
                    // cleared. For example, cold without freezing gives cold false, while freezing
                    // gives cold true and freezing false.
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
                    cold = true; freezing = true;
                    break;
            }
        }
    }
}

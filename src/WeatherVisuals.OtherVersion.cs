/*
 * Weather looks are built here and kept in step with the game's environment switching. A postfix
 * on EnvMan.UpdateEnvironment receives a prefix snapshot of the current and next environment. It
 * tracks the latest native environment as the base and recomputes the wanted look when the weather
 * or the player's biome changes. It then builds or reuses a clone of a native donor environment
 * and either queues it or cancels a queued one. Clones live in the EnvMan's own environment list
 * and are cached per EnvMan; Release strips them out again, and the caches are dropped when that
 * EnvMan is destroyed. Queuing happens only inside the game's update.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// Weather looks: the active weather's recipe is cloned from a native
    /// environment, tinted and queued through the game's own environment
    /// switching, and handed back to the game when no look is wanted.
    public static class WeatherVisuals
    {
        static Harmony _harmony;
        /// <summary>
        /// The EnvMan whose m_environments list holds the clones and for which Clones and Looks
        /// were filled; if Clone sees a different EnvMan, it drops both caches.
        /// </summary>
        static EnvMan _builtFor;
        static string _wanted;
        /// <summary>
        /// The local player's biome at the last Recompute; when AfterUpdate sees a different biome,
        /// it runs Recompute again.
        /// </summary>
        static Heightmap.Biome _biome;
        /// <summary>
        /// The latest native environment the game picked or queued. Our looks never become the
        /// base, and TakeRules reads the biome-side flags from it.
        /// </summary>
        static EnvSetup _base;
        static bool _baseRegional;
        static EnvSetup _logged;
        /// <summary>
        /// The single amplified heat-haze copy and its private material, both destroyed by
        /// ReleaseHeatShimmer.
        /// </summary>
        static GameObject _heatShimmer;
        static Material _heatShimmerMaterial;

        /// <summary>
        /// The Ledger callback undoes the subscription and calls Release, which removes clones from
        /// the live EnvMan only when it is the one they were built for.
        /// </summary>
        public static void Init()
        {
            _harmony = new Harmony("miteren.cyribex.world.weather.visuals");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world weather visuals");
            Weather.Changed += MarkDirty;
            Ledger.Add("world weather visuals state", () =>
            {
                Weather.Changed -= MarkDirty;
                Release(EnvMan.instance);
            });
        }

        /// <summary>
        /// Starts true so the first AfterUpdate computes the wanted look even before any weather
        /// change.
        /// </summary>
        static bool _dirty = true;

        /// <summary>
        /// Runs on Weather.Changed. Without an EnvMan it only sets the flag and AfterUpdate
        /// recomputes later. With one it recomputes at once, so a look that is no longer wanted is
        /// handed back right away.
        /// </summary>
        static void MarkDirty()
        {
            _dirty = true;
            var env = EnvMan.instance;
            if (env == null) return;
            Recompute();
            // No look wanted any more: let the game pick away from ours.
            if (_wanted == null) LetGameRepick(env);
        }

        // The environment name the current weather asks for, or null.
        internal static string Wanted => _wanted;

        // True while the base environment is one of the game's regional
        // overrides; looks stand down then.
        internal static bool RegionalOverride => _baseRegional;

        /// <summary>
        /// Clears the dirty flag and takes the wanted environment name from the weather shown to
        /// the local player. Nothing is wanted when there is no local player (the biome is then
        /// None) or when the shown weather has no recipe.
        /// </summary>
        static void Recompute()
        {
            _dirty = false;
            var player = Player.m_localPlayer;
            _biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.None;
            WeatherDef? shown = player != null ? Weather.DisplayDef(player) : default(WeatherDef?);
            WeatherVisualRules.Recipe recipe;
            _wanted = shown.HasValue
                && WeatherVisualRules.TryGet(shown.Value.Id, out recipe) ? recipe.EnvName : null;
        }

        // If one of our looks is current or queued, expire the period so the
        // game picks its own environment again.
        static void LetGameRepick(EnvMan env)
        {
            var pick = env.m_currentEnv;
            var next = env.m_nextEnv;
            bool ours = (pick != null && WeatherVisualRules.IsOurs(pick.m_name))
                || (next != null && WeatherVisualRules.IsOurs(next.m_name));
            // A negative period makes AfterUpdate return before queuing, so the game's own pick is
            // not overridden in the same window.
            if (ours) env.m_environmentPeriod = -1;
        }

        // Removes our clones from the game's list and forgets all state.
        static void Release(EnvMan env)
        {
            // The game's list is edited only when env is the EnvMan the clones were added to. In
            // every case the caches, the shimmer and the tracked state are dropped, and _dirty is
            // set so the next update starts over.
            if (env != null && env == _builtFor)
            {
                LetGameRepick(env);
                env.m_environments.RemoveAll(e => e != null && WeatherVisualRules.IsOurs(e.m_name));
            }
            Clones.Clear();
            Looks.Clear();
            ReleaseHeatShimmer();
            _builtFor = null;
            _wanted = null;
            _base = null;
            _baseRegional = false;
            _logged = null;
            _dirty = true;
        }

        // One clone per look, memoised. The cache belongs to one EnvMan and
        // is cleared when another one appears.
        static readonly Dictionary<string, EnvSetup> Clones = new Dictionary<string, EnvSetup>(StringComparer.Ordinal);
        /// <summary>
        /// Per-look bookkeeping keyed by the clone object; TakeRules only changes the flags of
        /// clones found here.
        /// </summary>
        static readonly Dictionary<EnvSetup, LookData> Looks = new Dictionary<EnvSetup, LookData>();

        /// <summary>
        /// Switching to a new EnvMan discards the old caches and shimmer before any lookup, so a
        /// clone is never reused across EnvMans. A cached null means an earlier build failed, and
        /// it is returned as is without retrying.
        /// </summary>
        static EnvSetup Clone(EnvMan env, string name)
        {
            if (env != _builtFor) { Clones.Clear(); Looks.Clear(); ReleaseHeatShimmer(); _builtFor = env; }
            EnvSetup made;
            return Clones.TryGetValue(name, out made) ? made : Make(env, name);
        }

        static EnvSetup Make(EnvMan env, string name)
        {
            // The name is reserved as null first, so a failed build below stays memoised and is
            // not retried on every update until the caches are cleared.
            Clones[name] = null;
            WeatherVisualRules.Recipe r;
            // The fixed prefix length is cut from the look name, and the rest is used as the
            // recipe key.
            if (!WeatherVisualRules.TryGet(name.Substring("CyriBex_".Length), out r)) return null;
            // Missing candidates only feed the note; PickSource decides which present candidate is
            // used.
            var missing = new List<string>();
            foreach (var candidate in r.Sources)
                if (env.GetEnv(candidate) == null) missing.Add(candidate);
            var sourceName = WeatherVisualRules.PickSource(r, candidate => env.GetEnv(candidate) != null);
            if (sourceName == null)
            {
                MwLog.WarnOnce("weathervis." + r.Id, "Weather look " + r.Id + ": no native source found; the game's weather stays.");
                return null;
            }
            var source = env.GetEnv(sourceName);
            // dropped counts the gameplay-carrying objects removed, and adds is the per-add note
            // string.
            EnvSetup made = Build(env, source, r, out var dropped, out var adds);
            // Last one wins, in the clone dictionary above and here.
            env.m_environments.RemoveAll(e => e != null && e.m_name == made.m_name);
            env.m_environments.Add(made);
            Clones[name] = made;
            // Donor keeps the source's gameplay flags for CombineState to merge with the biome's
            // flags later; Note only summarises the build.
            Looks[made] = new LookData
            {
                Recipe = r,
                Donor = StateOf(source),
                Note = "weather look " + r.Id + " donor=" + sourceName
                    + " missing=" + (missing.Count == 0 ? "-" : string.Join(",", missing.ToArray()))
                    + " dropped=" + dropped + " adds=" + adds
                    + " aurora=" + made.m_auroraIntensityNight.ToString("0.00")
            };
            return made;
        }

        static EnvSetup Build(EnvMan env, EnvSetup src, WeatherVisualRules.Recipe r, out int dropped, out string adds)
        {
            // The copy is renamed to the look name and marked non-default.
            var e = src.Clone();
            e.m_name = r.EnvName;
            e.m_default = false;

            bool outsideOnly;
            // Gameplay-carrying particle systems are removed first, then the recipe's added
            // systems are appended; dropped accumulates across both steps.
            e.m_psystems = WithAdds(env, KeepVisual(src.m_psystems, out dropped),
                r, ref dropped, out adds, out outsideOnly);
            // Outside-only is only ever switched on here, never off, so a donor that is already
            // outside-only stays so.
            if (outsideOnly) e.m_psystemsOutsideOnly = true;
            // The environment object is dropped whole if any part of it carries gameplay.
            if (e.m_envObject != null && CarriesGameplay(e.m_envObject)) { dropped++; e.m_envObject = null; }

            // A fog value of zero or below keeps the donor's fog densities.
            if (r.Fog > 0f)
            {
                e.m_fogDensityDay = r.Fog; e.m_fogDensityMorning = r.Fog;
                e.m_fogDensityEvening = r.Fog; e.m_fogDensityNight = r.Fog;
            }

            // Tinting needs a non-negative tint and a positive mix. With mix 0.4, fog colours move
            // 40% toward the tint, night fog moves toward the tint scaled by 0.35, sun colours
            // move 20% and day ambient 12%.
            if (r.Tint >= 0 && r.Mix > 0f)
            {
                Color c = new Color(WeatherVisualRules.R01(r.Tint), WeatherVisualRules.G01(r.Tint), WeatherVisualRules.B01(r.Tint), 1f);
                float m = r.Mix;
                e.m_fogColorDay = Color.Lerp(e.m_fogColorDay, c, m);
                e.m_fogColorMorning = Color.Lerp(e.m_fogColorMorning, c, m);
                e.m_fogColorEvening = Color.Lerp(e.m_fogColorEvening, c, m);
                e.m_fogColorNight = Color.Lerp(e.m_fogColorNight, c * 0.35f, m);
                e.m_fogColorSunDay = Color.Lerp(e.m_fogColorSunDay, c, m);
                e.m_fogColorSunMorning = Color.Lerp(e.m_fogColorSunMorning, c, m);
                e.m_fogColorSunEvening = Color.Lerp(e.m_fogColorSunEvening, c, m);

                // Sun and ambient take a softer share of the tint than the fog.
                float sky = m * 0.5f;
                e.m_sunColorDay = Color.Lerp(e.m_sunColorDay, c, sky);
                e.m_sunColorMorning = Color.Lerp(e.m_sunColorMorning, c, sky);
                e.m_sunColorEvening = Color.Lerp(e.m_sunColorEvening, c, sky);
                e.m_ambColorDay = Color.Lerp(e.m_ambColorDay, c, sky * 0.6f);
            }

            // A light factor of 1 keeps the donor's daylight; 0.5 halves it.
            e.m_lightIntensityDay *= r.Light;

            float ausNight, ausMorn, ausEve;
            // The rules derive the aurora levels from the donor's values, and they are written
            // back; the night level also appears in the look's note.
            WeatherVisualRules.AuroraLevels(r, e.m_auroraIntensityNight, e.m_auroraIntensityMorning,
                e.m_auroraIntensityEvening, out ausNight, out ausMorn, out ausEve);
            e.m_auroraIntensityNight = ausNight;
            e.m_auroraIntensityMorning = ausMorn;
            e.m_auroraIntensityEvening = ausEve;
            // The wind range is likewise derived from the donor's minimum and maximum and replaces
            // them.
            WeatherVisualRules.Wind(r, e.m_windMin, e.m_windMax, out var windLo, out var windHi);
            e.m_windMin = windLo;
            e.m_windMax = windHi;
            return e;
        }

        /// <summary>
        /// Null input stays null. Null entries are kept; only non-null systems that carry gameplay
        /// are removed and counted.
        /// </summary>
        static UnityEngine.GameObject[] KeepVisual(UnityEngine.GameObject[] systems, out int dropped)
        {
            dropped = 0;
            if (systems == null) return null;
            var k = new List<UnityEngine.GameObject>(systems.Length);
            foreach (var s in systems)
            {
                if (s != null && CarriesGameplay(s)) { dropped++; continue; }
                k.Add(s);
            }
            return k.ToArray();
        }

        /// <summary>
        /// Each add names a source environment and a child object; the first matching descendant of
        /// that environment's particle systems, inactive ones included, is appended. With no adds,
        /// the kept array is returned as is and may be null. Each add leaves a note: ":missing",
        /// ":dropped", or the add text itself, which for recipe W1 also ends in ":amplified" or
        /// ":native".
        /// </summary>
        static UnityEngine.GameObject[] WithAdds(EnvMan env, UnityEngine.GameObject[] kept,
            WeatherVisualRules.Recipe r, ref int dropped, out string note, out bool outsideOnly)
        {
            note = "-"; outsideOnly = false;
            if (r.Adds.Length == 0) return kept;
            var list = new List<UnityEngine.GameObject>(kept ?? new UnityEngine.GameObject[0]);
            var notes = new List<string>(r.Adds.Length);
            foreach (var ask in r.Adds)
            {
                string sourceName, childName;
                EnvSetup sourceEnv = WeatherVisualRules.ParseAdd(ask, out sourceName, out childName)
                    ? env.GetEnv(sourceName) : null;
                GameObject found = null;
                if (sourceEnv != null && sourceEnv.m_psystems != null)
                    foreach (var p in sourceEnv.m_psystems)
                    {
                        if (p == null) continue;
                        // This break only leaves the transform loop; the check after it stops the
                        // outer loop once a match is found.
                        foreach (var t in p.GetComponentsInChildren<Transform>(true))
                            if (t.name == childName) { found = t.gameObject; break; }
                        if (found != null) break;
                    }
                if (found == null) { notes.Add(ask + ":missing"); continue; }
                if (CarriesGameplay(found)) { dropped++; notes.Add(ask + ":dropped"); continue; }
                var final = ask;
                if (r.Id == "W1")
                {
                    var amp = MakeHeatShimmer(found);
                    if (amp != null) found = amp;
                    final += amp != null ? ":amplified" : ":native";
                }
                // An object already in the list is not added twice.
                if (!list.Contains(found)) list.Add(found);
                // An add taken from an outside-only environment makes the whole look outside-only.
                if (sourceEnv.m_psystemsOutsideOnly) outsideOnly = true;
                notes.Add(final);
            }
            note = string.Join(",", notes.ToArray());
            return list.ToArray();
        }

        // A copy of the native heat haze with ten times its distortion,
        // parented where the source follows the player.
        static GameObject MakeHeatShimmer(GameObject source)
        {
            // Returns null, so the native object is used, unless the source sits under a
            // FollowPlayer, has a particle system, and renders with a material that has both
            // distortion properties.
            var follow = source.GetComponentInParent<FollowPlayer>();
            var renderer = source.GetComponent<ParticleSystemRenderer>();
            Material material = renderer != null ? renderer.sharedMaterial : null;
            ParticleSystem particles;
            if (follow == null || !source.TryGetComponent(out particles) || material == null
                || !material.HasProperty("_DistortionStrength") || !material.HasProperty("_DistortionStrengthScaled"))
                return null;
            // The copy is instantiated under the follow object with its world position kept, so it
            // starts where the source is and then moves with that follower.
            _heatShimmer = UnityEngine.Object.Instantiate(source, follow.transform, true);
            _heatShimmer.name = "CyriBex Heatwave Shimmer";
            // A material copy carries the tenfold distortion so the shared native material is
            // unchanged; a strength of 0.2 becomes 2.
            _heatShimmerMaterial = new Material(material);
            _heatShimmerMaterial.SetFloat("_DistortionStrength", material.GetFloat("_DistortionStrength") * 10f);
            _heatShimmerMaterial.SetFloat("_DistortionStrengthScaled", material.GetFloat("_DistortionStrengthScaled") * 10f);
            _heatShimmer.GetComponent<ParticleSystemRenderer>().sharedMaterial = _heatShimmerMaterial;
            var shimmer = _heatShimmer.GetComponent<ParticleSystem>();
            var emission = shimmer.emission;
            // Emission is switched off on the copy, then its own particles are cleared and it is
            // played without its children.
            emission.enabled = false;
            shimmer.Clear(false);
            shimmer.Play(false);
            return _heatShimmer;
        }

        static void ReleaseHeatShimmer()
        {
            if (_heatShimmer != null)
            {
                // Deactivating first hides the copy at once, since Unity's Destroy takes effect
                // only at the end of the frame. The material is destroyed separately because the
                // copy's renderer only references it.
                _heatShimmer.SetActive(false);
                UnityEngine.Object.Destroy(_heatShimmer);
            }
            if (_heatShimmerMaterial != null) UnityEngine.Object.Destroy(_heatShimmerMaterial);
            _heatShimmer = null;
            _heatShimmerMaterial = null;
        }

        // Anything networked or damaging stays with the native environment.
        static bool CarriesGameplay(GameObject go)
        {
            // A networked view, projectile, area effect or cinder component on the object or any
            // descendant, inactive ones included, is enough.
            return go.GetComponentInChildren<ZNetView>(true) != null
                || go.GetComponentInChildren<Projectile>(true) != null
                || go.GetComponentInChildren<Aoe>(true) != null
                || go.GetComponentInChildren<CinderSpawner>(true) != null
                || go.GetComponentInChildren<Cinder>(true) != null;
        }

        static WeatherVisualRules.EnvironmentState StateOf(EnvSetup env)
        {
            // A snapshot of the six gameplay flags that CombineState works with.
            return new WeatherVisualRules.EnvironmentState(env.m_isWet, env.m_isCold, env.m_isColdAtNight,
                env.m_isFreezing, env.m_isFreezingAtNight, env.m_alwaysDark);
        }

        // The look's gameplay flags follow the recipe, its donor and the biome's
        // own environment.
        static void TakeRules(EnvSetup look, EnvSetup biome)
        {
            LookData data;
            // Nothing changes without a biome environment or for an object Make did not build.
            // This runs before every queue decision, so the flags follow the current base.
            if (biome == null || !Looks.TryGetValue(look, out data)) return;
            var state = WeatherVisualRules.CombineState(data.Recipe, data.Donor, StateOf(biome));
            look.m_isWet = state.Wet;
            look.m_alwaysDark = state.AlwaysDark;
            look.m_isCold = state.Cold;
            look.m_isColdAtNight = state.ColdAtNight;
            look.m_isFreezing = state.Freezing;
            look.m_isFreezingAtNight = state.FreezingAtNight;
        }

        static bool IsRegional(EnvMan env, EnvSetup pick)
        {
            // Only regional entries in Ashlands or the Deep North count; anywhere else the answer
            // is false.
            if (pick == null || !env.m_inAshlandsOrDeepnorth) return false;
            List<EnvEntry> entries = env.GetAvailableEnvironments(env.m_currentBiome);
            if (entries == null) return false;
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                if (!entry.m_ashlandsOverride && !entry.m_deepnorthOverride) continue;
                // The entry matches by reference or by name, since the base may be the list's
                // entry or another object with the same name.
                if (entry.m_env == pick || (entry.m_env != null && entry.m_env.m_name == pick.m_name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after each EnvMan.UpdateEnvironment. The base becomes a newly queued native next
        /// environment, else a newly current native one, else the current native one if there is no
        /// base yet. Current environments are resolved by name through GetEnv so the base is the
        /// list's entry where one exists. A look is applied only when one is wanted, the period is
        /// not negative and the base is not a regional override.
        /// </summary>
        static void AfterUpdate(EnvMan env, Before before)
        {
            var current = env.m_currentEnv;
            var next = env.m_nextEnv;
            var baseEnv = _base;
            if (next != null && next != before.Next && !WeatherVisualRules.IsOurs(next.m_name))
                baseEnv = next;
            else if (current != null && current != before.Current && !WeatherVisualRules.IsOurs(current.m_name))
                baseEnv = env.GetEnv(current.m_name) ?? current;
            else if (_base == null && current != null && !WeatherVisualRules.IsOurs(current.m_name))
                baseEnv = env.GetEnv(current.m_name) ?? current;
            if (baseEnv != _base)
            {
                _base = baseEnv;
                _baseRegional = IsRegional(env, baseEnv);
            }

            var player = Player.m_localPlayer;
            if (_dirty || (player != null && player.GetCurrentBiome() != _biome))
            {
                string was = _wanted;
                Recompute();
                // Only a change from some look to none hands control back; a switch between two
                // looks just carries on with the new name.
                if (was != null && _wanted == null) LetGameRepick(env);
            }
            if (_wanted == null || env.m_environmentPeriod < 0 || _baseRegional) return;

            // Builds the clone now or returns the cached one; null means no donor was found.
            var look = Clone(env, _wanted);
            if (look == null) return;
            TakeRules(look, _base);
            // Decide is told whether something is queued, whether that is the look by name, and
            // whether the current environment is the look by reference or by name. Any step other
            // than the two handled below leaves the EnvMan alone.
            var step = WeatherVisualRules.Decide(next != null, next != null && next.m_name == look.m_name,
                current == look, current != null && current.m_name == look.m_name);
            if (step == WeatherVisualRules.Step.CancelNext)
            {
                // Clearing the queued environment drops the game's pending switch, and returning
                // skips queuing in this update.
                env.m_nextEnv = null;
                return;
            }
            if (step == WeatherVisualRules.Step.Queue) env.QueueEnvironment(look);
        }

        /// <summary>
        /// Kept beside each clone: its recipe, the donor's flags taken at build time, and a build
        /// summary.
        /// </summary>
        sealed class LookData
        {
            public WeatherVisualRules.Recipe Recipe;
            public WeatherVisualRules.EnvironmentState Donor;
            public string Note;
        }

        static class Patches
        {
            [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
            [HarmonyPrefix]
            static void Note(EnvMan __instance, out Before __state)
            {
                // Records current and next before the game's update so the postfix can tell which
                // of them the game changed.
                __state = new Before { Current = __instance.m_currentEnv, Next = __instance.m_nextEnv };
            }

            /// <summary>
            /// Low priority makes this postfix run after default-priority postfixes on the same
            /// method. Any exception is logged once and swallowed, so a failing look does not break
            /// the game's environment update.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            static void Apply(EnvMan __instance, Before __state)
            {
                try
                {
                    AfterUpdate(__instance, __state);
                }
                catch (Exception error)
                {
                    MwLog.ErrorOnce("weathervis.update", "Weather look failed: " + error.Message);
                }
            }

            [HarmonyPatch(typeof(EnvMan), "OnDestroy")]
            [HarmonyPrefix]
            static void Gone(EnvMan __instance)
            {
                // Only the EnvMan the caches belong to resets them. Its list is not edited and
                // _wanted is kept, while _dirty forces a recompute on the next update.
                if (__instance != _builtFor) return;
                Clones.Clear();
                Looks.Clear();
                ReleaseHeatShimmer();
                _builtFor = null;
                _base = null;
                _baseRegional = false;
                _logged = null;
                _dirty = true;
            }
        }

        /// <summary>
        /// The snapshot the prefix hands to the postfix through Harmony's __state.
        /// </summary>
        internal struct Before
        {
            public EnvSetup Current;
            public EnvSetup Next;
        }
    }
}

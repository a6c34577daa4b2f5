/*
 * Replaces the game's environment with a per-weather clone while a weather that has a visual
 * recipe is showing. A Harmony prefix on the environment update snapshots the queue. The postfix
 * passes that snapshot to AfterUpdate, which records the game's own pick as the base and
 * recomputes the wanted look when weather, forcing, stage or biome changes. It then fetches or
 * builds the clone through Clone and Make, and queues either the clone or a cached blend from the
 * base. Clones, their LookData and the heat shimmer belong to one EnvMan: a new manager, that
 * manager's destruction or the teardown registered in Init discards them, and only Release also
 * strips them from the manager's list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // each weather gets its own environment: a clone of a native environment,
    // tinted, fogged and lit by that weather's recipe, with extra native particle
    // systems added. The clone goes in through the game's own environment queue
    // and is blended in from the biome's env while the weather builds or fades.
    public static class WeatherVisuals
    {
        private static Harmony _harmony;
        /// <summary>
        /// The EnvMan whose environment list holds our clones; every cache below is valid only for
        /// it, and Clone, Release and Gone compare against it.
        /// </summary>
        private static EnvMan _builtFor;

        // the look we have decided and what we have made of it
        private static string _wanted;
        /// <summary>
        /// Stage of the displayed weather, set only by Recompute; None means no weather is showing,
        /// so nothing is wanted.
        /// </summary>
        private static WeatherStage _stage;
        /// <summary>
        /// The blend StageLook last made, reused while _edgeBase, _edgeFull and _edgeStage still
        /// match, so the same instance can be compared by reference against the game's current and
        /// next env.
        /// </summary>
        private static EnvSetup _edgeLook;
        private static EnvSetup _edgeBase;
        private static EnvSetup _edgeFull;
        private static WeatherStage _edgeStage;

        /// <summary>
        /// Whether a forced weather applied at the last recompute; when this flips, AfterUpdate
        /// recomputes.
        /// </summary>
        private static bool _forced;
        /// <summary>
        /// Biome at the last recompute; AfterUpdate recomputes when the player's biome differs from
        /// it.
        /// </summary>
        private static Heightmap.Biome _biome;
        /// <summary>
        /// The game's own latest pick and never one of our clones: a building or fading look blends
        /// from it, and it supplies the wet and cold flags.
        /// </summary>
        private static EnvSetup _base;
        private static bool _baseRegional;

        private static EnvSetup _logged;

        // heatwave's amplified copy of the native shimmer
        private static GameObject _heatShimmer;
        private static Material _heatShimmerMaterial;
        private static ParticleSystemRenderer _heatShimmerRenderer;

        /// <summary>
        /// Keyed by clone env name with ordinal comparison; a null value records a look that could
        /// not be built, so Clone returns null for it without trying again.
        /// </summary>
        private static readonly Dictionary<string, EnvSetup> Clones = new Dictionary<string, EnvSetup>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the clone instance itself, so only clones made by Make have entries and
        /// TakeRules skips any other env.
        /// </summary>
        private static readonly Dictionary<EnvSetup, LookData> Looks = new Dictionary<EnvSetup, LookData>();
        /// <summary>
        /// Time at which the resolved stage changes; positive infinity means no change is
        /// scheduled, and AfterUpdate then skips the time check.
        /// </summary>
        private static double _stageChangesAt = double.PositiveInfinity;
        /// <summary>
        /// Starts true so the first environment update always recomputes.
        /// </summary>
        private static bool _dirty = true;

        /// <summary>
        /// Patches the environment update and subscribes both change events to MarkDirty. It also
        /// registers with Ledger a teardown that unsubscribes them and releases everything from the
        /// current EnvMan.
        /// </summary>
        public static void Init()
        {
            _harmony = new Harmony(WorldPlugin.Guid + ".weather.visuals");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world weather visuals");
            Weather.Changed += MarkDirty;
            CheatWorld.Changed += MarkDirty;
            Ledger.Add("world weather visuals state", delegate
            {
                Weather.Changed -= MarkDirty;
                CheatWorld.Changed -= MarkDirty;
                Release(EnvMan.instance);
            });
        }

        /// <summary>
        /// Env name of the look currently wanted, or null when the displayed weather has no stage
        /// or no recipe.
        /// </summary>
        internal static string Wanted
        {
            get { return _wanted; }
        }

        // whether the env the game settled on is one of the biome's Ashlands or
        // Deep North regional overrides
        internal static bool RegionalOverride
        {
            get { return _baseRegional; }
        }

        /// <summary>
        /// With an EnvMan present, this recomputes at once; if nothing is wanted any more, it
        /// expires the period so a showing clone goes without waiting for AfterUpdate. Without an
        /// EnvMan, the dirty flag is left for the next update to act on.
        /// </summary>
        private static void MarkDirty()
        {
            _dirty = true;
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return;
            }
            Recompute();
            if (_wanted == null)
            {
                LetGameRepick(env);
            }
        }

        /// <summary>
        /// With no local player the biome is 0 and the stage None, so nothing is wanted. _wanted
        /// becomes the recipe's env name only when a stage resolved, a weather is displayed and
        /// WeatherVisualRules has a recipe for that weather's id.
        /// </summary>
        private static void Recompute()
        {
            _dirty = false;
            Player player = Player.m_localPlayer;
            _biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.None;
            WeatherDef? displayed = player != null ? Weather.DisplayDef(player) : null;
            _stage = WeatherStage.None;
            _stageChangesAt = double.PositiveInfinity;
            if (displayed != null)
            {
                (WeatherStage stage, double changesAt) = WeatherStageRules.Resolve(Weather.DisplayState(player), Weather.Now());
                _stage = stage;
                _stageChangesAt = changesAt;
            }
            WeatherVisualRules.Recipe recipe;
            _wanted = _stage != WeatherStage.None && displayed != null
                && WeatherVisualRules.TryGet(displayed.Value.Id, out recipe)
                ? recipe.EnvName
                : null;
        }

        // a clone of ours is showing or queued: expire the environment period so
        // the game picks its own environment again
        private static void LetGameRepick(EnvMan env)
        {
            EnvSetup current = env.m_currentEnv;
            EnvSetup next = env.m_nextEnv;
            if (current != null && WeatherVisualRules.IsOurs(current.m_name) || next != null && WeatherVisualRules.IsOurs(next.m_name))
            {
                // A negative period also makes AfterUpdate hold back an unforced look while the
                // period stays negative.
                env.m_environmentPeriod = -1L;
            }
        }

        /// <summary>
        /// Only for the EnvMan the clones were built for does this expire the period and strip
        /// every env carrying our name from its list. The caches, starfall, shimmer and tracking
        /// state are cleared in every case.
        /// </summary>
        private static void Release(EnvMan env)
        {
            if (env != null && env == _builtFor)
            {
                LetGameRepick(env);
                env.m_environments.RemoveAll(delegate(EnvSetup e) { return e != null && WeatherVisualRules.IsOurs(e.m_name); });
            }
            Clones.Clear();
            Looks.Clear();
            _edgeFull = null;
            _edgeBase = null;
            _edgeLook = null;
            WeatherStarfall.Release();
            ReleaseHeatShimmer();

            _builtFor = null;
            _wanted = null;
            _base = null;
            _baseRegional = false;
            _logged = null;
            _dirty = true;
            _forced = false;
        }

        /// <summary>
        /// Returns the cached clone for this EnvMan, building it on first use. A different EnvMan
        /// than last time first drops the clone caches and the shimmer, since those clones live in
        /// the old manager's list.
        /// </summary>
        private static EnvSetup Clone(EnvMan env, string name)
        {
            if (env != _builtFor)
            {
                Clones.Clear();
                Looks.Clear();
                ReleaseHeatShimmer();
                _builtFor = env;
            }
            EnvSetup made;
            return Clones.TryGetValue(name, out made) ? made : Make(env, name);
        }

        // builds a weather's clone once per EnvMan and registers it with the game;
        // a recipe or source that is missing is remembered as null
        private static EnvSetup Make(EnvMan env, string name)
        {
            Clones[name] = null; // a source missing now is missing for good, never retry
            WeatherVisualRules.Recipe recipe;
            // The clone name carries a fixed prefix; stripping it leaves the id, which is looked
            // up as a recipe, the same key Recompute used with the displayed weather's id.
            if (!WeatherVisualRules.TryGet(name.Substring(WeatherVisualRules.Prefix.Length), out recipe))
            {
                return null;
            }
            // Sources absent from this EnvMan are collected only for the Note; PickSource makes
            // the actual choice.
            List<string> missing = new List<string>();
            foreach (string source in recipe.Sources)
            {
                if (env.GetEnv(source) == null)
                {
                    missing.Add(source);
                }
            }
            string sourceName = WeatherVisualRules.PickSource(recipe, delegate(string candidate)
            {
                return env.GetEnv(candidate) != null;
            });
            if (sourceName == null)
            {
                MwLog.WarnOnce("weathervis." + recipe.Id,
                    "Weather look " + recipe.Id + ": no native source found; the game's weather stays.");
                return null;
            }
            EnvSetup source2 = env.GetEnv(sourceName);

            int dropped;
            string adds;
            EnvSetup made = Build(env, source2, recipe, out dropped, out adds);

            // Any earlier env with the clone's name leaves the list first, so the game finds
            // exactly one env by that name.
            env.m_environments.RemoveAll(delegate(EnvSetup e) { return e != null && e.m_name == made.m_name; });
            env.m_environments.Add(made);
            Clones[name] = made;
            // The donor's flags are snapshotted here at build time; TakeRules combines them with
            // the base's flags on every update.
            Looks[made] = new LookData
            {
                Recipe = recipe,
                Donor = StateOf(source2),
                Note = "weather look " + recipe.Id + " donor=" + sourceName
                    + " missing=" + (missing.Count == 0 ? "-" : string.Join(",", missing.ToArray()))
                    + " dropped=" + dropped + " adds=" + adds
                    + " aurora=" + made.m_auroraIntensityNight.ToString("0.00"),
            };
            return made;
        }

        // a copy of the source with its gameplay-carrying systems dropped, the
        // recipe's systems added and its colours, fog, light, aurora and wind mixed
        private static EnvSetup Build(EnvMan env, EnvSetup src, WeatherVisualRules.Recipe r, out int dropped, out string adds)
        {
            EnvSetup s = src.Clone();
            s.m_name = r.EnvName;
            s.m_default = false;

            bool outsideOnly;
            // KeepVisual strips gameplay-carrying systems from the donor's list, then WithAdds
            // appends the recipe's systems and adds its own drops to the same count. outsideOnly
            // can only turn the flag on; it never clears a donor's true flag.
            s.m_psystems = WithAdds(env, KeepVisual(src.m_psystems, out dropped), r, ref dropped, out adds, out outsideOnly);
            if (outsideOnly)
            {
                s.m_psystemsOutsideOnly = true;
            }

            // the donor's env object goes if it carries gameplay
            if (s.m_envObject != null && CarriesGameplay(s.m_envObject))
            {
                dropped++;
                s.m_envObject = null;
            }

            // A Fog of zero or less keeps the donor's four densities; otherwise every time of day
            // gets the same density.
            if (r.Fog > 0f)
            {
                s.m_fogDensityDay = r.Fog;
                s.m_fogDensityMorning = r.Fog;
                s.m_fogDensityEvening = r.Fog;
                s.m_fogDensityNight = r.Fog;
            }
            // A negative Tint, or a Mix of zero or less, leaves every colour as the donor had it.
            if (r.Tint >= 0 && r.Mix > 0f)
            {
                Color tint = new Color(WeatherVisualRules.R01(r.Tint), WeatherVisualRules.G01(r.Tint), WeatherVisualRules.B01(r.Tint), 1);
                float mix = r.Mix;
                s.m_fogColorDay = Tint(s.m_fogColorDay, tint, mix, r.Saturation);
                s.m_fogColorMorning = Tint(s.m_fogColorMorning, tint, mix, r.Saturation);
                s.m_fogColorEvening = Tint(s.m_fogColorEvening, tint, mix, r.Saturation);
                // Night fog blends toward the tint scaled by 0.35, so a tint of (1,0,0) pulls
                // night fog toward (0.35,0,0) rather than full red.
                s.m_fogColorNight = Tint(s.m_fogColorNight, tint * 0.35f, mix, r.Saturation);
                s.m_fogColorSunDay = Tint(s.m_fogColorSunDay, tint, mix, r.Saturation);
                s.m_fogColorSunMorning = Tint(s.m_fogColorSunMorning, tint, mix, r.Saturation);
                s.m_fogColorSunEvening = Tint(s.m_fogColorSunEvening, tint, mix, r.Saturation);
                // half the blend holds the sun and the ambience: the world's own
                // shadows still tell the time of day
                float lit = mix * 0.5f;
                s.m_sunColorDay = Tint(s.m_sunColorDay, tint, lit, r.Saturation);
                s.m_sunColorMorning = Tint(s.m_sunColorMorning, tint, lit, r.Saturation);
                s.m_sunColorEvening = Tint(s.m_sunColorEvening, tint, lit, r.Saturation);
                // Ambient gets 0.6 of the sun's share: with Mix 0.6, the fog moves 60% toward the
                // tint, the sun 30% and the daytime ambient 18%.
                s.m_ambColorDay = Tint(s.m_ambColorDay, tint, lit * 0.6f, r.Saturation);
            }
            // Only the daytime intensity scales: a Light of 1 leaves it unchanged, and 0.8 dims it
            // by a fifth.
            s.m_lightIntensityDay *= r.Light;

            float aurora, auroraMorning, auroraEvening;
            WeatherVisualRules.AuroraLevels(
                r,
                s.m_auroraIntensityNight,
                s.m_auroraIntensityMorning,
                s.m_auroraIntensityEvening,
                out aurora,
                out auroraMorning,
                out auroraEvening);
            s.m_auroraIntensityNight = aurora;
            s.m_auroraIntensityMorning = auroraMorning;
            s.m_auroraIntensityEvening = auroraEvening;

            float min, max;
            WeatherVisualRules.Wind(r, s.m_windMin, s.m_windMax, out min, out max);
            s.m_windMin = min;
            s.m_windMax = max;

            return s;
        }

        // blends a colour toward the tint, then toward grey by the saturation
        private static Color Tint(Color source, Color tint, float mix, float saturation)
        {
            // Color.Lerp clamps its weight to 0..1. For example, source (0.2,0.2,0.2), tint
            // (1,0,0) and mix 0.5 give (0.6,0.1,0.1), whose grayscale is about 0.25; a saturation
            // of 0.5 then gives about (0.42,0.17,0.17).
            Color colour = Color.Lerp(source, tint, mix);
            // Only a saturation of exactly 1 skips the grey step; 0 gives full grey.
            if (saturation == 1f)
            {
                return colour;
            }
            float grey = colour.grayscale;
            return Color.Lerp(new Color(grey, grey, grey, colour.a), colour, saturation);
        }

        // a native environment's own visuals MINUS what must never leak onto another
        // biome: a replicated object, a projectile, an area effect or a cinder
        private static GameObject[] KeepVisual(GameObject[] systems, out int dropped)
        {
            dropped = 0;
            // A null list stays null, and WithAdds treats null as empty.
            if (systems == null)
            {
                return null;
            }
            List<GameObject> kept = new List<GameObject>(systems.Length);
            foreach (GameObject go in systems)
            {
                // Null entries are kept as they are; only non-null objects are tested.
                if (go != null && CarriesGameplay(go))
                {
                    dropped++;
                    continue;
                }
                kept.Add(go);
            }
            return kept.ToArray();
        }

        // the recipe's additions, each one gameplay-scrubbed exactly as the donor's
        // own particles are
        private static GameObject[] WithAdds(EnvMan env, GameObject[] kept, WeatherVisualRules.Recipe r, ref int dropped, out string note, out bool outsideOnly)
        {
            note = "-";
            outsideOnly = false;
            // With no additions, the kept array, possibly null, is returned unchanged and the note
            // stays "-".
            if (r.Adds.Length == 0)
            {
                return kept;
            }
            List<GameObject> systems = new List<GameObject>(kept ?? new GameObject[0]);
            List<string> noted = new List<string>(r.Adds.Length);
            foreach (string spec in r.Adds)
            {
                string name;
                string prefab;
                // ParseAdd splits a spec into an environment name and the name of an object inside
                // that env's particle systems. A spec it rejects, or an env the manager lacks, is
                // noted as missing.
                EnvSetup source = WeatherVisualRules.ParseAdd(spec, out name, out prefab) ? env.GetEnv(name) : null;
                GameObject system = null;
                if (source != null && source.m_psystems != null)
                {
                    foreach (GameObject go in source.m_psystems)
                    {
                        if (go == null)
                        {
                            continue;
                        }
                        // Searches every descendant, inactive ones too, and takes the first whose
                        // name matches exactly; the first source system with a match ends the
                        // search.
                        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                        {
                            if (t.name == prefab)
                            {
                                system = t.gameObject;
                                break;
                            }
                        }
                        if (system != null)
                        {
                            break;
                        }
                    }
                }
                if (system == null)
                {
                    noted.Add(spec + ":missing");
                }
                else if (CarriesGameplay(system))
                {
                    // A found object that carries gameplay is counted with the donor's drops and
                    // left out.
                    dropped++;
                    noted.Add(spec + ":dropped");
                }
                else
                {
                    string entry = spec;
                    // Only the recipe with id W1 swaps the found object for the amplified copy; if
                    // MakeHeatShimmer returns null, the native object is added and the note says
                    // so.
                    if (r.Id == "W1")
                    {
                        GameObject amplified = MakeHeatShimmer(system);
                        if (amplified != null)
                        {
                            system = amplified;
                        }
                        entry += amplified != null ? ":amplified" : ":native";
                    }
                    // Contains keeps a single reference when the donor already carries the object
                    // or when two specs resolve to the same one.
                    if (!systems.Contains(system))
                    {
                        systems.Add(system);
                    }
                    // If any added system comes from an outside-only env, the whole clone becomes
                    // outside-only.
                    if (source.m_psystemsOutsideOnly)
                    {
                        outsideOnly = true;
                    }
                    noted.Add(entry);
                }
            }
            note = string.Join(",", noted.ToArray());
            return systems.ToArray();
        }

        // a copy of the native shimmer under the player-following parent, its
        // distortion ten times stronger and spread wider around the player
        private static GameObject MakeHeatShimmer(GameObject source)
        {
            FollowPlayer follow = source.GetComponentInParent<FollowPlayer>();
            ParticleSystemRenderer renderer = source.GetComponent<ParticleSystemRenderer>();
            Material material = renderer != null ? renderer.sharedMaterial : null;
            // A missing FollowPlayer ancestor, particle system, renderer material or either
            // distortion property returns null, and the caller falls back to the native object.
            if (follow == null || !source.TryGetComponent(out ParticleSystem _) || material == null
                || !material.HasProperty("_DistortionStrength") || !material.HasProperty("_DistortionStrengthScaled"))
            {
                return null;
            }

            // Instantiating with worldPositionStays true parents the copy under the
            // player-following object at the source's world pose. The field keeps it so
            // ReleaseHeatShimmer can destroy it and Apply can toggle its renderer.
            _heatShimmer = UnityEngine.Object.Instantiate(source, follow.transform, true);
            _heatShimmer.name = "CyriBex Heatwave Shimmer";
            // The new Material copies the shared one, so the tenfold distortion changes only this
            // copy. It is held separately because destroying the object does not destroy a
            // material made this way.
            _heatShimmerMaterial = new Material(material);
            _heatShimmerMaterial.SetFloat("_DistortionStrength", material.GetFloat("_DistortionStrength") * HeatwaveRules.ShimmerStrengthMultiplier);
            _heatShimmerMaterial.SetFloat("_DistortionStrengthScaled", material.GetFloat("_DistortionStrengthScaled") * HeatwaveRules.ShimmerStrengthMultiplier);
            _heatShimmerRenderer = _heatShimmer.GetComponent<ParticleSystemRenderer>();
            _heatShimmerRenderer.sharedMaterial = _heatShimmerMaterial;
            _heatShimmerRenderer.maxParticleSize = 0.25f;

            ParticleSystem shimmer = _heatShimmer.GetComponent<ParticleSystem>();
            ParticleSystem.ShapeModule shape = shimmer.shape;
            shape.radius = 8f;
            shape.radiusThickness = 1f;
            shape.position = new Vector3(0f, -2f, 0f);
            shape.length = 4f;
            ParticleSystem.MainModule main = shimmer.main;
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4.25f);
            ParticleSystem.EmissionModule emission = shimmer.emission;
            emission.rateOverTime = 12f;
            emission.enabled = false;
            shimmer.Clear(false);
            shimmer.Play(false);
            return _heatShimmer;
        }

        private static void ReleaseHeatShimmer()
        {
            if (_heatShimmer != null)
            {
                // Destroy is deferred to the end of the frame, so deactivating first hides the
                // shimmer at once.
                _heatShimmer.SetActive(false);
                UnityEngine.Object.Destroy(_heatShimmer);
            }
            if (_heatShimmerMaterial != null)
            {
                UnityEngine.Object.Destroy(_heatShimmerMaterial);
            }
            // The fields are cleared even when the objects were already gone, so Apply sees no
            // renderer afterwards.
            _heatShimmer = null;
            _heatShimmerMaterial = null;
            _heatShimmerRenderer = null;
        }

        // anything that carries gameplay: a replicated object, a projectile, an
        // area effect or a cinder
        private static bool CarriesGameplay(GameObject go)
        {
            // GetComponentInChildren with true checks the object itself and every descendant,
            // inactive ones included, so a gameplay component anywhere beneath disqualifies the
            // whole object.
            return go.GetComponentInChildren<ZNetView>(true) != null
                || go.GetComponentInChildren<Projectile>(true) != null
                || go.GetComponentInChildren<Aoe>(true) != null
                || go.GetComponentInChildren<CinderSpawner>(true) != null
                || go.GetComponentInChildren<Cinder>(true) != null;
        }

        /// <summary>
        /// Snapshots an env's wet, cold, freezing and darkness flags for CombineState and
        /// ApplyEffectFlags.
        /// </summary>
        private static WeatherVisualRules.EnvironmentState StateOf(EnvSetup env)
        {
            return new WeatherVisualRules.EnvironmentState(
                env.m_isWet,
                env.m_isCold,
                env.m_isColdAtNight,
                env.m_isFreezing,
                env.m_isFreezingAtNight,
                env.m_alwaysDark);
        }

        /// <summary>
        /// Runs on every update against the cached full clone. CombineState merges the recipe, the
        /// donor's build-time snapshot and the current base's flags, and the result is written onto
        /// the clone in place. With no base, or for an env Make did not build, nothing changes.
        /// </summary>
        private static void TakeRules(EnvSetup look, EnvSetup biome)
        {
            LookData data;
            EnvSetup donorState = biome;
            if (biome == null || !Looks.TryGetValue(look, out data))
            {
                return;
            }
            WeatherVisualRules.EnvironmentState state = WeatherVisualRules.CombineState(data.Recipe, data.Donor, StateOf(donorState));
            ApplyEffectFlags(look, state);
            look.m_alwaysDark = state.AlwaysDark;
        }

        // One environment may pair a different biome's visuals with the settled
        // environment's warmth, cold and wetness. It never receives the donor's colours,
        // fog, lighting, sound or gameplay fields.
        private static void ApplyEffectFlags(EnvSetup look, WeatherVisualRules.EnvironmentState state)
        {
            look.m_isWet = state.Wet;
            look.m_isCold = state.Cold;
            look.m_isColdAtNight = state.ColdAtNight;
            look.m_isFreezing = state.Freezing;
            look.m_isFreezingAtNight = state.FreezingAtNight;
        }

        // the full look once the weather is full; while it builds or fades, the
        // biome's env blended toward it, cached until the stage, base or look changes
        private static EnvSetup StageLook(EnvMan env, EnvSetup full)
        {
            if (_stage == WeatherStage.Full)
            {
                return full;
            }
            // Without a base there is nothing to blend from, and AfterUpdate leaves the game's env
            // alone.
            if (_base == null)
            {
                return null;
            }
            // Reusing the cached blend matters: AfterUpdate compares the staged look to the game's
            // current and next env by reference, and a fresh blend each frame would never match
            // them.
            if (_edgeBase == _base && _edgeFull == full && _edgeStage == _stage)
            {
                return _edgeLook;
            }
            // Building sits 0.4 of the way from the base to the full look, and any other stage
            // sits at 0.25. The InterpolateEnvironment postfix stamps the clone's flags on the
            // result, and the next step replaces them with the base's.
            _edgeLook = env.InterpolateEnvironment(_base, full, _stage == WeatherStage.Building ? 0.4f : 0.25f);
            // a building or fading look takes its flags from the biome's env
            ApplyEffectFlags(_edgeLook, StateOf(_base));
            _edgeBase = _base;
            _edgeFull = full;
            _edgeStage = _stage;
            return _edgeLook;
        }

        // in the Ashlands or Deep North, whether the pick is one of the biome's
        // regional override environments
        private static bool IsRegional(EnvMan env, EnvSetup pick)
        {
            if (pick == null || !env.m_inAshlandsOrDeepnorth)
            {
                return false;
            }
            // Only entries flagged as Ashlands or Deep North overrides for the current biome
            // count.
            List<EnvEntry> entries = env.GetAvailableEnvironments(env.m_currentBiome);
            if (entries == null)
            {
                return false;
            }
            foreach (EnvEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }
                if (entry.m_ashlandsOverride || entry.m_deepnorthOverride)
                {
                    // Matched by reference or by name, since the base may have been resolved
                    // through GetEnv or may be the instance the game is showing.
                    if (entry.m_env == pick || entry.m_env != null && entry.m_env.m_name == pick.m_name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // after the game's own environment update: remember the game's pick as the
        // base, decide the wanted look and put it in the game's queue
        private static void AfterUpdate(EnvMan env, Before before)
        {
            EnvSetup current = env.m_currentEnv;
            EnvSetup next = env.m_nextEnv;

            // the game's own pick changed since we last looked: remember it.
            // Our clone is never remembered as the base.
            EnvSetup star = _base;
            // Precedence: a new next pick, then a new current pick, then the first current seen
            // while no base is set; otherwise the base stays.
            if (next != null && next != before.Next && !WeatherVisualRules.IsOurs(next.m_name))
            {
                star = next;
            }
            else if (current != null && current != before.Current && !WeatherVisualRules.IsOurs(current.m_name))
            {
                // The current env is resolved to the list entry of the same name when the game has
                // one, and is otherwise kept as it is.
                star = env.GetEnv(current.m_name) ?? current;
            }
            else if (_base == null && current != null && !WeatherVisualRules.IsOurs(current.m_name))
            {
                star = env.GetEnv(current.m_name) ?? current;
            }
            if (star != _base)
            {
                _base = star;
                // The regional scan runs only when the base changes, not on every update.
                _baseRegional = IsRegional(env, star);
            }

            Player forcedOwner = Player.m_localPlayer;
            // A forced weather is a non-empty override string from CheatWorld, and it counts only
            // outdoors or when there is no player.
            bool forced = !string.IsNullOrEmpty(CheatWorld.WeatherOverride?.Invoke())
                && (forcedOwner == null || !forcedOwner.InInterior());

            // recompute when marked dirty, when a forced weather starts or stops,
            // when the stage is due to change or when the player changes biome
            if (_dirty || _forced != forced || (_stageChangesAt != double.PositiveInfinity && Weather.Now() >= _stageChangesAt)
                || (forcedOwner != null && forcedOwner.GetCurrentBiome() != _biome))
            {
                string wasWanted = _wanted;
                _forced = forced;
                Recompute();
                // nothing of ours is wanted any more: let the game pick again
                if (wasWanted != null && _wanted == null)
                {
                    LetGameRepick(env);
                }
            }
            // When nothing is wanted, the method stops here. An unforced look also gives way while
            // the period is negative, as just after LetGameRepick, and while the base is a
            // regional override; a forced look ignores both.
            if (_wanted == null || (!forced && (env.m_environmentPeriod < 0L || _baseRegional)))
            {
                return;
            }

            // A null clone means there was no recipe or no native source, cached as such, so the
            // game's env stays.
            EnvSetup look = Clone(env, _wanted);
            if (look == null)
            {
                return;
            }
            // Flags are refreshed before staging, so the full look, shown as it is at the Full
            // stage, carries the current combined flags.
            TakeRules(look, _base);
            EnvSetup staged = StageLook(env, look);
            if (staged == null)
            {
                return;
            }

            // our look was queued and the game replaced it with its own pick:
            // put ours back at the front with the transition as it was
            if (before.Next == staged && next != staged)
            {
                env.m_nextEnv = staged;
                // Restoring the previous env and the timer continues the transition from where it
                // was instead of restarting it.
                env.m_prevEnv = before.Previous;
                env.m_transitionTimer = before.TransitionTime;
                return;
            }

            // Decide is told whether something is queued, whether that is our staged look and
            // whether ours is already showing. Only CancelNext and Queue change the game's state;
            // any other step leaves it as it is.
            bool showing = current == staged;
            WeatherVisualRules.Step decision = WeatherVisualRules.Decide(next != null, next == staged, showing);
            if (decision == WeatherVisualRules.Step.CancelNext)
            {
                env.m_nextEnv = null;
                return;
            }
            if (decision == WeatherVisualRules.Step.Queue)
            {
                env.QueueEnvironment(staged);
            }
        }

        /// <summary>
        /// Per-clone data from Make: the recipe, the donor's flags at build time, and a one-line
        /// summary of the donor, missing sources, drops, additions and night aurora.
        /// </summary>
        private sealed class LookData
        {
            public WeatherVisualRules.Recipe Recipe;
            public WeatherVisualRules.EnvironmentState Donor;
            public string Note;
        }

        private static class Patches
        {
            /// <summary>
            /// Harmony passes the __state filled here to this call's postfix, so AfterUpdate sees
            /// the queue, previous env and timer as they were before the game's update.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
            [HarmonyPrefix]
            private static void Note(EnvMan __instance, out Before __state)
            {
                __state = new Before
                {
                    Current = __instance.m_currentEnv,
                    Next = __instance.m_nextEnv,
                    Previous = __instance.m_prevEnv,
                    TransitionTime = __instance.m_transitionTimer,
                };
            }

            [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void Apply(EnvMan __instance, Before __state)
            {
                try
                {
                    AfterUpdate(__instance, __state);
                    if (_heatShimmerRenderer != null)
                    {
                        // the shimmer shows only outside, never under a roof
                        Player player = Player.m_localPlayer;
                        bool visible = player != null && !player.m_underRoof;
                        if (_heatShimmerRenderer.enabled != visible)
                        {
                            _heatShimmerRenderer.enabled = visible;
                        }
                    }
                }
                catch (Exception e)
                {
                    MwLog.ErrorOnce("weathervis.update", "Weather look failed: " + e.Message);
                }
            }

            // a blend that involves one of our clones takes its flags from the side
            // it blends toward
            [HarmonyPatch(typeof(EnvMan), "InterpolateEnvironment", new Type[] { typeof(EnvSetup), typeof(EnvSetup), typeof(float) })]
            [HarmonyPostfix]
            private static void StageEffectFlags(EnvSetup a, EnvSetup b, EnvSetup __result)
            {
                // Blends between two native envs are left as the game made them.
                if (WeatherVisualRules.IsOurs(a.m_name) || WeatherVisualRules.IsOurs(b.m_name))
                {
                    ApplyEffectFlags(__result, StateOf(b));
                }
            }

            [HarmonyPatch(typeof(EnvMan), "OnDestroy")]
            [HarmonyPrefix]
            private static void Gone(EnvMan __instance)
            {
                if (__instance != _builtFor)
                {
                    return;
                }
                // The manager's list goes with it, so unlike Release nothing is removed or expired
                // here. The caches and the shimmer are dropped, and _dirty forces a recompute on
                // the next manager's first update.
                Clones.Clear();
                Looks.Clear();
                _edgeFull = null;
                _edgeBase = null;
                _edgeLook = null;
                WeatherStarfall.Release();
                ReleaseHeatShimmer();
                _builtFor = null;
                _base = null;
                _baseRegional = false;
                _logged = null;
                _dirty = true;
            }
        }

        /// <summary>
        /// Snapshot of the game's environment queue, taken before UpdateEnvironment runs.
        /// </summary>
        internal struct Before
        {
            public EnvSetup Current;
            public EnvSetup Next;
            public EnvSetup Previous;
            public float TransitionTime;
        }
    }
}

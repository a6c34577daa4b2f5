/*
 * Pure rules for seasonal visuals, kept in one static class: season colour palettes with
 * replaceable overrides, a day-based blend toward the next season, winter snow on terrain splat
 * samples and gear materials, and the choice and placement of ice floes in deep water. A Blend
 * from Transition feeds Tint, GrassTint, Ground, GrassAmount and Strength. Those methods mix
 * packed 0xRRGGBB integers or clamp shares to 0-1. The four override fields are the static state
 * the palette methods read. The nested ledgers, gates and caches hold per-instance state that
 * their callers own and clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CyriBex.World
{
    public static class SeasonVisualRules
    {
        public enum Palette { Foliage, Grass, Minimap }

        /// <summary>
        /// From is the current season, To the next, and T the share of To, with 0 meaning none; T
        /// from Transition reaches 1 only when day runs past length.
        /// </summary>
        public struct Blend
        {
            public Season From;
            public Season To;
            public float T;
        }

        /// <summary>
        /// True only when a network exists, no player does yet and nothing forces the visuals; any
        /// one of the three makes it false.
        /// </summary>
        public static bool WaitForPlayer(bool networkExists, bool playerExists, bool forced)
            => networkExists && !playerExists && !forced;

        // Builtin ordering is [Spring, Summer, Autumn, Winter], turning Spring
        // into Summer, then Autumn, then Winter.
        public static readonly int[] BuiltinFoliageTints =
        {
            0xddffc8, 0xffda90, 0xffb070, 0xa0b4d0
        };

        public static readonly int[] BuiltinGrassTints =
        {
            0xb4ff9c, 0xffd080, 0xffa860, 0xd0dcee
        };

        /// <summary>
        /// Private, with no override path, so Tint for the minimap always reads these values.
        /// </summary>
        private static readonly int[] MinimapTints =
        {
            0xe8ffe0, 0xfff4d0, 0xffd8a8, 0xe0eaff
        };

        /// <summary>
        /// The active palettes read by Tint and Ground: either the builtin arrays themselves or
        /// copies built by SetPaletteOverrides, and never null once the static constructor has run.
        /// </summary>
        private static int[] _foliage;
        private static int[] _grass;
        // Ground recolour. Multiply leaves a white entry untouched, Add a
        // zero entry.
        private static int[] _groundMultiply;
        private static int[] _groundAdd;

        /// <summary>
        /// Indexed by season like the tint arrays; an entry whose multiply is white or whose add is
        /// zero leaves that part of the ground recolour neutral.
        /// </summary>
        public static readonly int[] BuiltinGroundMultiply = { 0xc4ff9c, 0xffec9a, 0xff9650, 0xffffff };
        public static readonly int[] BuiltinGroundAdd = { 0x061200, 0x120a00, 0x000000, 0x000000 };

        static SeasonVisualRules()
        {
            // Static field initializers run before this body, so the builtin arrays already exist
            // when the active fields are pointed at them.
            ClearPaletteOverrides();
        }

        public static void SetPaletteOverrides(int[] foliage, int[] grass,
            int[] groundMultiply, int[] groundAdd)
        {
            // Each palette is rebuilt entry by entry: a null or short override keeps the builtin
            // value for every index it lacks. Extra entries past the season count are ignored. The
            // result is a fresh array, so later edits to the caller's array do not reach the
            // active palette.
            _foliage = Fill(foliage, BuiltinFoliageTints);
            _grass = Fill(grass, BuiltinGrassTints);
            _groundMultiply = Fill(groundMultiply, BuiltinGroundMultiply);
            _groundAdd = Fill(groundAdd, BuiltinGroundAdd);
        }

        public static void ClearPaletteOverrides()
        {
            // Points back at the builtin arrays rather than copying them.
            _foliage = BuiltinFoliageTints;
            _grass = BuiltinGrassTints;
            _groundMultiply = BuiltinGroundMultiply;
            _groundAdd = BuiltinGroundAdd;
        }

        private static int[] Fill(int[] source, int[] fallback)
        {
            // For index i this takes source[i] when source is non-null and long enough, else
            // fallback[i]; for example, source {1} yields {1, fallback[1], fallback[2], ...}.
            var values = new int[SeasonClock.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = source != null && i < source.Length
                    ? source[i] : fallback[i];
            }

            return values;
        }

        /// <summary>
        /// Grass density multiplier at full spring strength; GrassAmount adds its excess over 1,
        /// scaled by the spring strength.
        /// </summary>
        public const float SpringGrassAmount = 1.5f;

        public const string PlayerBodyShader = "Custom/Player";

        public const float WinterSnowShare = 0.6f;

        public const int SnowColor = 0xf2f6ff;

        public const float CapeSnowFloor = 0.85f;

        /// <summary>
        /// 1775/2000 is 0.8875, just above CapeSnowFloor, so CapeSnow varies only for strengths
        /// below 0.25.
        /// </summary>
        public const float GearSnowCap = 1775f / 2000f;

        public static float CapeSnow(float strength)
        {
            // Zero or negative strength means no snow at all rather than the floor value.
            if (strength <= 0f) return 0f;

            // The value starts at the floor, rises with strength and is then capped. Strength 0.1
            // gives 0.85 + 0.15*0.1 = 0.865. Strength 0.5 would give 0.925 and is capped to
            // 0.8875.
            return Math.Min(GearSnowCap,
                CapeSnowFloor + (1f - CapeSnowFloor) * Math.Min(1f, strength));
        }

        public static string LevelText(float level)
        {
            // The invariant culture keeps the decimal point a dot whatever the machine's locale;
            // 0.5 formats as "0.5000".
            return level.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        /// <summary>The frost step keeps off the player's own body.</summary>
        public static bool GearFrostable(string shaderName)
            => shaderName != PlayerBodyShader;

        /// <summary>
        /// Native material names gain " (Instance)" per copy; this strips them.
        /// </summary>
        public static string BaseName(string name)
        {
            // Null and empty both yield an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(name)) return "";
            // Loops so that stacked suffixes all go, turning "Rock (Instance) (Instance)" into
            // "Rock". The ordinal match is case-sensitive.
            while (name.EndsWith(" (Instance)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - " (Instance)".Length);
            return name;
        }

        /// <summary>
        /// The ramp's length in days: a third of the season, between one and three.
        /// </summary>
        public static int RampDays(int length)
        {
            // Integer division rounds down first. Length 4 gives 1, length 9 gives 3, length 30
            // gives 10 capped to 3, and length 0 or 2 gives 0 raised to 1.
            return Math.Max(1, Math.Min(3, length / 3));
        }

        /// <summary>
        /// The visual's blend toward the next season. A pinned or held date,
        /// or a season of one day, gets no ramp at all.
        /// </summary>
        public static Blend Transition(Season season, int day, int length,
            bool pinned, bool held)
        {
            var from = season;
            // Modulo 4 wraps the last of the four seasons back to the first.
            var to = (Season)(((int)season + 1) % 4);
            var blend = new Blend { From = from, To = to, T = 0f };

            // T stays 0, so the visual shows From alone.
            if (pinned || held || length <= 1) return blend;

            int ramp = RampDays(length);
            // since counts days past the last day before the ramp. With length 9 and ramp 3, days
            // 1-6 give since of 0 or less and T 0. Day 7 gives 1/4, day 8 gives 1/2 and day 9
            // gives 3/4. Dividing by ramp+1 keeps every in-season day short of a full switch.
            int since = day - (Math.Max(1, length) - ramp);
            if (since > 0)
                blend.T = Math.Min(1f, since / (float)(ramp + 1));

            return blend;
        }

        /// <summary>
        /// Unpacks the clock's Season, Day and Length into the main overload.
        /// </summary>
        public static Blend Transition(SeasonClock.Info info, bool pinned, bool held)
            => Transition(info.Season, info.Day, info.Length, pinned, held);

        /// <summary>
        /// Floes show from half the winter strength on.
        /// </summary>
        public static bool FloesShown(float strength) => strength >= 0.5f;

        /// <summary>The water depth a floe needs.</summary>
        public const float FloeMinDepth = 3f;
        public const float DefaultGroundStrength = 1f;
        /// <summary>
        /// Share of a splat sample moved toward snow at full winter strength; WinterSplat scales it
        /// by the clamped strength.
        /// </summary>
        public const float TerrainSnowShare = 0.8f;

        /// <summary>
        /// Whether a piece stands in deep water: the ground sits below the
        /// line by at least a floe's depth.
        /// </summary>
        public static bool IsDeepWater(float groundHeight, float waterLevel)
            => waterLevel - groundHeight >= FloeMinDepth;

        /// <summary>
        /// Ice prefab names, matched exactly and case-blind.
        /// </summary>
        public static readonly string[] FloeIcePrefabs =
        {
            "IceBlocker", "Ice", "IceSheet", "IceShore", "IceShoreShard",
            "IceSpike01", "IceSpike02", "IceWall"
        };

        /// <summary>
        /// Exact but case-insensitive match against the list, so "iceSheet" matches while
        /// "IceSheetLarge" does not; null or empty is never ice.
        /// </summary>
        public static bool IsFloeIcePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < FloeIcePrefabs.Length; i++)
                if (string.Equals(name, FloeIcePrefabs[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Unlike the ice test, this is a substring test, so any name containing "rock" in any case
        /// counts.
        /// </summary>
        public static bool IsFloeRockPrefab(string name)
            => !string.IsNullOrEmpty(name)
               && name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0;

        // A floe material may not derive from grass, vegetation or water shaders.
        public static bool IsFloeSourceShader(string name)
        {
            // A null or empty shader name is never a floe source, even though Has would report it
            // as not grass, foliage or water.
            if (string.IsNullOrEmpty(name)) return false;
            return !IsGrassShader(name) && !IsFoliageShader(name) && !IsWaterShader(name);
        }

        /// <summary>
        /// Has is false for null or empty names, so a missing name is never water, grass or
        /// foliage.
        /// </summary>
        public static bool IsWaterShader(string name) => Has(name, "water");

        public enum SourceKind { Mesh, Skinned, Other }

        /// <summary>
        /// FloeRejectText turns each value into a log phrase; Shader has no case of its own and
        /// takes the default branch.
        /// </summary>
        public enum FloeReject
        {
            None, NotMesh, Unsupported, NoColor, NoName, OwnCopy, Queue, RenderType, Shader
        }

        /// <summary>
        /// Why a material is, or is not, a floe source. Checked in order:
        /// the renderer kind, shader support, a _Color property, the name,
        /// our own copy, a queue outside 2000-2500, transparent, overlay and
        /// background render types, and the shader exclusions.
        /// </summary>
        public static FloeReject FloeSourceRejection(SourceKind kind, bool supported,
            string materialName, string shaderName, int renderQueue, string renderType,
            bool hasColor)
        {
            // The checks run in a fixed order and the first failure names the reason, so a
            // material with several faults reports only the earliest one.
            if (kind == SourceKind.Other) return FloeReject.NotMesh;
            if (!supported) return FloeReject.Unsupported;
            if (!hasColor) return FloeReject.NoColor;
            if (string.IsNullOrEmpty(materialName)) return FloeReject.NoName;
            // Our own floe material is recognised by its exact, case-sensitive name, so a floe
            // copy is never taken as the source of another.
            if (materialName == FloeMaterialName) return FloeReject.OwnCopy;
            // Inclusive bounds: queues 2000 and 2500 pass, while 1999 and 2501 are rejected.
            if (renderQueue < 2000 || renderQueue > 2500) return FloeReject.Queue;
            // Compared case-insensitively; a null or empty render type passes this step.
            if (string.Equals(renderType, "Transparent", StringComparison.OrdinalIgnoreCase)
                || string.Equals(renderType, "Overlay", StringComparison.OrdinalIgnoreCase)
                || string.Equals(renderType, "Background", StringComparison.OrdinalIgnoreCase))
                return FloeReject.RenderType;
            if (!IsFloeSourceShader(shaderName)) return FloeReject.Shader;
            // Reached only with a non-empty shader name, because IsFloeSourceShader rejects null
            // and empty, so StartsWith never sees null. Prefixes are tested at the start of the
            // name, while skybox and particle may appear anywhere.
            if (shaderName.StartsWith("UI/", StringComparison.OrdinalIgnoreCase)
                || shaderName.StartsWith("Sprites/", StringComparison.OrdinalIgnoreCase)
                || shaderName.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)
                || Has(shaderName, "skybox")
                || Has(shaderName, "particle"))
                return FloeReject.Shader;
            return FloeReject.None;
        }

        /// <summary>
        /// Runs the same checks in the same order; true only when none rejects.
        /// </summary>
        public static bool IsFloeSourceMaterial(SourceKind kind, bool supported,
            string materialName, string shaderName, int renderQueue, string renderType,
            bool hasColor)
            => FloeSourceRejection(kind, supported, materialName, shaderName, renderQueue,
                renderType, hasColor) == FloeReject.None;

        public static string FloeRejectText(FloeReject reject)
        {
            switch (reject)
            {
                case FloeReject.None: return "accepted";
                case FloeReject.NotMesh: return "rejected: not a mesh renderer";
                case FloeReject.Unsupported: return "rejected: shader not supported";
                case FloeReject.NoColor: return "rejected: no _Color";
                case FloeReject.NoName: return "rejected: no material name";
                case FloeReject.OwnCopy: return "rejected: our own floe copy";
                case FloeReject.Queue: return "rejected: render queue outside 2000-2500";
                case FloeReject.RenderType:
                    return "rejected: transparent, overlay or background render type";
                // Shader and any value outside the enum both end here.
                default: return "rejected: shader excluded";
            }
        }

        /// <summary>
        /// Step is the search tier: below FloeStepRock it is ice, below FloeStepPrimitive rock, and
        /// otherwise primitive. Canonical marks a registered object over a copy. Distinct tells
        /// apart candidates that otherwise rank equal in PickFloeSource.
        /// </summary>
        public struct FloeCandidate
        {
            public int Step;
            public bool Canonical;
            public string Owner;
            public string Path;
            public int Slot;
            public string Material;
            public string Shader;
            public int Queue;
            public string RenderType;
            public int Distinct;
        }

        // The search's tiers.
        public const int FloeStepRock = 100;
        public const int FloeStepPrimitive = 200;

        public static string FloeStepName(int step)
        {
            if (step < FloeStepRock) return "ice prefab";
            return step < FloeStepPrimitive ? "rock object" : "primitive cylinder";
        }

        public static string FloeSourceLabel(FloeCandidate c)
        {
            // Primitive candidates carry no registered or copy tag; the others are tagged by
            // Canonical.
            string how = c.Step >= FloeStepPrimitive ? "" : c.Canonical ? " (registered)" : " (copy)";
            // A null or empty render type prints as "none"; other null strings concatenate as
            // empty.
            return FloeStepName(c.Step) + " " + c.Owner + how + " / " + c.Path
                 + " slot " + c.Slot + ": " + c.Material + " [" + c.Shader + "] queue=" + c.Queue
                 + " type=" + (string.IsNullOrEmpty(c.RenderType) ? "none" : c.RenderType);
        }

        public static string FloeAttemptText(string owner, string materialName,
            string shaderName, int queue, string renderType, FloeReject reject)
        {
            return owner + ": " + materialName + " [" + shaderName + "] queue=" + queue
                 + " type=" + (string.IsNullOrEmpty(renderType) ? "none" : renderType)
                 + " " + FloeRejectText(reject);
        }

        // The earliest step with candidates wins; within it a canonical
        // (registered) candidate comes before a copy, then ordinal order.
        public static int PickFloeSource(IList<FloeCandidate> candidates)
        {
            // last holds the step already handled. Each pass takes the smallest step above it, so
            // steps are visited in ascending order and the loop ends when none remain.
            int last = int.MinValue;
            for (;;)
            {
                int step = int.MaxValue;
                for (int i = 0; i < candidates.Count; i++)
                    if (candidates[i].Step > last && candidates[i].Step < step)
                        step = candidates[i].Step;
                // No step is left, which includes an empty list, so there is no source.
                if (step == int.MaxValue) return -1;
                last = step;

                int best = -1;
                bool tied = false;
                // best moves to any candidate that Before ranks ahead of it, and moving clears
                // tied. A candidate that ranks neither ahead nor behind best, yet has a different
                // Distinct, sets tied. For example, two registered ice candidates equal in every
                // compared field but with Distinct 1 and 2 leave tied true, so the ice step is
                // skipped and the rock step is tried.
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Step != step) continue;
                    if (best < 0 || Before(candidates[i], candidates[best]))
                    {
                        best = i;
                        tied = false;
                    }
                    else if (!Before(candidates[best], candidates[i])
                        && candidates[i].Distinct != candidates[best].Distinct)
                        tied = true;
                }

                // A tie between different candidates: try the next step.
                if (!tied) return best;
            }
        }

        /// <summary>
        /// A strict order: registered first, then ordinal owner, path, slot, material, shader and
        /// queue. Equal candidates give false both ways, which PickFloeSource reads as a possible
        /// tie. Distinct is not compared here.
        /// </summary>
        private static bool Before(FloeCandidate a, FloeCandidate b)
        {
            if (a.Canonical != b.Canonical) return a.Canonical;
            int c = string.CompareOrdinal(a.Owner, b.Owner);
            if (c == 0) c = string.CompareOrdinal(a.Path, b.Path);
            if (c == 0) c = a.Slot.CompareTo(b.Slot);
            if (c == 0) c = string.CompareOrdinal(a.Material, b.Material);
            if (c == 0) c = string.CompareOrdinal(a.Shader, b.Shader);
            if (c == 0) c = a.Queue.CompareTo(b.Queue);
            return c < 0;
        }

        /// <summary>
        /// 5s, then 15s, then 60s; after that the search gives up.
        /// </summary>
        public static float FloeSearchDelay(int misses)
        {
            // Zero or negative miss counts also get the first delay; -1 tells the caller there is
            // no further retry.
            if (misses <= 1) return 5f;
            if (misses == 2) return 15f;
            if (misses == 3) return 60f;
            return -1f;
        }

        public enum FloeBranch { Placed, Shallow, Unresolved, NoMaterial, NoShape }

        public const int FloeRadiusCells = 2;

        /// <summary>
        /// A pass is due when the centre cell moved or when at least one cell is counted dead.
        /// </summary>
        public static bool CellPassDue(bool centreChanged, int deadCells)
            => centreChanged || deadCells > 0;

        /// <summary>
        /// True only when the site's cell is the player's own cell in both axes and the ground has
        /// been asked for at least FloeGroundWarnAsks times.
        /// </summary>
        public static bool GroundWarnDue(int siteCellX, int siteCellZ,
            int playerCellX, int playerCellZ, int asks)
            => siteCellX == playerCellX && siteCellZ == playerCellZ && asks >= FloeGroundWarnAsks;

        /// <summary>
        /// All three counts must be equal.
        /// </summary>
        public static bool FloeCountsAgree(int placed, int floes, int renderers)
            => placed == floes && floes == renderers;

        /// <summary>What disabling frost's write does about a block: nothing,
        /// hand back the snapshot, or let the shared material show through.</summary>
        public enum SnowRestore { Keep, SetOriginal, SetMaterial }

        public static SnowRestore SnowRestoreAction(bool blockHasValue,
            float blockValue, float applied, bool hadValue)
        {
            // Keep is returned whenever the block no longer shows the applied value. Otherwise the
            // snapshot is handed back when there was one, and SetMaterial is chosen when there was
            // not.
            if (!SnowRestoreNeeded(blockHasValue, blockValue, applied))
                return SnowRestore.Keep;
            return hadValue ? SnowRestore.SetOriginal : SnowRestore.SetMaterial;
        }

        /// <summary>Every shared slot must read one value.</summary>
        public static bool SnowSlotsAgree(IList<float> values)
        {
            // Each value is compared with the first within 0.001; an empty or one-value list
            // agrees.
            for (int i = 1; i < values.Count; i++)
                if (Math.Abs(values[i] - values[0]) > 0.001f) return false;
            return true;
        }

        /// <summary>An empty block counts only where the slots agree.</summary>
        public static bool GearDressable(bool hadValue, bool blockWasEmpty,
            bool slotsAgree)
        {
            // A block that had a value is always dressable; an empty one is dressable only when
            // the slots agree.
            return hadValue || (blockWasEmpty && slotsAgree);
        }

        /// <summary>Counts of floe placements per branch.</summary>
        public sealed class FloeLedger
        {
            /// <summary>
            /// One count per branch, indexed by the enum's position.
            /// </summary>
            public int this[FloeBranch branch] => _counts[(int)branch];

            public int Total
            {
                get
                {
                    int total = 0;
                    for (int i = 0; i < _counts.Length; i++) total += _counts[i];
                    return total;
                }
            }

            public void Record(FloeBranch branch) => _counts[(int)branch]++;

            /// <summary>A retried piece crossing into the branch that finally
            /// decided it: one branch, one count.</summary>
            public void Move(FloeBranch? from, FloeBranch to)
            {
                // Forget runs first, so a piece counted under its earlier retry branch ends up
                // counted once, under the branch that decided it.
                Forget(from);
                _counts[(int)to]++;
            }

            public void Forget(FloeBranch? branch)
            {
                // A count never drops below zero, and a null branch does nothing, so Move with
                // null only adds.
                if (branch.HasValue && _counts[(int)branch.Value] > 0)
                    _counts[(int)branch.Value]--;
            }

            public void Clear()
            {
                for (int i = 0; i < _counts.Length; i++) _counts[i] = 0;
            }

            public string Summary()
            {
                // Slots print in enum order: Unresolved shows as no-ground, NoMaterial as
                // material-null and NoShape as shape-null.
                return "placed=" + _counts[0] + " shallow=" + _counts[1]
                    + " no-ground=" + _counts[2] + " material-null=" + _counts[3]
                    + " shape-null=" + _counts[4];
            }

            private readonly int[] _counts = new int[5];
        }

        /// <summary>A bounded set of keys that each pass once, until rearmed.</summary>
        public sealed class OnceGate
        {
            public const int Cap = 32;

            public int Count => _seen.Count;

            public bool Due(string key)
            {
                // A key already seen is refused. Once Cap distinct keys have passed, every new key
                // is refused until Rearm. Keys compare ordinally, so case matters.
                if (_seen.Contains(key) || _seen.Count >= Cap) return false;
                _seen.Add(key);
                return true;
            }

            public void Rearm() => _seen.Clear();

            private readonly HashSet<string> _seen
                = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Caches each shader's frostable answer; a null shader counts as frostable.
        /// </summary>
        public sealed class ShaderClasses<TShader> where TShader : class
        {
            public ShaderClasses(Func<TShader, bool> classify) { _classify = classify; }

            public int Count => _known.Count;

            public bool Frostable(TShader shader)
            {
                // A null shader bypasses both the cache and the classifier.
                if (shader == null) return true;
                // The classifier runs once per shader until Clear; later calls return the cached
                // answer even if the classifier would now answer differently.
                return _known.TryGetValue(shader, out var known) ? known : Remember(shader);
            }

            private bool Remember(TShader shader)
            {
                bool value = _classify(shader);
                _known[shader] = value;
                return value;
            }

            public void Clear() => _known.Clear();

            private readonly Func<TShader, bool> _classify;
            /// <summary>
            /// Keyed by the default equality comparer for TShader.
            /// </summary>
            private readonly Dictionary<TShader, bool> _known = new Dictionary<TShader, bool>();
        }

        /// <summary>
        /// A block's snow value as it stood before our writes.
        /// </summary>
        public sealed class SnowBaseline
        {
            public bool Taken { get; private set; }
            public bool HadValue { get; private set; }
            public float Value { get; private set; }
            public bool WasEmpty { get; private set; }
            public bool Dressable { get; private set; }
            public bool Owned { get; private set; }

            /// <summary>The baseline is retaken on first sight and whenever the
            /// block no longer shows our value; dressability is re-proved each
            /// time.</summary>
            public bool Observe(bool blockHasValue, float blockValue,
                bool blockEmpty, float applied, bool slotsAgree)
            {
                // The snapshot is retaken on first sight or when the block no longer shows the
                // applied value. For example, a block reading 0.3 against an applied 0.8 is
                // retaken with Value 0.3.
                if (!Taken || !SnowRestoreNeeded(blockHasValue, blockValue, applied))
                {
                    Taken = true;
                    HadValue = blockHasValue;
                    Value = blockValue;
                    WasEmpty = blockEmpty;
                    // Ownership is dropped with every retake, so a fresh snapshot must prove
                    // dressable again before Restore will act.
                    Owned = false;
                }

                // Recomputed on every call, even without a retake, so a change in slotsAgree can
                // clear Dressable. Owned, once set, stays set until the next retake.
                Dressable = GearDressable(HadValue, WasEmpty, slotsAgree);
                if (Dressable) Owned = true;
                return Dressable;
            }

            /// <summary>
            /// An unowned baseline never asks for a restore.
            /// </summary>
            public SnowRestore Restore(bool blockHasValue, float blockValue, float applied)
                => Owned
                    ? SnowRestoreAction(blockHasValue, blockValue, applied, HadValue)
                    : SnowRestore.Keep;
        }

        public struct GroundLook
        {
            public int Multiply;
            public int Add;

            /// <summary>
            /// A white multiply and a zero add change nothing; Ground returns exactly this look for
            /// a strength of zero or less.
            /// </summary>
            public bool IsNone => Multiply == 0xffffff && Add == 0;

            public bool Same(GroundLook other)
                => Multiply == other.Multiply && Add == other.Add;

            public static readonly GroundLook None = new GroundLook { Multiply = 0xffffff, Add = 0 };
        }

        /// <summary>
        /// Objects carrying snow, by identity, pruned by what went away.
        /// </summary>
        public sealed class SplatLedger<T> where T : class
        {
            public int Count => _carrying.Count;

            public void Mark(T item, bool snowy)
            {
                // Null items are ignored. Marking snowy adds the item and marking it otherwise
                // removes it, so repeated marks leave at most one entry.
                if (item == null) return;
                if (snowy)
                {
                    _carrying.Add(item);
                    return;
                }

                _carrying.Remove(item);
            }

            /// <summary>
            /// The gone callback decides which tracked objects to drop.
            /// </summary>
            public void Forget(Func<T, bool> gone) => _carrying.RemoveWhere(i => gone(i));

            public List<T> Outstanding(IEnumerable<T> queued)
            {
                // The union of carried items and non-null queued items, each once; the list's
                // order follows the set and is not defined.
                var all = new HashSet<T>(_carrying);
                if (queued != null)
                {
                    foreach (var item in queued)
                        if (item != null) all.Add(item);
                }

                return new List<T>(all);
            }

            public void Clear() => _carrying.Clear();

            private readonly HashSet<T> _carrying = new HashSet<T>();
        }

        public enum Retry { Dropped, Resolved, Unresolved }

        /// <summary>
        /// One bounded round: dropped entries leave without cost, resolved
        /// ones spend the budget, unresolved ones spend it and go to the back.
        /// Returns the count spent.
        /// </summary>
        public static int RetryRound<T>(Queue<T> queue, int budget, Func<T, Retry> attempt)
        {
            int spent = 0;
            // The count is snapshotted, so entries requeued in this round are not attempted again
            // in it. Example: queue [a, b, c] with budget 2, where a is dropped, b is unresolved
            // and c is resolved, spends 2 and leaves [b].
            int count = queue.Count;
            while (count-- > 0 && spent < budget)
            {
                var entry = queue.Dequeue();
                var outcome = attempt(entry);
                // Dropped entries neither spend budget nor return to the queue.
                if (outcome == Retry.Dropped) continue;
                spent++;
                if (outcome == Retry.Unresolved) queue.Enqueue(entry);
            }

            return spent;
        }

        /// <summary>
        /// Removes every entry that keep rejects; survivors keep their queue
        /// order. Returns the count removed.
        /// </summary>
        public static int Prune<T>(Queue<T> queue, Func<T, bool> keep)
        {
            int removed = 0;
            // Each entry is dequeued exactly once, and kept ones go to the back; after a full
            // cycle the survivors stand in their original order.
            for (int count = queue.Count; count > 0; count--)
            {
                var entry = queue.Dequeue();
                if (keep(entry)) queue.Enqueue(entry);
                else removed++;
            }

            return removed;
        }

        public enum FloeSite { Place, Shallow, Unresolved }

        public static FloeSite SiteFor(bool groundFound, float groundHeight,
            float waterLevel)
        {
            // No ground hit means Unresolved; otherwise deep water places a floe and anything
            // shallower is Shallow.
            if (!groundFound) return FloeSite.Unresolved;
            return IsDeepWater(groundHeight, waterLevel) ? FloeSite.Place : FloeSite.Shallow;
        }

        public static int Tint(Palette palette, Season season)
        {
            // The season's integer value indexes the palette arrays directly.
            int index = (int)season;
            switch (palette)
            {
                case Palette.Grass: return _grass[index];
                case Palette.Minimap: return MinimapTints[index];
                // Foliage and any palette value outside the enum read the foliage palette.
                default: return _foliage[index];
            }
        }

        public static int Tint(Palette palette, Blend blend)
        {
            // The From and To tints are mixed by the blend's T.
            return Mix(Tint(palette, blend.From), Tint(palette, blend.To), blend.T);
        }

        public static int GrassTint(Blend blend, bool seasonal, bool spring)
        {
            // Without the seasons the grass stays white.
            int full = seasonal ? Tint(Palette.Grass, blend) : 0xffffff;

            // Without spring green the seasonal tint stands.
            if (!spring) return full;
            // Spring green is mixed in at up to half strength, so full spring moves each channel
            // halfway from the seasonal tint, or from white, toward SpringGreen.
            return Mix(full, SpringGreen, Strength(Visual.SpringGrass, blend) * 0.5f);
        }

        public static GroundLook Ground(Blend blend, float strength)
        {
            // Strength is clamped to 0-1 before use.
            strength = Math.Max(0f, Math.Min(1f, strength));
            int from = (int)blend.From;
            int to = (int)blend.To;
            // Multiply and add are blended between the two seasons first, then pulled from neutral
            // toward that result by strength; a strength of 0 returns GroundLook.None for any
            // season.
            int multiply = Mix(_groundMultiply[from], _groundMultiply[to], blend.T);
            int add = Mix(_groundAdd[from], _groundAdd[to], blend.T);
            return new GroundLook
            {
                Multiply = Mix(0xffffff, multiply, strength),
                Add = Mix(0, add, strength)
            };
        }

        /// <summary>
        /// Membership is tested by value in GroundLayers.
        /// </summary>
        public static bool IsGroundLayer(int layer)
            => Array.IndexOf(GroundLayers, layer) >= 0;

        public static float GrassAmount(Blend blend)
        {
            // Defaults to spring on and snow off.
            return GrassAmount(blend, true, false);
        }

        /// <summary>Grass amount: spring adds to it, snow takes from it.</summary>
        public static float GrassAmount(Blend blend, bool spring, bool snow)
        {
            float amount = 1f;
            // Each effect adds its offset from 1 scaled by its own strength. A blend from a
            // winter-owning season into spring at T 0.5 gives spring and snow strengths of 0.5
            // each, so with both on: 1 + 0.5*0.5 - 0.45*0.5 = 1.025.
            if (spring) amount += (SpringGrassAmount - 1f) * Strength(Visual.SpringGrass, blend);
            if (snow) amount += (WinterGrassAmount - 1f) * Strength(Visual.WinterSnow, blend);
            return amount;
        }

        public static float HazeBlend(float strength)
            => Lerp(0f, HazeFogMix, strength);

        public static float HazeTaper(float nativeDensity)
        {
            // At or below the clear density the taper is full, and at or above the none density it
            // is zero. Between them it falls linearly across the 0.009 gap: density 0.0075 gives
            // (0.012 - 0.0075) / 0.009 = 0.5.
            if (nativeDensity <= HazeClearDensity) return 1f;
            if (nativeDensity >= HazeNoneDensity) return 0f;
            return (HazeNoneDensity - nativeDensity) / 0.009f;
        }

        public static float HazeDensity(float strength)
            => Lerp(1f, HazeFogDensity, strength);

        public static float Lerp(float a, float b, float t)
        {
            // t is clamped, so Lerp never extrapolates beyond a or b.
            return a + (b - a) * Math.Max(0f, Math.Min(1f, t));
        }

        public static int Mix(int from, int to, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            // Each 8-bit channel is interpolated separately and rounded with Math.Round's default
            // to-even rule. Mixing 0xffffff with 0x000000 at 0.5 gives 127.5 per channel, which
            // rounds to 128, so the result is 0x808080. Bits above the low 24 are dropped.
            int r = (int)Math.Round(Lerp((from >> 16) & 0xff, (to >> 16) & 0xff, t));
            int g = (int)Math.Round(Lerp((from >> 8) & 0xff, (to >> 8) & 0xff, t));
            int b = (int)Math.Round(Lerp(from & 0xff, to & 0xff, t));
            return (r << 16) | (g << 8) | b;
        }

        public static bool IsFoliageShader(string name) => Has(name, "vegetation");

        public static bool IsGrassShader(string name) => Has(name, "grass");

        public struct Splat { public byte R, G, B, A; }

        /// <summary>
        /// The winter snow blend for one splat sample: G rises with the
        /// strength while the other channels fall away; the ash and mist
        /// shares keep their part of the sample out of the snow.
        /// </summary>
        public static Splat WinterSplat(byte r, byte g, byte b, byte a,
            float strength, float ash = 0f, float mist = 0f)
        {
            // Ash is clamped to 0-1 and mist to whatever ash leaves, so the two shares sum to at
            // most 1. metal, the remainder, sets how far G may rise.
            ash = Math.Max(0f, Math.Min(1f, ash));
            mist = Math.Max(0f, Math.Min(1f - ash, mist));
            float snow = Math.Max(0f, Math.Min(1f, strength)) * TerrainSnowShare;
            float metal = 1f - ash - mist;

            // The start values take the ash share out of R and A and the mist share out of B and
            // A, so snow moves only the rest of each channel.
            float startR = Math.Max(0f, r - ash * 255f);
            float startG = g;
            float startB = Math.Max(0f, b - mist * 255f);
            float startA = Math.Max(0f, a - ash * 255f - mist * 255f);

            // Example with no ash or mist at strength 1, where snow is 0.8: R 100 becomes 20, G 0
            // becomes 204, B 50 becomes 10 and A 200 becomes 40. A pure red pixel with ash 1 comes
            // out unchanged.
            return new Splat
            {
                R = Clamp(r + snow * (0f - startR)),
                G = Clamp(g + snow * (255f * metal - startG)),
                B = Clamp(b + snow * (0f - startB)),
                A = Clamp(a + snow * (0f - startA))
            };
        }

        // Ash is a pure red pixel, mist a pure blue one, both at full alpha.
        private const int AshR = 255;
        private const int AshA = 255;
        private const int MistB = 255;
        private const int MistA = 255;
        public static void LodShares(byte r, byte g, byte b, byte a,
            out float ash, out float mist)
        {
            // Shares are all or nothing: an exactly matching pixel gives 1 and anything else, near
            // matches included, gives 0.
            ash = (r == AshR && g == 0 && b == 0 && a == AshA) ? 1f : 0f;
            mist = (r == 0 && g == 0 && b == MistB && a == MistA) ? 1f : 0f;
        }

        /// <summary>
        /// Rounds, then clamps to 0-255 before narrowing, so overshoot saturates instead of
        /// wrapping.
        /// </summary>
        private static byte Clamp(float v)
            => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));

        public static bool SnowWriteNeeded(bool shaderHasProperty, bool blockHasValue,
            float blockValue, float wanted)
        {
            // The write is skipped when the shader lacks the property or the block already holds
            // the wanted value within 0.001.
            return shaderHasProperty
                && (!blockHasValue || Math.Abs(blockValue - wanted) > 0.001f);
        }

        /// <summary>
        /// Undoing our write only makes sense while our value is still the
        /// one showing — anything else is someone else's, and stays.
        /// </summary>
        public static bool SnowRestoreNeeded(bool blockHasValue, float blockValue,
            float applied)
        {
            // Uses the same 0.001 tolerance as SnowWriteNeeded, so a value this code wrote counts
            // as still showing.
            return blockHasValue && Math.Abs(blockValue - applied) <= 0.001f;
        }

        // Snow share per palette; the minimap takes none.
        public static float SnowShare(Palette palette)
        {
            // Grass takes 0.7, the minimap 0, and foliage or any other palette 0.45.
            switch (palette)
            {
                case Palette.Grass: return 0.7f;
                case Palette.Minimap: return 0f;
                default: return 0.45f;
            }
        }

        public enum Visual { SpringGrass, SummerHaze, WinterSnow, FrozenWater }

        public static float Strength(Visual visual, Blend blend)
        {
            // A visual is 1 in a season that owns it and 0 otherwise, interpolated by T. For
            // example, Summer into Autumn at T 0.25 gives SummerHaze 0.75.
            return Lerp(Owns(visual, blend.From) ? 1f : 0f,
                Owns(visual, blend.To) ? 1f : 0f, blend.T);
        }

        private static bool Owns(Visual visual, Season season)
        {
            switch (visual)
            {
                case Visual.SpringGrass: return season == Season.Spring;
                case Visual.SummerHaze: return season == Season.Summer;
                // WinterSnow and FrozenWater both land here, so both follow winter.
                default: return season == Season.Winter;
            }
        }

        public const float WinterGrassAmount = 0.55f;

        public const int HazeColor = 0xffd9a0;
        public const float HazeFogMix = 0.4f;
        public const float HazeFogDensity = 1.6f;
        public const float HazeClearDensity = 0.003f;
        public const float HazeNoneDensity = 0.012f;
        public const int IceColor = 0xb8dcf0;
        public const int SpringGreen = 0x9cff80;
        public const float IceShare = 0.6f;
        public const int FloeCell = 48;
        public const int FloesPerCell = 3;
        public const string FloeMaterialName = "CyriBex.IceFloe";
        public const int FloeRetryBudget = 6;
        public const int FloeGroundWarnAsks = 5;

        // Layers that count as ground.
        public static readonly int[] GroundLayers = { 0, 1, 2, 8, 11 };

        /// <summary>
        /// The smoothed share of set corners at a point inside a cell.
        /// c0 (-x,-z), c1 (+x,-z), c2 (-x,+z), c3 (+x,+z).
        /// </summary>
        public static float CornerShare(bool c0, bool c1, bool c2, bool c3, float u, float v)
        {
            // Smoothstep shapes the weights so the share eases in and out near cell edges.
            float su = Smooth(u);
            float sv = Smooth(v);
            // Bilinear mix of the set corners: with only c0 set at u = v = 0.5 the share is 0.5 *
            // 0.5 = 0.25, and with all four set it is 1 everywhere.
            float south = (c0 ? 1 - su : 0f) + (c1 ? su : 0f);
            float north = (c2 ? 1 - su : 0f) + (c3 ? su : 0f);
            return south * (1 - sv) + north * sv;
        }

        /// <summary>Hermite smoothstep over [0, 1].</summary>
        public static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            // Inputs are clamped first; 0.25 gives 0.0625 * 2.5 = 0.15625.
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Bytes for width*height*depth at four bytes each, a third more
        /// with mipmaps.
        /// </summary>
        public static long GroundCopyBytes(int width, int height, int depth, bool mips)
        {
            // The cast to long comes before the multiplications, so large sizes do not overflow
            // int. For example, 512 x 512 x 1 gives 1,048,576 bytes; with mips the integer third
            // 349,525 is added, giving 1,398,101.
            long level = (long)width * height * depth * 4;
            return mips ? level + level / 3 : level;
        }

        private static bool Has(string name, string part)
        {
            // A case-insensitive substring test; null or empty is always false.
            return !string.IsNullOrEmpty(name)
                && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public struct Floe
        {
            public float X;
            public float Z;
            public float Size;
            public float Yaw;
        }

        /// <summary>
        /// Three floes at deterministic offsets inside the cell: the same
        /// on every client and across restarts.
        /// </summary>
        public static List<Floe> FloesFor(int cellX, int cellZ)
        {
            var floes = new List<Floe>(FloesPerCell);
            // The seed depends only on the cell coordinates, so a given cell always yields the
            // same floes.
            uint seed = Hash(cellX, cellZ);
            for (int i = 0; i < FloesPerCell; i++)
            {
                seed = Next(seed);
                // Each floe draws four successive values. The low 16 bits over 65536 give an
                // offset in [0, 1), which keeps the floe inside its cell.
                float offX = (seed & 0xffff) / 65536f;
                seed = Next(seed);
                float offZ = (seed & 0xffff) / 65536f;
                seed = Next(seed);
                // 2.5-7m.
                float size = 2.5f + (seed & 0xff) / 255f * 4.5f;
                seed = Next(seed);
                // Yaw falls in [0, 360).
                float yaw = (seed & 0xffff) / 65536f * 360f;

                floes.Add(new Floe
                {
                    X = (cellX + offX) * FloeCell,
                    Z = (cellZ + offZ) * FloeCell,
                    Size = size,
                    Yaw = yaw
                });
            }

            return floes;
        }

        /// <summary>
        /// The cell containing a horizontal coordinate: cells span
        /// [cell*48, cell*48+48).
        /// </summary>
        public static int CellOf(float coordinate)
        {
            // Floor rather than truncation keeps negative coordinates in the right cell: -1 gives
            // -1, 47.9 gives 0 and 48 gives 1.
            return (int)Math.Floor(coordinate / FloeCell);
        }

        private static uint Hash(int a, int b)
        {
            // Folds both coordinates together with multiply and xor in unchecked arithmetic, then
            // applies one generator step.
            return Next((uint)(unchecked(((-2128831035 ^ a) * 16777619 ^ b) * 16777619)));
        }

        private static uint Next(uint h)
        {
            // A xorshift step with shifts 13, 17 and 5.
            h ^= h << 13;
            h ^= h >> 17;
            h ^= h << 5;
            // Zero is a fixed point of xorshift, so it is replaced with a nonzero constant to keep
            // the sequence from sticking at zero.
            return h == 0 ? 0x9E3779B9 : h;
        }
    }
}

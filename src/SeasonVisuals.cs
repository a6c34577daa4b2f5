/*
 * Applies seasonal looks to the loaded world and puts them back: it tints foliage, grass, clutter
 * prefabs, the minimap and water, thins grass, blends snow into terrain vertex colors, sets snow
 * on the local player's gear and places ice floes on water near the player. A persistent Watcher
 * polls each second, and Refresh hashes the season state; on a change it restores everything it
 * touched before reapplying, so originals are saved from restored colors. Grass resets and terrain
 * rebuilds are queued and pumped one per frame. Harmony patches route terrain rebuilds, gear snow
 * refreshes and world shutdown into the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CyriBex.World
{
    public static class SeasonVisuals
    {
        /// <summary>
        /// Foliage and grass each keep their own list of color property names, resolved into shader
        /// IDs in Init and used by Multiply and Adopt.
        /// </summary>
        private static readonly string[] ColorNames = { "_Color" };
        private static readonly string[] GrassColorNames = { "_Color" };
        /// <summary>
        /// Shader property IDs for ColorNames and GrassColorNames, null until Init fills them.
        /// </summary>
        private static int[] _colorIds;
        private static int[] _grassColorIds;
        /// <summary>
        /// The tint setting; it is null before Init and after the ledger cleanup, and TintOn reads
        /// null as off.
        /// </summary>
        private static Setting<bool> _tint;
        private static Harmony _harmony;

        // The settling watcher
        private static int _key;
        /// <summary>
        /// _key holds the hash of the last applied season state, with 0 meaning no tinted pass is
        /// in effect; _state is the text Status reports.
        /// </summary>
        private static string _state = "none";

        // Grass density
        private static ClutterSystem _clutter;
        /// <summary>
        /// _density is the grass factor currently applied, and _baseAmount is the clutter system's
        /// own amount scale, captured when that instance was first seen, so each factor multiplies
        /// the unscaled value.
        /// </summary>
        private static float _density = 1f;
        private static float _baseAmount = 1f;
        /// <summary>
        /// Held stores each touched material and color property with its original color and the
        /// color last written; HeldAt maps the packed key from KeyOf to the entry's index, so each
        /// pair is saved once per pass.
        /// </summary>
        private static readonly List<Saved> Held = new List<Saved>();
        private static readonly Dictionary<long, int> HeldAt = new Dictionary<long, int>();
        /// <summary>
        /// Undo actions for changes that are not held material colors, such as minimap image colors
        /// and the floe root; Restore runs them in reverse.
        /// </summary>
        private static readonly List<Action> Undo = new List<Action>();
        /// <summary>
        /// Reflection handles into private clutter data; when either one is missing, Requeue queues
        /// nothing.
        /// </summary>
        private static readonly FieldInfo PatchesField =
            AccessTools.Field(typeof(ClutterSystem), "m_patches");
        private static readonly FieldInfo ResetField =
            AccessTools.Field(AccessTools.Inner(typeof(ClutterSystem), "PatchData"), "m_reset");
        /// <summary>
        /// Grass patches waiting for a reset, sorted nearest first; each entry keeps the patch
        /// object it was queued for and its squared distance.
        /// </summary>
        private static readonly List<Waiting> Pending = new List<Waiting>();
        private struct Waiting { public Vector2Int Key; public object Patch; public float Distance; }

        // The cold tone snow pulls colors toward
        private static readonly Color SnowTone = new Color32(242, 246, 255, 255);

        // Terrain
        private static readonly MethodInfo RebuildMesh =
            AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
        /// <summary>
        /// Private heightmap members read by reflection; RebuildTerrain does nothing when any of
        /// the three handles is missing.
        /// </summary>
        private static readonly FieldInfo RenderMeshField =
            AccessTools.Field(typeof(Heightmap), "m_renderMesh");
        private static readonly FieldInfo CollisionMeshField =
            AccessTools.Field(typeof(Heightmap), "m_collisionMesh");
        /// <summary>
        /// Reused buffer for one mesh's vertex colors in Splatted.
        /// </summary>
        private static readonly List<Color32> Splat = new List<Color32>();
        /// <summary>
        /// Heightmaps waiting for a rebuild, sorted farthest first so PumpTerrain can take the
        /// nearest off the end.
        /// </summary>
        private static readonly List<Heightmap> TerrainQueue = new List<Heightmap>();
        // The heightmaps last left snow-blended
        private static readonly SeasonVisualRules.SplatLedger<Heightmap> Snowy =
            new SeasonVisualRules.SplatLedger<Heightmap>();
        // Corner biomes of a full-detail heightmap, for the ash and mist shares
        private static readonly FieldInfo CornersField =
            AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
        /// <summary>
        /// UV0 of the mesh being splatted and the per-corner ash and mist flags from Excluded,
        /// reused across calls because Splatted runs on every rebuild.
        /// </summary>
        private static readonly List<Vector2> SplatUv = new List<Vector2>();
        private static readonly bool[] CornerAsh = new bool[4];
        private static readonly bool[] CornerMist = new bool[4];
        // Snow cover of the current pass
        private static float _snowCover;
        /// <summary>
        /// _terrainSnow is the clamped snow share the terrain was last set to, and Splatted blends
        /// with it; _ice is the frozen water strength that CheckWater keeps applying.
        /// </summary>
        private static float _terrainSnow;
        private static float _ice;
        // Snow on worn gear, written through a per-renderer property block
        private static readonly int SnowCoverId = Shader.PropertyToID("_SnowCover");
        /// <summary>
        /// Gear renderers that were given a snow value, each with the baseline needed to put it
        /// back.
        /// </summary>
        private static readonly List<DressedGear> Dressed = new List<DressedGear>();
        private static readonly List<Material> CapeMaterials = new List<Material>();
        /// <summary>
        /// Scratch lists for renderer lookups and slot materials; SlotSnow holds the _SnowCover
        /// value of every slot on the renderer SnowMaterial read last.
        /// </summary>
        private static readonly List<Renderer> CapeRenderers = new List<Renderer>();
        // Which gear shaders take snow, decided once per shader
        private static readonly SeasonVisualRules.ShaderClasses<Shader> GearShaders =
            new SeasonVisualRules.ShaderClasses<Shader>(
                shader => SeasonVisualRules.GearFrostable(shader.name));
        private static readonly List<float> SlotSnow = new List<float>();
        /// <summary>
        /// _caped is the appearance component last dressed, _capeApplied the coverage written on
        /// the last pass, _capeFrames the number of forced reruns left and _capeNext the next poll
        /// time.
        /// </summary>
        private static VisEquipment _caped;
        private static float _capeApplied;
        private static int _capeFrames;
        private static float _capeNext;
        private static MaterialPropertyBlock _capeBlock;

        // Water
        private static readonly int[] WaterIds = Ids("_ColorTop", "_ColorBottom",
            "_ColorBottomShallow", "_SurfaceColor", "_FoamColor");
        /// <summary>
        /// The rules' ice color as an opaque Unity color; water and floes are pulled toward it.
        /// </summary>
        private static readonly Color IceTone = ToColor(SeasonVisualRules.IceColor);

        // Ice floes in the cells around the player
        private static GameObject _floeRoot;
        /// <summary>
        /// _floeMaterial is a private copy destroyed along with the floes, while _floeMesh is a
        /// borrowed primitive mesh and is kept.
        /// </summary>
        private static Material _floeMaterial;
        private static Mesh _floeMesh;
        /// <summary>
        /// Next allowed probe times for the floe material and shape; _floeMisses counts failed
        /// material searches, and _floeSearchOff stops further searches until RearmFloes.
        /// </summary>
        private static float _floeMaterialNextTry;
        private static float _floeShapeNextTry;
        private static int _floeMisses;
        private static bool _floeSearchOff;
        /// <summary>
        /// Packed key of the cell the last cell pass was centered on; long.MinValue forces the next
        /// pass.
        /// </summary>
        private static long _floeCenter = long.MinValue;
        /// <summary>
        /// Counts of floe sites by their last reported branch, kept in step by Tally and
        /// ForgetCell.
        /// </summary>
        private static readonly SeasonVisualRules.FloeLedger FloeBranches =
            new SeasonVisualRules.FloeLedger();
        /// <summary>
        /// Lets each floe warning key log once until it is rearmed.
        /// </summary>
        private static readonly SeasonVisualRules.OnceGate FloeWarned =
            new SeasonVisualRules.OnceGate();
        /// <summary>
        /// Sites that could not be placed yet; RetryFloes works through them one budget at a time.
        /// </summary>
        private static readonly Queue<FloeSite> FloeTodo = new Queue<FloeSite>();
        /// <summary>
        /// Live cells keyed by CellKey.
        /// </summary>
        private static readonly Dictionary<long, FloeCell> FloeCells =
            new Dictionary<long, FloeCell>();
        // The floes copy an in-game material, set _Color to the ice tone and _Cutoff to 0
        private static readonly int FloeColorId = Shader.PropertyToID("_Color");
        private static readonly int FloeCutoffId = Shader.PropertyToID("_Cutoff");
        /// <summary>
        /// Candidates and their materials are kept in parallel lists, and PickFloeCandidate clears
        /// both after choosing.
        /// </summary>
        private static readonly List<SeasonVisualRules.FloeCandidate> FloeCandidates =
            new List<SeasonVisualRules.FloeCandidate>();
        // The material behind each candidate, by the same index
        private static readonly List<Material> FloeCandidateMaterials = new List<Material>();
        /// <summary>
        /// Material of the last chosen candidate, which FloeMaterial copies.
        /// </summary>
        private static Material FloeCandidateMaterial;
        // What the last primitive probe round tried, kept for diagnostics
        private static readonly StringBuilder FloeAttemptLog = new StringBuilder();
        /// <summary>
        /// Attempt text of the last search that reached the primitive step, otherwise null.
        /// </summary>
        private static string _floeAttempts;
        // The season the floe search was last armed for
        private static System.Nullable<Season> _floeSeason;
        /// <summary>
        /// Center cell of the last cell pass, passed to the ground warning check together with a
        /// site's cell.
        /// </summary>
        private static int _floeCx;
        private static int _floeCz;
        private static string _floeSource;
        /// <summary>
        /// Scratch list of cell keys to drop, because a dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<long> FloeDrop = new List<long>();

        /// <summary>
        /// One dressed gear renderer together with the snow baseline recorded for it.
        /// </summary>
        private sealed class DressedGear
        {
            public Renderer Renderer;
            // The snow value the renderer had before it was dressed
            public readonly SeasonVisualRules.SnowBaseline Baseline =
                new SeasonVisualRules.SnowBaseline();
        }

        /// <summary>
        /// Drives the module from a persistent object: each frame it pumps one grass patch and one
        /// terrain rebuild and polls the cape, and once per unscaled second it runs Refresh and
        /// CheckWater.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            private float _next;
            private void Update()
            {
                if (Pending.Count > 0) PumpGrass();
                if (TerrainQueue.Count > 0) PumpTerrain();
                CheckCape();
                // Unscaled time keeps the one-second poll running even when the game's time scale
                // is changed or set to zero.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 1f;
                Refresh();
                CheckWater();
            }

            // A gear refresh reruns the cape pass for a few frames
            private void LateUpdate()
            {
                if (_capeFrames <= 0) return;
                _capeFrames--;
                // The rerun is forced so the half-second throttle in CheckCape does not skip it.
                CheckCape(true);
            }
        }

        /// <summary>
        /// Harmony hooks: world shutdown releases every change without terrain rebuilds, every
        /// terrain mesh rebuild is followed by the snow blend, and a gear snow refresh schedules
        /// cape reruns.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPrefix]
            private static void WorldDestroyed()
            {
                SafeRegister.Run("SeasonVisuals.OnDestroy", () => Release(false));
            }

            [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
            [HarmonyPostfix]
            private static void MeshRebuilt(Heightmap __instance)
            {
                // As a postfix this runs after every rebuild, whether queued here or started by
                // the game, so terrain the game rebuilds still gets the current snow.
                Splatted(__instance);
            }

            [HarmonyPatch(typeof(VisEquipment), "RefreshSnowLevel")]
            [HarmonyPostfix]
            private static void GearRefreshed(VisEquipment __instance)
            {
                GearChanged(__instance);
            }

            [HarmonyPatch(typeof(ZNet), "StopAll")]
            [HarmonyPrefix]
            private static void WorldStopped()
            {
                SafeRegister.Run("SeasonVisuals.StopAll", () => Release(false));
            }
        }

        /// <summary>
        /// Every seasonal visual follows the one tint setting while seasons are enabled.
        /// </summary>
        internal static bool TintOn { get { return _tint != null && _tint.Value && Seasons.Enabled; } }
        /// <summary>
        /// All four switches return TintOn, so every feature turns on and off together with the
        /// tint.
        /// </summary>
        internal static bool SpringOn { get { return TintOn; } }
        internal static bool SnowOn { get { return TintOn; } }
        internal static bool IceOn { get { return TintOn; } }
        internal static bool AnyOn { get { return TintOn; } }

        /// <summary>
        /// Needs to run before anything else: it resolves property IDs, hooks the setting so a
        /// change forces a pass, installs the patches, creates the persistent watcher host and
        /// registers cleanup.
        /// </summary>
        public static void Init(Setting<bool> tint)
        {
            _colorIds = Ids(ColorNames);
            _grassColorIds = Ids(GrassColorNames);
            _tint = tint;
            _tint.Changed += Recheck;
            _harmony = new Harmony("miteren.cyribex.world.seasonvisuals");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "world season visuals");

            GameObject host = new GameObject("CyriBex.SeasonVisuals");
            // Kept across scene loads, so one watcher serves every world.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Watcher>();
            LedgerTrack.Object(host, "world season visuals host");

            // Cleanup unhooks the setting and nulls it so TintOn reads false, then releases with
            // terrain rebuilds and disposes the ground looks.
            Ledger.Add("world season visuals state", () =>
            {
                if (_tint != null) _tint.Changed -= Recheck;
                _tint = null;
                Release(true);
                SeasonGround.Dispose();
            });
        }

        /// <summary>
        /// Maps property names to shader IDs in the same order; for example, five water names give
        /// five IDs.
        /// </summary>
        private static int[] Ids(params string[] names)
        {
            int[] ids = new int[names.Length];
            for (int i = 0; i < names.Length; i++) ids[i] = Shader.PropertyToID(names[i]);
            return ids;
        }

        /// <summary>
        /// A setting change forces a full pass even when the key would stay the same.
        /// </summary>
        internal static void Recheck() { Refresh(true); }

        /// <summary>
        /// Puts every seasonal change back. World teardown passes false and skips the terrain
        /// rebuilds.
        /// </summary>
        internal static void Release(bool rebuildTerrain = true)
        {
            // Restore goes first because it also runs the undo list, which destroys the floes, and
            // puts the gear snow values back.
            Restore();
            SeasonGround.Release();
            // With now set, a changed factor clears all grass at once instead of queueing
            // per-patch resets.
            SetDensity(1, now: true);
            SeasonHaze.Set(0f);
            _snowCover = 0f;
            _ice = 0f;
            RestoreTerrain(rebuildTerrain);
            // A zero key makes the next pass with seasons on run in full.
            _key = 0;
            _state = "none";
            // Clearing the season makes the next pass rearm the floe search.
            _floeSeason = null;
            RearmFloes();
            _capeBlock = null;
            CapeRenderers.Clear();
            CapeMaterials.Clear();
            GearShaders.Clear();
        }

        // Watcher

        private static void Refresh(bool force = false)
        {
            // Nothing to do before a character is loaded
            if (SeasonVisualRules.WaitForPlayer(ZNet.instance != null, Player.m_localPlayer != null, force))
                return;

            // on needs both the tint switch and a loaded character; while it is false, the key
            // stays 0.
            bool on = AnyOn && Player.m_localPlayer != null;

            int key = 0;
            if (on)
            {
                SeasonClock.Info info = Seasons.Info;
                // A 17/31 hash over everything the looks depend on: season, day, season length,
                // the override and hold flags, and the feature switches. A changed input normally
                // changes the key.
                key = 17;
                key = (key * 31) + (int)info.Season;
                key = (key * 31) + info.Day;
                key = (key * 31) + info.Length;
                key = (key * 31) + (Seasons.Override.HasValue ? 1 : 0);
                key = (key * 31) + (Seasons.Holding ? 1 : 0);
                key = (key * 31) + (TintOn ? 1 : 0);
                key = (key * 31) + (SpringOn ? 1 : 0);
                key = (key * 31) + (SnowOn ? 1 : 0);
                key = (key * 31) + (IceOn ? 1 : 0);
                key = (key * 31) + (SeasonHaze.On ? 1 : 0);
                // 0 is reserved for the off state, so a hash that lands on 0 becomes 1.
                if (key == 0) key = 1;
            }

            // An unchanged state needs no pass unless forced
            if (key == _key && !force) return;
            // The key is stored before the work begins, so a pass that throws is not run again
            // until the state changes or a pass is forced.
            _key = key;

            // Every material currently loaded, classified once for this pass
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            // kinds[i] describes all[i]; Restore and ApplyColors depend on the two arrays staying
            // aligned.
            byte[] kinds = Classify(all);

            // Everything goes back to its original first; what is still tinted is taken again below
            Restore(all, kinds);

            // Off path: the materials are already back, so only density, terrain, ground, haze and
            // the cached strengths are reset.
            if (!on)
            {
                SetDensity(1);
                SetTerrain(0f);
                SeasonGround.Set(SeasonVisualRules.GroundLook.None);
                SeasonHaze.Set(0f);
                _snowCover = 0f;
                _ice = 0f;
                _state = "none";
                return;
            }

            // A new season rearms the floe search
            if (_floeSeason != Seasons.Info.Season)
            {
                _floeSeason = Seasons.Info.Season;
                RearmFloes();
            }
            // The blend carries the position inside the season transition (shown as t in the
            // status), and every strength below is read from it.
            SeasonVisualRules.Blend blend = SeasonVisualRules.Transition(
                Seasons.Info, Seasons.Override.HasValue, Seasons.Holding);

            // SetTerrain only queues rebuilds, so the terrain catches up over the following frames
            // while colors change in this pass.
            SetDensity(SeasonVisualRules.GrassAmount(blend, SpringOn, SnowOn));
            SeasonHaze.Set(SeasonHaze.On
                ? SeasonVisualRules.Strength(SeasonVisualRules.Visual.SummerHaze, blend) : 0f);
            float snow = SnowOn
                ? SeasonVisualRules.Strength(SeasonVisualRules.Visual.WinterSnow, blend) : 0f;
            _snowCover = snow;
            SetTerrain(snow);
            SeasonGround.Set(TintOn
                ? SeasonVisualRules.Ground(blend, 1f) : SeasonVisualRules.GroundLook.None);

            // Colors are applied after Restore, so Multiply saves the restored colors as the
            // originals.
            if (TintOn || SpringOn || SnowOn)
            {
                ApplyColors(blend, snow, all, kinds);
            }

            // Gear gets snow only while there is snow; with none, Restore has already put the gear
            // back.
            if (snow > 0f) ApplyCapes(snow);

            _ice = IceOn ? SeasonVisualRules.Strength(
                SeasonVisualRules.Visual.FrozenWater, blend) : 0f;
            // Water is tinted toward ice and the floe root is created only while the ice strength
            // is above zero.
            if (_ice > 0f) ApplyWater(_ice);

            // Invariant two-decimal formatting keeps the status text the same under any locale.
            _state = Seasons.Info.Season + " " + Seasons.Info.Day + "/" + Seasons.Info.Length
                + " t=" + blend.T.ToString("0.00", CultureInfo.InvariantCulture)
                + " touched=" + Held.Count + " grass=" + _density.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One-line diagnostic with the last pass's state and the live floe, tint, snow, haze and
        /// ice values.
        /// </summary>
        public static string Status()
        {
            return "season visuals: " + _state
                + " floes=" + FloeCount
                + " tint=" + TintOn
                + " snow=" + _snowCover.ToString("0.00", CultureInfo.InvariantCulture)
                + " haze=" + SeasonHaze.Strength.ToString("0.00", CultureInfo.InvariantCulture)
                + " ice=" + _ice.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Grass

        private static void SetDensity(float factor, bool now = false)
        {
            ClutterSystem system = ClutterSystem.instance;
            // Without a clutter system nothing can be scaled, so the cached instance and density
            // are reset and a new system is picked up fresh.
            if (system == null)
            {
                _clutter = null;
                _density = 1f;
                Pending.Clear();
                return;
            }
            // For a new clutter instance, its current amount scale becomes the base and the
            // density starts at 1, because nothing has been scaled on it yet.
            if (!ReferenceEquals(system, _clutter))
            {
                _clutter = system;
                _baseAmount = system.m_amountScale;
                _density = 1f;
                Pending.Clear();
            }

            // Changes under 0.001 are ignored. Example: with a base of 1.5, a factor of 0.6 writes
            // 0.9, and asking for 0.6 again returns here.
            if (Math.Abs(factor - _density) < 0.001f) return;
            _density = factor;
            system.m_amountScale = _baseAmount * factor;
            // Older queued patches are dropped before requeueing under the new scale.
            Pending.Clear();

            // now resets all grass at once; otherwise PumpGrass resets the patches one per frame.
            if (now) system.ClearAll();
            else Requeue(system);
        }

        /// <summary>
        /// Queues every grass patch for a rebuild under the new density. m_patches is private,
        /// so the dictionary comes off the instance by reflection.
        /// </summary>
        private static void Requeue(ClutterSystem system)
        {
            IDictionary patches = PatchesField == null
                ? null : PatchesField.GetValue(system) as IDictionary;
            Player player = Player.m_localPlayer;
            // Nothing is queued without the patch dictionary, the reset field and a player
            // position to sort by.
            if (patches == null || ResetField == null || player == null) return;

            Vector3 watch = player.transform.position;
            foreach (DictionaryEntry entry in patches)
            {
                // Keys are Vector2Int patch coordinates, and only the x and z offsets of the patch
                // center count toward the distance.
                Vector2Int key = (Vector2Int)entry.Key;
                Vector3 center = system.GetVegPatchCenter(key);
                float dx = center.x - watch.x;
                float dz = center.z - watch.z;
                Pending.Add(new Waiting { Key = key, Patch = entry.Value, Distance = (dx * dx) + (dz * dz) });
            }
            // Nearest the player first
            Pending.Sort((x, y) => x.Distance.CompareTo(y.Distance));
        }

        private static void PumpGrass()
        {
            ClutterSystem system = ClutterSystem.instance;
            IDictionary patches = system == null || PatchesField == null
                ? null : PatchesField.GetValue(system) as IDictionary;
            // A replaced clutter system invalidates every queued entry.
            if (patches == null || !ReferenceEquals(system, _clutter))
            {
                Pending.Clear();
                return;
            }

            while (Pending.Count > 0)
            {
                // Stale entries, whose key is gone or now holds a different patch object, are
                // dropped, and the loop continues until one real reset is done.
                Waiting wait = Pending[0];
                Pending.RemoveAt(0);
                // Only the patch that was queued, one per frame
                if (patches.Contains(wait.Key) && patches[wait.Key] == wait.Patch)
                {
                    ResetField.SetValue(wait.Patch, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque color. Example: 0x80FF00 gives (128/255, 1, 0, 1).
        /// </summary>
        private static Color ToColor(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        /// <summary>
        /// Packs the material instance ID into the high 32 bits and the property ID into the low
        /// 32. The uint cast stops a negative property ID from sign-filling the high half. Example:
        /// instance 5 and property 7 give 5·2^32 + 7.
        /// </summary>
        private static long KeyOf(Material m, int id)
        {
            return (((long)m.GetInstanceID()) << 32) ^ (uint)id;
        }

        /// <summary>
        /// Returns the Held index for a material and property, registering the pair the first time
        /// it is seen, or -1 when the material is null or lacks the property. Normally the current
        /// color is saved as the original. With adoptOnly, the pair is registered only when
        /// FindSource finds a related held entry showing the same color, and that entry's original
        /// is used instead.
        /// </summary>
        private static int Slot(Material m, int id, bool adoptOnly)
        {
            if (m == null || !m.HasProperty(id)) return -1;
            long key = KeyOf(m, id);
            int index;
            // A pair already held keeps its first original, so repeated Multiply calls within one
            // pass never save a tinted color.
            if (HeldAt.TryGetValue(key, out index)) return index;

            Color current = m.GetColor(id);
            int source = adoptOnly ? FindSource(m, id, current) : -1;
            if (source < 0 && adoptOnly) return -1;

            // The index is recorded before the add, so it equals the new entry's position.
            HeldAt[key] = Held.Count;
            Held.Add(new Saved
            {
                Material = m, Id = id, Color = source < 0 ? current : Held[source].Color, Shown = current
            });
            return Held.Count - 1;
        }

        /// <summary>
        /// A copy counts as related when it is a different object with the very same shader object
        /// and the same base name under the rules.
        /// </summary>
        private static bool Related(Material source, Material m)
        {
            return source != null && !ReferenceEquals(source, m)
                && ReferenceEquals(source.shader, m.shader)
                && SeasonVisualRules.BaseName(source.name) == SeasonVisualRules.BaseName(m.name);
        }

        /// <summary>
        /// Linear scan for a held entry with the same property whose last written color equals
        /// current exactly on all four channels.
        /// </summary>
        private static int FindSource(Material m, int id, Color current)
        {
            for (int i = 0; i < Held.Count; i++)
            {
                Saved r = Held[i];
                if (r.Id == id && r.Shown.r == current.r && r.Shown.g == current.g
                    && r.Shown.b == current.b && r.Shown.a == current.a
                    && Related(r.Material, m)) return i;
            }
            return -1;
        }

        /// <summary>Multiplies a material color group by a seasonal tint.</summary>
        private static void Multiply(Material m, int[] ids, Color tint,
            float snowCover = 0f, Color? toward = null)
        {
            // toward replaces SnowTone as the color the cover pulls toward
            Color snow = toward ?? SnowTone;
            for (int i = 0; i < ids.Length; i++)
            {
                // Each property is tinted from its saved original, not from the displayed color,
                // so tints do not compound across calls.
                int slot = Slot(m, ids[i], false);
                if (slot < 0) continue;
                Color seasoned = Held[slot].Color;
                // Example: original (0.5, 0.8, 0.4) with tint (1, 0.9, 0.5) gives (0.5, 0.72,
                // 0.2); alpha is kept.
                Color shaded = new Color(seasoned.r * tint.r, seasoned.g * tint.g, seasoned.b * tint.b,
                    seasoned.a);
                // Snow whitens by pulling components toward the cold tone at the computed share.
                if (snowCover > 0f)
                {
                    // Continuing the example, a cover of 0.5 toward the snow tone (about 0.949,
                    // 0.965, 1) gives roughly (0.72, 0.84, 0.6).
                    shaded = new Color(
                        Mathf.Lerp(shaded.r, snow.r, snowCover),
                        Mathf.Lerp(shaded.g, snow.g, snowCover),
                        Mathf.Lerp(shaded.b, snow.b, snowCover), shaded.a);
                }

                // Setting the same value back still costs, so only write on a change
                if (m.GetColor(ids[i]) != shaded) m.SetColor(ids[i], shaded);

                // Shown records the written color so Adopt can later recognize copies made from
                // this material.
                Saved updated = Held[slot];
                updated.Shown = shaded;
                Held[slot] = updated;
            }
        }

        /// <summary>
        /// Before a restore, takes up copies of tinted materials made since (same shader and base
        /// name, showing the tinted color), so they go back to the original too.
        /// </summary>
        private static void Adopt(Material[] all, byte[] kinds)
        {
            // With nothing held, there is nothing a copy could be matched to.
            if (Held.Count == 0) return;
            for (int i = 0; i < all.Length; i++)
            {
                if (kinds[i] == 0) continue;
                int[] ids = kinds[i] == 1 ? _grassColorIds : _colorIds;
                for (int k = 0; k < ids.Length; k++) Slot(all[i], ids[k], true);
            }
            // Water surface copies are checked against the water color IDs.
            List<WaterVolume> instances = WaterVolume.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                Material water = WaterOf(instances[i]);
                for (int k = 0; k < WaterIds.Length; k++) Slot(water, WaterIds[k], true);
            }
        }

        /// <summary>
        /// Sorts each material by its shader: 1 grass, 2 foliage, 0 anything else.
        /// </summary>
        private static byte[] Classify(Material[] all)
        {
            byte[] kinds = new byte[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                Material m = all[i];
                // Null materials or shaders stay at 0 and are skipped everywhere.
                if (m == null || m.shader == null) continue;
                string shader = m.shader.name;
                if (SeasonVisualRules.IsGrassShader(shader)) kinds[i] = 1;
                else if (SeasonVisualRules.IsFoliageShader(shader)) kinds[i] = 2;
            }
            return kinds;
        }

        private static void Restore(Material[] all = null, byte[] kinds = null)
        {
            if (Held.Count > 0)
            {
                // Callers other than Refresh pass no arrays, so the materials are gathered and
                // classified here.
                if (all == null)
                {
                    all = Resources.FindObjectsOfTypeAll<Material>();
                    kinds = Classify(all);
                }
                // Adoption happens before the originals are written back, while tinted copies
                // still match Shown.
                Adopt(all, kinds);
            }

            // Undone in the opposite order they were taken, so two passes on the same color
            // go back to their actual origin instead of an intermediate one.
            for (int i = Undo.Count - 1; i >= 0; i--)
            {
                // A failing undo is logged and the remaining ones still run.
                try { Undo[i](); } catch (Exception ex) { MwLog.Warn("season visuals undo: " + ex.Message); }
            }
            Undo.Clear();

            for (int i = 0; i < Held.Count; i++)
            {
                Saved r = Held[i];
                // Destroyed materials, and ones that no longer have the property, are skipped.
                if (r.Material != null && r.Material.HasProperty(r.Id)) r.Material.SetColor(r.Id, r.Color);
            }
            RestoreCapes();
            Held.Clear();
            HeldAt.Clear();
        }

        /// <summary>
        /// The seasonal tint of a palette, or white when the tint is off.
        /// </summary>
        private static Color Seasonal(SeasonVisualRules.Palette palette, SeasonVisualRules.Blend blend)
        {
            // Multiplying by white leaves colors unchanged.
            return ToColor(TintOn ? SeasonVisualRules.Tint(palette, blend) : 0xFFFFFF);
        }

        /// <summary>
        /// Foliage and grass and minimap.
        /// </summary>
        private static void ApplyColors(SeasonVisualRules.Blend blend, float snow, Material[] all, byte[] kinds)
        {
            Color foliageTint = Seasonal(SeasonVisualRules.Palette.Foliage, blend);
            // Grass uses its own tint rule, which also takes the spring switch into account.
            Color grassTint = ToColor(SeasonVisualRules.GrassTint(blend, TintOn, SpringOn));
            ApplyMaterials(foliageTint, grassTint, snow, all, kinds);
            // The minimap is tinted only with the tint on, and its image color change goes through
            // Undo.
            if (TintOn) ApplyMinimap(ToColor(SeasonVisualRules.Tint(SeasonVisualRules.Palette.Minimap, blend)));
        }

        /// <summary>
        /// One pass over the classified materials, then the clutter prefabs' own materials.
        /// </summary>
        private static void ApplyMaterials(Color foliage, Color grass, float snow,
            Material[] all, byte[] kinds)
        {
            for (int i = 0; i < all.Length; i++)
            {
                // Grass materials are tinted whenever this runs, foliage only with tint or snow
                // on; each takes the snow cover scaled by its palette's share.
                if (kinds[i] == 1)
                {
                    Multiply(all[i], _grassColorIds, grass,
                        snow * SeasonVisualRules.SnowShare(SeasonVisualRules.Palette.Grass));
                }
                else if (kinds[i] == 2 && (TintOn || SnowOn))
                {
                    Multiply(all[i], _colorIds, foliage,
                        snow * SeasonVisualRules.SnowShare(SeasonVisualRules.Palette.Foliage));
                }
            }

            // The grass prefabs ClutterSystem spawns from take the grass tint as well
            List<ClutterSystem.Clutter> clutter = ClutterSystem.instance == null
                ? null : ClutterSystem.instance.m_clutter;
            if (clutter == null) return;
            for (int i = 0; i < clutter.Count; i++)
            {
                // Prefab materials may also be in the loaded list; Slot then reuses the held
                // entry, finds the color already set and writes nothing.
                GameObject prefab = clutter[i] == null ? null : clutter[i].m_prefab;
                if (prefab == null) continue;
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in renderer.sharedMaterials)
                    {
                        Multiply(m, _grassColorIds, grass,
                            snow * SeasonVisualRules.SnowShare(SeasonVisualRules.Palette.Grass));
                    }
                }
            }
        }

        /// <summary>
        /// Snow on the ground: every loaded heightmap rebuilds its render mesh, and the rebuild
        /// postfix (Splatted) blends its vertex colors toward snow. Unless now, the rebuilds are
        /// queued and run nearest the player first.
        /// </summary>
        private static void SetTerrain(float snow, bool now = false)
        {
            // Example: 1.3 clamps to 1, and a value within 0.001 of the last one returns without
            // queueing anything.
            snow = Mathf.Clamp01(snow);
            if (Math.Abs(snow - _terrainSnow) < 0.001f) return;
            _terrainSnow = snow;

            // Destroyed heightmaps are dropped from the snow ledger before the new round.
            Snowy.Forget(h => h == null);
            TerrainQueue.Clear();

            List<IMonoUpdater> instances = Heightmap.Instances;
            Player player = Player.m_localPlayer;
            Vector3 near = player == null ? Vector3.zero : player.transform.position;
            for (int i = 0; i < instances.Count; i++)
            {
                // Heightmap.Instances is typed by the updater interface, so entries that are not
                // heightmaps are skipped.
                Heightmap heightmap = instances[i] as Heightmap;
                if (heightmap == null) continue;
                // now rebuilds at once; otherwise each rebuild waits for PumpTerrain, one per
                // frame.
                if (now) RebuildTerrain(heightmap);
                else TerrainQueue.Add(heightmap);
            }

            // Farthest first in the list, since the pump takes from the end
            if (TerrainQueue.Count == 0) return;
            // Squared x/z distances are computed once into a dictionary, so the sort compares
            // cached values.
            Dictionary<Heightmap, float> keys = new Dictionary<Heightmap, float>(TerrainQueue.Count);
            for (int i = 0; i < TerrainQueue.Count; i++)
            {
                Vector3 offset = TerrainQueue[i].transform.position - near;
                keys[TerrainQueue[i]] = (offset.x * offset.x) + (offset.z * offset.z);
            }
            // Comparing y against x sorts in descending order, which puts the largest distance
            // first.
            TerrainQueue.Sort((x, y) => keys[y].CompareTo(keys[x]));
        }

        /// <summary>
        /// Rebuilds the heightmaps left snow-blended back to their own colors. On shutdown the
        /// rebuilds are skipped.
        /// </summary>
        private static void RestoreTerrain(bool rebuild)
        {
            // Zeroed before rebuilding, so Splatted leaves each rebuilt mesh in its own colors.
            _terrainSnow = 0f;
            // The heightmaps still queued are passed to the ledger, which returns the ones to
            // rebuild.
            Heightmap[] awaiting = TerrainQueue.ToArray();
            TerrainQueue.Clear();
            if (rebuild)
            {
                List<Heightmap> touched = Snowy.Outstanding(awaiting);
                for (int i = 0; i < touched.Count; i++) RebuildTerrain(touched[i]);
            }
            Snowy.Clear();
        }

        private static void PumpTerrain()
        {
            while (TerrainQueue.Count > 0)
            {
                // Takes from the end, where the nearest heightmap sits; destroyed ones are skipped
                // without using up the frame.
                Heightmap heightmap = TerrainQueue[TerrainQueue.Count - 1];
                TerrainQueue.RemoveAt(TerrainQueue.Count - 1);
                if (heightmap != null)
                {
                    RebuildTerrain(heightmap);
                    return;
                }
            }
        }

        private static void RebuildTerrain(Heightmap h)
        {
            if (h == null || RebuildMesh == null || RenderMeshField == null
                || CollisionMeshField == null) return;
            // Heightmaps without a built mesh are left alone
            Mesh collision = CollisionMeshField.GetValue(h) as Mesh;
            if (collision == null || collision.vertexCount == 0 || RenderMeshField.GetValue(h) == null) return;
            // The invoke triggers the MeshRebuilt postfix, which either applies the snow blend or
            // marks the heightmap as unblended.
            try { RebuildMesh.Invoke(h, null); }
            catch (Exception ex)
            {
                // A per-patch failure, not a reason to stop the whole refresh
                if (_rebuildWarned) return;
                // Only the first failure is logged; the flag is never reset, so later failures
                // stay silent.
                _rebuildWarned = true;
                MwLog.Warn("season visuals terrain rebuild: " + ex.Message);
            }
        }

        private static bool _rebuildWarned;

        /// <summary>
        /// Which of the four corner biomes of a heightmap take an ash or a mist share.
        /// </summary>
        private static void Excluded(Heightmap heightmap, bool[] ash, bool[] mist)
        {
            // A missing or short corner array, or a null corner, is read as a zero color.
            BiomeSector[] corners = CornersField == null
                ? null : CornersField.GetValue(heightmap) as BiomeSector[];
            for (int i = 0; i < 4; i++)
            {
                Color32 biomeColor = corners == null || i >= corners.Length || corners[i] == null
                    ? new Color32() : Heightmap.GetBiomeColor(corners[i]);
                float ashShare;
                float mistShare;
                SeasonVisualRules.LodShares(biomeColor.r, biomeColor.g, biomeColor.b, biomeColor.a, out ashShare, out mistShare);
                // Only whether a share exists is kept; CornerShare then interpolates these flags
                // per vertex.
                ash[i] = ashShare > 0f;
                mist[i] = mistShare > 0f;
            }
        }

        private static void Splatted(Heightmap heightmap)
        {
            if (RenderMeshField == null) return;
            // Without snow the rebuild left the heightmap's own colors
            if (_terrainSnow <= 0f) { Snowy.Mark(heightmap, false); return; }

            Mesh mesh = RenderMeshField.GetValue(heightmap) as Mesh;
            if (mesh == null) return;
            mesh.GetColors(Splat);

            // A distant LOD mesh takes the shares from its own vertex colors, a full-detail one
            // from its corner biomes
            bool flat = heightmap.IsDistantLod;
            bool hasCorners = false;
            if (!flat)
            {
                Excluded(heightmap, CornerAsh, CornerMist);
                // Channel 0 UVs place each vertex between the four corners.
                mesh.GetUVs(0, SplatUv);
                // When no corner takes either share, every vertex gets 0 for both and the UVs are
                // not used.
                hasCorners = CornerAsh[0] || CornerAsh[1] || CornerAsh[2] || CornerAsh[3]
                    || CornerMist[0] || CornerMist[1] || CornerMist[2] || CornerMist[3];
            }

            for (int i = 0; i < Splat.Count; i++)
            {
                Color32 v = Splat[i];
                float ash = 0f;
                float mist = 0f;
                if (flat) SeasonVisualRules.LodShares(v.r, v.g, v.b, v.a, out ash, out mist);
                else if (hasCorners && i < SplatUv.Count)
                {
                    ash = SeasonVisualRules.CornerShare(CornerAsh[0], CornerAsh[1], CornerAsh[2],
                        CornerAsh[3], SplatUv[i].x, SplatUv[i].y);
                    mist = SeasonVisualRules.CornerShare(CornerMist[0], CornerMist[1], CornerMist[2],
                        CornerMist[3], SplatUv[i].x, SplatUv[i].y);
                }
                // Each vertex is rewritten from its own color, the terrain snow share and its ash
                // and mist shares.
                SeasonVisualRules.Splat o = SeasonVisualRules.WinterSplat(
                    v.r, v.g, v.b, v.a, _terrainSnow, ash, mist);
                Splat[i] = new Color32(o.R, o.G, o.B, o.A);
            }
            mesh.SetColors(Splat);
            // Recorded as blended, so RestoreTerrain can rebuild this heightmap back later.
            Snowy.Mark(heightmap, true);
        }

        private static void ApplyMinimap(Color tint)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            Tone(map.m_mapImageSmall, tint);
            Tone(map.m_mapImageLarge, tint);
        }

        private static void Tone(RawImage image, Color tint)
        {
            if (image == null) return;
            Color was = image.color;
            // Example: color (1, 1, 1, 0.8) with tint (0.9, 0.8, 0.7) becomes (0.9, 0.8, 0.7,
            // 0.8).
            image.color = new Color(was.r * tint.r, was.g * tint.g, was.b * tint.b, was.a);
            // The undo captures the exact previous color, and Restore runs it before writing the
            // material originals.
            Undo.Add(() => { if (image != null) image.color = was; });

            // The image's own material copy is tinted too
            if (image.material != null && image.material != image.defaultMaterial)
                Multiply(image.material, _colorIds, tint);
        }

        // Snow on worn gear

        /// <summary>
        /// The local player's appearance component, null before a character is loaded.
        /// </summary>
        private static VisEquipment LocalVisuals()
        {
            Player player = Player.m_localPlayer;
            return player == null ? null : player.GetComponent<VisEquipment>();
        }

        private static void ApplyCapes(float snow)
        {
            VisEquipment visuals = LocalVisuals();
            if (visuals == null) return;

            // For a new wearer, the previous wearer's renderers are put back first.
            if (!ReferenceEquals(_caped, visuals))
            {
                RestoreCapes();
                _caped = visuals;
            }
            // One property block is reused for every read and write, and Release drops it.
            if (_capeBlock == null) _capeBlock = new MaterialPropertyBlock();

            float coverage = SeasonVisualRules.CapeSnow(snow);
            // Entries whose renderer has been destroyed are removed.
            Dressed.RemoveAll(DeadGear);
            CapeRenderers.Clear();
            visuals.GetComponentsInChildren(true, CapeRenderers);

            for (int i = 0; i < CapeRenderers.Count; i++)
            {
                Renderer renderer = CapeRenderers[i];
                // Only mesh and skinned mesh renderers count; the first slot with _SnowCover
                // decides, and its shader must be frostable according to the per-shader cache.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material material = SnowMaterial(renderer);
                if (material == null || !GearShaders.Frostable(material.shader)) continue;

                // The block is filled from the renderer first, so values other code set on it
                // survive the write back.
                renderer.GetPropertyBlock(_capeBlock);
                bool hasValue = _capeBlock.HasProperty(SnowCoverId);
                float current = hasValue ? _capeBlock.GetFloat(SnowCoverId) : 0f;

                DressedGear gear = DressedFor(renderer);
                if (gear == null)
                {
                    gear = new DressedGear { Renderer = renderer };
                    Dressed.Add(gear);
                }

                // SnowMaterial has just filled SlotSnow for this renderer, which the agreement
                // check reads. The baseline observes the live value before any write, and a write
                // happens only when it accepts the observation and the write rule calls for one.
                if (gear.Baseline.Observe(hasValue, current,
                        _capeBlock.isEmpty, _capeApplied, SeasonVisualRules.SnowSlotsAgree(SlotSnow))
                    && SeasonVisualRules.SnowWriteNeeded(true, hasValue, current, coverage))
                {
                    _capeBlock.SetFloat(SnowCoverId, coverage);
                    renderer.SetPropertyBlock(_capeBlock);
                }
            }
            // Stored after the loop, so the next pass and RestoreCapes can compare block values
            // with what was written.
            _capeApplied = coverage;
        }

        private static bool DeadGear(DressedGear gear)
        {
            return gear.Renderer == null;
        }

        /// <summary>
        /// Linear search by reference; returns null when the renderer is new.
        /// </summary>
        private static DressedGear DressedFor(Renderer renderer)
        {
            for (int i = 0; i < Dressed.Count; i++)
                if (ReferenceEquals(Dressed[i].Renderer, renderer)) return Dressed[i];
            return null;
        }

        /// <summary>
        /// Fills SlotSnow with the _SnowCover value of every slot that has the property and returns
        /// the first such material, or null.
        /// </summary>
        private static Material SnowMaterial(Renderer renderer)
        {
            CapeMaterials.Clear();
            SlotSnow.Clear();
            renderer.GetSharedMaterials(CapeMaterials);
            Material first = null;
            for (int i = 0; i < CapeMaterials.Count; i++)
            {
                Material material = CapeMaterials[i];
                if (material == null || !material.HasProperty(SnowCoverId)) continue;
                if (first == null) first = material;
                SlotSnow.Add(material.GetFloat(SnowCoverId));
            }
            return first;
        }

        /// <summary>
        /// The shared material's own value, used when a restore does not go back to the recorded
        /// original.
        /// </summary>
        private static float MaterialSnow(Renderer renderer)
        {
            Material material = SnowMaterial(renderer);
            return material == null ? 0f : material.GetFloat(SnowCoverId);
        }

        /// <summary>
        /// Every dressed renderer back on its recorded original, or on its material's own value.
        /// Called from Restore, which every off path runs.
        /// </summary>
        private static void RestoreCapes()
        {
            // Without a block nothing was ever written, so only the state is cleared.
            if (_capeBlock != null)
            {
                for (int i = 0; i < Dressed.Count; i++)
                {
                    DressedGear gear = Dressed[i];
                    Renderer renderer = gear.Renderer;
                    if (renderer == null) continue;

                    renderer.GetPropertyBlock(_capeBlock);
                    bool hasValue = _capeBlock.HasProperty(SnowCoverId);
                    // The baseline decides from the live block value and the last applied
                    // coverage: keep the value, write the recorded original, or write the
                    // material's own value.
                    SeasonVisualRules.SnowRestore restore = gear.Baseline.Restore(hasValue,
                        hasValue ? _capeBlock.GetFloat(SnowCoverId) : 0f, _capeApplied);
                    if (restore == SeasonVisualRules.SnowRestore.Keep) continue;

                    _capeBlock.SetFloat(SnowCoverId, restore == SeasonVisualRules.SnowRestore.SetOriginal
                        ? gear.Baseline.Value : MaterialSnow(renderer));
                    renderer.SetPropertyBlock(_capeBlock);
                }
            }
            // State is reset even when the block is null, so the next pass treats the wearer as
            // new.
            Dressed.Clear();
            _caped = null;
            _capeApplied = 0f;
            _capeFrames = 0;
        }

        private static void CheckCape(bool force = false)
        {
            // Does nothing while off, before the first pass, or with no snow.
            if (_key == 0 || !SnowOn || _snowCover <= 0f) return;
            // Polled every half second, or at once when forced or the wearer changed
            if (!force && Time.unscaledTime < _capeNext && ReferenceEquals(LocalVisuals(), _caped)) return;
            _capeNext = Time.unscaledTime + 0.5f;
            ApplyCapes(_snowCover);
        }

        /// <summary>
        /// A gear snow refresh on the local wearer reruns the cape pass on the next frames.
        /// </summary>
        private static void GearChanged(VisEquipment visuals)
        {
            // Only the dressed local wearer counts; refreshes on other characters are ignored.
            if (_key == 0 || !SnowOn || _snowCover <= 0f || !ReferenceEquals(visuals, _caped)) return;
            // LateUpdate then reruns the cape pass, forced, on the next two late updates.
            _capeFrames = 2;
        }

        // Ice floes: flattened shapes in the ice tone, in the cells around the player

        /// <summary>One cell of floes around the player.</summary>
        private sealed class FloeCell
        {
            /// <summary>
            /// Root is null once the cell is forgotten; LiveSite and the cell pass treat such a
            /// cell as dead.
            /// </summary>
            public GameObject Root;
            public int X;
            public int Z;
            public readonly List<FloeSite> Sites = new List<FloeSite>(3);
        }

        /// <summary>One floe in the cell, its branch reported, and the ground asks it has used.</summary>
        private sealed class FloeSite
        {
            public FloeCell Cell;
            public SeasonVisualRules.Floe Floe;
            /// <summary>
            /// Branch is null until the first tally; Asks counts unresolved ground lookups for the
            /// warning.
            /// </summary>
            public System.Nullable<SeasonVisualRules.FloeBranch> Branch;
            public int Asks;
        }

        /// <summary>
        /// Counts the placed floe objects under live cell roots; shallow sites add nothing.
        /// </summary>
        internal static int FloeCount
        {
            get
            {
                int n = 0;
                foreach (FloeCell cell in FloeCells.Values)
                    if (cell.Root != null) n += cell.Root.transform.childCount;
                return n;
            }
        }

        /// <summary>
        /// The water surface's material when it is the volume's own instance copy, else null.
        /// </summary>
        private static Material WaterOf(WaterVolume volume)
        {
            MeshRenderer surface = volume == null ? null : volume.m_waterSurface;
            Material m = surface == null ? null : surface.sharedMaterial;
            return m != null && SeasonVisualRules.BaseName(m.name) != m.name ? m : null;
        }

        private static void ApplyWater(float ice)
        {
            List<WaterVolume> instances = WaterVolume.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                Material water = WaterOf(instances[i]);
                // A white tint leaves water colors as they are, so only the pull toward IceTone
                // changes them, at the ice strength times the rules' share.
                if (water != null) Multiply(water, WaterIds, Color.white, ice * SeasonVisualRules.IceShare, IceTone);
            }

            // The root is created once while floes are shown; an existing root means the cells are
            // already being managed.
            if (_floeRoot != null || !SeasonVisualRules.FloesShown(ice)) return;
            // Leftover cells are destroyed before a new root is made.
            foreach (FloeCell old in FloeCells.Values) ForgetCell(old);
            FloeCells.Clear();
            FloeTodo.Clear();
            _floeCenter = long.MinValue;
            _floeRoot = new GameObject("CyriBex.IceFloes");
            // The next Restore runs DestroyFloes, so every tinted pass starts the floes over.
            Undo.Add(DestroyFloes);
        }

        private static void DestroyFloes()
        {
            // Destroying the root takes every cell and floe with it; the material copy belongs
            // here and is destroyed, while the borrowed mesh is kept.
            if (_floeRoot != null) UnityEngine.Object.Destroy(_floeRoot);
            if (_floeMaterial != null) UnityEngine.Object.Destroy(_floeMaterial);
            _floeRoot = null;
            _floeMaterial = null;
            _floeCenter = long.MinValue;
            // Lets the shape probe run at once next time.
            _floeShapeNextTry = 0f;
            _floeSource = null;
            _floeAttempts = null;
            FloeBranches.Clear();
            FloeCells.Clear();
            FloeTodo.Clear();
        }

        private static Material FloeMaterial()
        {
            if (_floeMaterial != null) return _floeMaterial;
            // A disabled search stays off until RearmFloes, which runs on a season change or a
            // release.
            if (_floeSearchOff || Time.unscaledTime < _floeMaterialNextTry) return null;
            SeasonVisualRules.FloeCandidate chosen;
            if (!FloeMaterialSource(out chosen))
            {
                _floeMisses++;
                // The wait after a miss comes from the miss count; a negative value turns the
                // search off.
                float delay = SeasonVisualRules.FloeSearchDelay(_floeMisses);
                if (delay < 0f) _floeSearchOff = true;
                else _floeMaterialNextTry = Time.unscaledTime + delay;
                FloeWarn("material", "no in-game opaque mesh material with _Color to copy for the floes");
                return null;
            }
            _floeMisses = 0;
            _floeSource = SeasonVisualRules.FloeSourceLabel(chosen);
            // A separate copy of the chosen source, so the ice color and cutoff change only the
            // floes.
            _floeMaterial = new Material(FloeCandidateMaterial) { name = SeasonVisualRules.FloeMaterialName };
            if (_floeMaterial.HasProperty(FloeColorId)) _floeMaterial.SetColor(FloeColorId, IceTone);
            else FloeWarn("color", "the copied floe material has no _Color");
            if (_floeMaterial.HasProperty(FloeCutoffId)) _floeMaterial.SetFloat(FloeCutoffId, 0f);
            return _floeMaterial;
        }

        /// <summary>The floe rules' source class read off the live material.</summary>
        private static SeasonVisualRules.FloeReject FloeSourceReason(Renderer r, Material m)
        {
            // A missing material or shader counts as unsupported before the rules see anything.
            if (m == null || m.shader == null) return SeasonVisualRules.FloeReject.Unsupported;
            // The rules decide only from renderer kind, shader support, names, render queue, the
            // RenderType tag and whether _Color exists.
            return SeasonVisualRules.FloeSourceRejection(
                r is MeshRenderer ? SeasonVisualRules.SourceKind.Mesh
                    : r is SkinnedMeshRenderer ? SeasonVisualRules.SourceKind.Skinned
                    : SeasonVisualRules.SourceKind.Other,
                m.shader.isSupported, m.name, m.shader.name, m.renderQueue,
                m.GetTag("RenderType", false), m.HasProperty(FloeColorId));
        }

        /// <summary>A renderer's transform path under its prefab root, relative paths keep lines short.</summary>
        private static string PathUnder(Transform root, Transform t)
        {
            // Example: for a mesh at Rock/lod0/mesh with root Rock, the result is lod0/mesh. The
            // root name is left out, and a transform that is the root itself gives just its own
            // name.
            string path = t.name;
            for (Transform up = t.parent; up != null && up != root; up = up.parent)
                path = up.name + "/" + path;
            return path;
        }

        /// <summary>Every usable material one renderer tree holds; the primitive step logs each try.</summary>
        private static void AddFloeCandidates(GameObject owner, int step, bool canonical)
        {
            if (owner == null) return;
            foreach (Renderer r in owner.GetComponentsInChildren<Renderer>(true))
            {
                // Only plain and skinned mesh renderers are considered.
                if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    SeasonVisualRules.FloeReject reason = FloeSourceReason(r, mats[i]);
                    // Only the primitive step logs, and it logs rejected materials too.
                    if (step >= SeasonVisualRules.FloeStepPrimitive && mats[i] != null)
                        FloeAttemptLog.Append(SeasonVisualRules.FloeAttemptText(owner.name, mats[i].name,
                            mats[i].shader == null ? "?" : mats[i].shader.name, mats[i].renderQueue,
                            mats[i].GetTag("RenderType", false), reason)).Append("; ");
                    if (reason != SeasonVisualRules.FloeReject.None) continue;
                    // The candidate record and its material are added together so their indices
                    // line up.
                    FloeCandidates.Add(new SeasonVisualRules.FloeCandidate
                    {
                        Step = step, Canonical = canonical, Owner = owner.name,
                        Path = PathUnder(owner.transform, r.transform), Slot = i,
                        Material = mats[i].name, Shader = mats[i].shader.name,
                        Queue = mats[i].renderQueue, RenderType = mats[i].GetTag("RenderType", false),
                        Distinct = mats[i].GetInstanceID()
                    });
                    FloeCandidateMaterials.Add(mats[i]);
                }
            }
        }

        /// <summary>Picks one candidate and its material, then clears the lists.</summary>
        private static bool PickFloeCandidate(out SeasonVisualRules.FloeCandidate chosen)
        {
            // A negative index means nothing was chosen, and chosen is then a default record.
            int index = SeasonVisualRules.PickFloeSource(FloeCandidates);
            chosen = index < 0 ? new SeasonVisualRules.FloeCandidate() : FloeCandidates[index];
            FloeCandidateMaterial = index < 0 ? null : FloeCandidateMaterials[index];
            FloeCandidates.Clear();
            FloeCandidateMaterials.Clear();
            return index >= 0;
        }

        private static bool FloeMaterialSource(out SeasonVisualRules.FloeCandidate chosen)
        {
            // Both lists and the attempt log start empty for each search.
            FloeCandidates.Clear();
            FloeCandidateMaterials.Clear();
            FloeAttemptLog.Length = 0;
            _floeAttempts = null;
            ZNetScene scene = ZNetScene.instance;
            // Named ice prefabs come first, with each one's position in the list used as its step.
            if (scene != null)
                for (int i = 0; i < SeasonVisualRules.FloeIcePrefabs.Length; i++)
                    AddFloeCandidates(scene.GetPrefab(SeasonVisualRules.FloeIcePrefabs[i]), i, true);
            if (FloeCandidates.Count > 0 && PickFloeCandidate(out chosen)) return true;
            // Then any loaded rock, then a primitive as the last resort
            foreach (GameObject alive in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (alive == null || !SeasonVisualRules.IsFloeRockPrefab(alive.name)) continue;
                // A rock is canonical when the object is the registered prefab itself rather than
                // a clone.
                AddFloeCandidates(alive, SeasonVisualRules.FloeStepRock, scene != null
                    && scene.GetPrefab(alive.name) == alive);
            }
            if (FloeCandidates.Count > 0 && PickFloeCandidate(out chosen)) return true;
            // The temporary cylinder is the last resort, and it is destroyed immediately after the
            // pick.
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            AddFloeCandidates(probe, SeasonVisualRules.FloeStepPrimitive, true);
            bool got = PickFloeCandidate(out chosen);
            if (probe != null) UnityEngine.Object.DestroyImmediate(probe);
            // The attempt text is kept only when the search reached this step.
            _floeAttempts = FloeAttemptLog.ToString();
            return got;
        }

        /// <summary>The floe shape is the built-in cylinder mesh, borrowed.</summary>
        private static Mesh FloeShape()
        {
            if (_floeMesh != null) return _floeMesh;
            if (Time.unscaledTime < _floeShapeNextTry) return null;
            // Throttled like the material probe, a missing shape mesh costs a primitive per probe otherwise
            _floeShapeNextTry = Time.unscaledTime + 5f;
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The shared mesh of a primitive is the built-in cylinder asset, so it remains after
            // the probe is destroyed.
            _floeMesh = probe == null || probe.GetComponent<MeshFilter>() == null
                ? null : probe.GetComponent<MeshFilter>().sharedMesh;
            if (probe != null) UnityEngine.Object.DestroyImmediate(probe);
            if (_floeMesh == null) FloeWarn("shape", "the primitive probe gave no mesh for the floes");
            return _floeMesh;
        }

        /// <summary>A cell's dictionary key.</summary>
        private static long CellKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static void CheckWater()
        {
            // Does nothing while off, before the first pass, or with no ice.
            if (_key == 0 || _ice <= 0f) return;
            // Reapplied every second, so water volumes that appeared since the last pass also get
            // the ice tint.
            ApplyWater(_ice);
            if (!SeasonVisualRules.FloesShown(_ice)) return;
            if (_floeRoot == null)
            {
                FloeWarn("root", "ice is on but the floe root was never created");
                return;
            }
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) { FloeWarn("zone", "no zone system for the water level"); return; }
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // A new pass when the player changed cell or cells are missing their root
            Vector3 at = player.transform.position;
            // Cell coordinates from the rules' cell size.
            int cx = SeasonVisualRules.CellOf(at.x);
            int cz = SeasonVisualRules.CellOf(at.z);
            bool moved = CellKey(cx, cz) != _floeCenter;
            int pending = 0;
            // A cell whose root object no longer exists counts as pending and triggers a pass.
            foreach (FloeCell old in FloeCells.Values) if (old.Root == null) pending++;
            if (SeasonVisualRules.CellPassDue(moved, pending))
            {
                _floeCenter = CellKey(cx, cz);
                _floeCx = cx;
                _floeCz = cz;
                // Cells are kept within grid cells of the center on each axis, so the window is
                // 2·grid+1 cells per side.
                const int grid = SeasonVisualRules.FloeRadiusCells;   // 5x5
                FloeDrop.Clear();
                foreach (KeyValuePair<long, FloeCell> pair in FloeCells)
                    if (Math.Abs(pair.Value.X - cx) > grid || Math.Abs(pair.Value.Z - cz) > grid)
                        FloeDrop.Add(pair.Key);
                for (int i = 0; i < FloeDrop.Count; i++)
                {
                    ForgetCell(FloeCells[FloeDrop[i]]);
                    FloeCells.Remove(FloeDrop[i]);
                }
                for (int x = cx - grid; x <= cx + grid; x++)
                    for (int z = cz - grid; z <= cz + grid; z++)
                    {
                        FloeCell cell;
                        // Live cells are kept, so a move only builds the cells that newly enter
                        // the window.
                        if (FloeCells.TryGetValue(CellKey(x, z), out cell) && cell.Root != null)
                            continue;
                        // A half-failed cell goes and starts over, never a second root
                        if (cell != null) ForgetCell(cell);
                        FloeCells[CellKey(x, z)] = BuildCell(x, z);
                    }
                // Queued sites whose cell is gone are dropped
                SeasonVisualRules.Prune(FloeTodo, LiveSite);
            }
            // Queued sites get a retry round on every check, whether or not a cell pass ran.
            RetryFloes();
        }

        /// <summary>A cell and its floes; those that cannot be placed yet are queued.</summary>
        private static FloeCell BuildCell(int cx, int cz)
        {
            FloeCell cell = new FloeCell
            {
                Root = new GameObject("floes " + cx + "," + cz),
                X = cx,
                Z = cz
            };
            // Parented without keeping the world position; each floe under it is then positioned
            // in world space.
            cell.Root.transform.SetParent(_floeRoot.transform, false);
            foreach (SeasonVisualRules.Floe floe in SeasonVisualRules.FloesFor(cx, cz))
            {
                FloeSite site = new FloeSite { Cell = cell, Floe = floe };
                cell.Sites.Add(site);
                // A site that cannot be placed yet waits in FloeTodo.
                if (!Place(site)) FloeTodo.Enqueue(site);
            }
            return cell;
        }

        /// <summary>
        /// One floe on the water where the ground under it is deep enough; false while the
        /// material, the shape or the ground height is not there yet.
        /// </summary>
        private static bool Place(FloeSite site)
        {
            FloeCell cell = site.Cell;
            SeasonVisualRules.Floe floe = site.Floe;
            Material material = FloeMaterial();
            Mesh mesh = FloeShape();
            // When both are absent, a missing material is tallied rather than a missing shape.
            if (material == null || mesh == null)
            {
                Tally(site, material == null
                    ? SeasonVisualRules.FloeBranch.NoMaterial : SeasonVisualRules.FloeBranch.NoShape);
                return false;
            }
            ZoneSystem zones = ZoneSystem.instance;
            float water = zones.m_waterLevel;
            // The heightmap answers first, the zone system is the fallback
            Vector3 flat = new Vector3(floe.X, 0f, floe.Z);
            float level = 0f;
            bool asked;
            // The heightmap lookup can throw; any exception counts as no answer, and the zone
            // system is asked instead.
            try { asked = Heightmap.GetHeight(flat, out level); }
            catch (Exception) { asked = false; }
            if (!asked && zones.GetGroundHeight(flat, out level)) asked = true;

            // The rules classify the answer as unresolved, shallow or deep enough by comparing the
            // ground level with the water level.
            SeasonVisualRules.FloeSite sited = SeasonVisualRules.SiteFor(asked, level, water);
            if (sited == SeasonVisualRules.FloeSite.Unresolved)
            {
                site.Asks++;
                Tally(site, SeasonVisualRules.FloeBranch.Unresolved);
                // The warning needs both the rules' due check for this cell and ask count and the
                // once-per-key gate.
                if (SeasonVisualRules.GroundWarnDue(cell.X, cell.Z, _floeCx, _floeCz, site.Asks)
                    && FloeWarned.Due("ground"))
                    MwLog.Warn("season floes: no ground height answered under the player for a floe site at "
                        + floe.X.ToString("0", CultureInfo.InvariantCulture) + ","
                        + floe.Z.ToString("0", CultureInfo.InvariantCulture)
                        + " after " + site.Asks + " asks");
                return false;
            }
            if (sited == SeasonVisualRules.FloeSite.Shallow)
            {
                Tally(site, SeasonVisualRules.FloeBranch.Shallow);
                // Shallow counts as resolved, so the site leaves the queue without a floe.
                return true;
            }

            Tally(site, SeasonVisualRules.FloeBranch.Placed);
            GameObject shard = new GameObject("floe");
            shard.transform.SetParent(cell.Root.transform, false);
            // Placed just above the water surface at the floe's yaw, with the cylinder squashed
            // into a thin disc of the floe's size.
            shard.transform.position = new Vector3(floe.X, water + 0.03f, floe.Z);
            shard.transform.rotation = Quaternion.Euler(0f, floe.Yaw, 0f);
            shard.transform.localScale = new Vector3(floe.Size, 0.06f, floe.Size);
            shard.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = shard.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            // Shadows are off in both directions on the floe renderer.
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            return true;
        }

        private static void Tally(FloeSite site, SeasonVisualRules.FloeBranch branch)
        {
            // Repeating the same branch changes no counts; otherwise the site moves from its old
            // branch, null the first time, to the new one.
            if (site.Branch != null && site.Branch.Value == branch) return;
            FloeBranches.Move(site.Branch, branch);
            site.Branch = branch;
        }

        /// <summary>
        /// Retries queued sites, six a pass, once the material and the shape are there.
        /// </summary>
        private static void RetryFloes()
        {
            // Without a material and shape every site would fail, so the queue is left as it is.
            if (FloeMaterial() == null || FloeShape() == null) return;
            // Each site is classed as dropped when its cell is gone, resolved when placed or
            // shallow, and unresolved otherwise.
            SeasonVisualRules.RetryRound(FloeTodo, SeasonVisualRules.FloeRetryBudget, site =>
                !LiveSite(site) ? SeasonVisualRules.Retry.Dropped
                    : Place(site) ? SeasonVisualRules.Retry.Resolved : SeasonVisualRules.Retry.Unresolved);
        }

        private static bool LiveSite(FloeSite site)
        {
            return site.Cell != null && site.Cell.Root != null;
        }

        /// <summary>Forgets and destroys one cell and its floes.</summary>
        private static void ForgetCell(FloeCell cell)
        {
            for (int i = 0; i < cell.Sites.Count; i++)
            {
                // Each site's count is removed and its branch reset, so a later tally starts
                // fresh.
                FloeBranches.Forget(cell.Sites[i].Branch);
                cell.Sites[i].Branch = null;
            }
            if (cell.Root != null) UnityEngine.Object.Destroy(cell.Root);
            // Nulling Root makes LiveSite false for any queued site of this cell.
            cell.Root = null;
        }

        private static void FloeWarn(string key, string reason)
        {
            if (FloeWarned.Due(key)) MwLog.Warn("season floes: " + reason);
        }

        /// <summary>Lets a given-up floe material search and its warnings run again.</summary>
        private static void RearmFloes()
        {
            // The warnings, the miss count and the search throttle all reset, while an existing
            // material copy is kept.
            FloeWarned.Rearm();
            _floeMisses = 0;
            _floeSearchOff = false;
            _floeMaterialNextTry = 0f;
        }

        /// <summary>
        /// One held color: the material, the property ID, the original color to restore and the
        /// color last written.
        /// </summary>
        private struct Saved
        {
            public Material Material;
            public int Id;
            public Color Color;
            public Color Shown;
        }
    }
}

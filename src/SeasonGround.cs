/*
 * Set compares the requested look with the one applied and, when it differs or a copy has been
 * lost, releases everything and rebuilds. Apply gathers the terrain materials of all loaded
 * heightmaps, builds one tinted RenderTexture per source array, swaps it in and records each swap.
 * Build seeds every slice with a blit, then draws a multiply quad and an add quad over each ground
 * slice. Release restores originals both through the current heightmaps and through the recorded
 * swaps, then destroys the copies; Dispose also destroys the shared draw material.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace CyriBex.World
{
    /// <summary>Tints the ground layers of the terrain diffuse texture array by swapping tinted copies into the
    /// terrain materials, and puts the originals back on release.</summary>
    internal static class SeasonGround
    {
        private static readonly int DiffuseId = Shader.PropertyToID("_DiffuseArrayTex");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        /// <summary>
        /// Created on the first Build and kept across Release; only Dispose destroys it.
        /// </summary>
        private static Material _draw;
        /// <summary>
        /// Only the first failure is logged; nothing here clears the flag.
        /// </summary>
        private static bool _warned;

        /// <summary>Bytes of tinted pixel data currently held, for diagnose.</summary>
        internal static long CopyBytes { get; private set; }
        /// <summary>Main-thread cost of the last Set() that rebuilt, in ms. Diagnostic only.</summary>
        internal static double BuildMs { get; private set; }
        /// <summary>True while at least one layer has been tinted.</summary>
        internal static bool Active { get { return Copies.Count > 0; } }

        /// <summary>
        /// Original is the texture the material held before the swap; it is put back only if the
        /// material still holds a copy.
        /// </summary>
        private struct Swapped
        {
            public Material Material;
            public Texture Original;
        }

        private static readonly List<Swapped> Swaps = new List<Swapped>();
        /// <summary>
        /// Keyed by source array instance ID, so materials sharing one array share one copy, built
        /// once.
        /// </summary>
        private static readonly Dictionary<int, RenderTexture> Copies = new Dictionary<int, RenderTexture>();
        /// <summary>
        /// Reverse map from copy instance ID to its source, used by Put and IsCopy to recognise
        /// copies.
        /// </summary>
        private static readonly Dictionary<int, Texture> Originals = new Dictionary<int, Texture>();
        private static SeasonVisualRules.GroundLook _applied = SeasonVisualRules.GroundLook.None;

        internal static void Set(SeasonVisualRules.GroundLook look)
        {
            // Skips only when the look is unchanged and either nothing is to be drawn or every
            // copy still exists. A lost copy, such as one whose IsCreated turns false, forces a
            // full rebuild.
            if (look.Same(_applied) && (look.IsNone || Alive())) return;
            Release();
            if (look.IsNone) return;
            // Set before Apply, which resets it to None when nothing was built, so the next Set
            // tries again.
            _applied = look;
            Apply(look);
        }

        private static bool Alive()
        {
            foreach (RenderTexture tinted in Copies.Values)
                if (tinted == null || !tinted.IsCreated()) return false;
            // No copies counts as not alive, so an unchanged look with nothing built is retried.
            return Copies.Count > 0;
        }

        private static void Apply(SeasonVisualRules.GroundLook look)
        {
            List<Material> materials = new List<Material>();
            List<IMonoUpdater> instances = Heightmap.Instances;
            for (int n = 0; n < instances.Count; n++)
            {
                Heightmap map = instances[n] as Heightmap;
                if (map == null) continue;
                Add(materials, map.m_material);
                // The renderer's shared material is usually m_material, but not always.
                MeshRenderer renderer = map.GetComponent<MeshRenderer>();
                if (renderer != null) Add(materials, renderer.sharedMaterial);
            }
            // No terrain is loaded yet; resetting _applied lets a later Set retry once heightmaps
            // exist.
            if (materials.Count == 0) { _applied = SeasonVisualRules.GroundLook.None; return; }
            Stopwatch watch = Stopwatch.StartNew();
            for (int n = 0; n < materials.Count; n++)
            {
                Texture texture = materials[n].GetTexture(DiffuseId);
                Texture2DArray source = texture as Texture2DArray;
                // Materials whose diffuse texture is not an array are left untouched.
                if (source == null) continue;
                RenderTexture tinted;
                if (!Copies.TryGetValue(source.GetInstanceID(), out tinted))
                {
                    tinted = Build(source, look);
                    // A failed build leaves this material on its original texture.
                    if (tinted == null) continue;
                    Copies[source.GetInstanceID()] = tinted;
                    Originals[tinted.GetInstanceID()] = source;
                }
                Swaps.Add(new Swapped { Material = materials[n], Original = texture });
                materials[n].SetTexture(DiffuseId, tinted);
            }
            watch.Stop();
            BuildMs = watch.Elapsed.TotalMilliseconds;
            if (Copies.Count == 0) _applied = SeasonVisualRules.GroundLook.None;
        }

        private static void Add(List<Material> list, Material m)
        {
            if (m != null && m.HasProperty(DiffuseId) && !list.Contains(m)) list.Add(m);
        }

        /// <summary>
        /// Returns null when the draw shader is missing, the copy cannot be created or anything
        /// throws. The active render target and GL.sRGBWrite are saved and restored in finally,
        /// since the blits and SetRenderTarget below change them.
        /// </summary>
        private static RenderTexture Build(Texture2DArray source, SeasonVisualRules.GroundLook look)
        {
            Material draw = Draw();
            if (draw == null) { Warn("no draw shader"); return null; }
            RenderTexture previousActive = RenderTexture.active;
            bool sRGB = GL.sRGBWrite;
            RenderTexture copy = null;
            try
            {
                bool srgb = GraphicsFormatUtility.IsSRGBFormat(source.graphicsFormat);
                // The copy is always 8-bit RGBA and follows only the source's sRGB flag.
                GraphicsFormat format = srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                // Mips are generated once at the end, after tinting, which is why automatic
                // generation is off.
                bool mips = source.mipmapCount > 1;
                copy = new RenderTexture(new RenderTextureDescriptor(source.width, source.height, format, 0)
                {
                    dimension = TextureDimension.Tex2DArray,
                    volumeDepth = source.depth,
                    useMipMap = mips,
                    autoGenerateMips = false,
                    msaaSamples = 1
                });
                copy.name = source.name + " (season ground)";
                copy.wrapMode = source.wrapMode;
                copy.filterMode = source.filterMode;
                copy.anisoLevel = source.anisoLevel;
                copy.mipMapBias = source.mipMapBias;
                if (!copy.Create())
                {
                    Warn("copy not created");
                    UnityEngine.Object.Destroy(copy);
                    return null;
                }
                // sRGB writes are on only for an sRGB copy in linear colour space, so shader
                // output is encoded on write.
                GL.sRGBWrite = srgb && QualitySettings.activeColorSpace == ColorSpace.Linear;
                // Seed every slice with the unmodified texture before the ground layers are tinted.
                for (int layer = 0; layer < source.depth; layer++) Graphics.Blit(source, copy, layer, layer);
                Color multiply = Gl(look.Multiply, srgb);
                Color add = Gl(look.Add, srgb);
                for (int layer = 0; layer < source.depth; layer++)
                    if (SeasonVisualRules.IsGroundLayer(layer)) Tint(draw, copy, layer, multiply, add);
                if (mips) copy.GenerateMips();
                // Added once per built copy and reset to 0 in Release.
                CopyBytes += SeasonVisualRules.GroundCopyBytes(source.width, source.height, source.depth, mips);
                return copy;
            }
            catch (Exception e)
            {
                Warn(e.Message);
                // A half-built copy is released and destroyed here, since it is never stored in
                // Copies.
                if (copy != null) { copy.Release(); UnityEngine.Object.Destroy(copy); }
                return null;
            }
            finally { GL.sRGBWrite = sRGB; RenderTexture.active = previousActive; }
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer: 0xFF8000 gives (1, 0.502, 0, 1).
        /// </summary>
        private static Color Gl(int rgb, bool srgb)
        {
            Color color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
            // Linear render targets need linear colours.
            return srgb && QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
        }

        /// <summary>
        /// Culling is off, depth writes are off and the depth test always passes, so each quad
        /// draws in full with no culling or depth rejection.
        /// </summary>
        private static Material Draw()
        {
            if (_draw != null) return _draw;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            _draw = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            if (_draw.HasProperty(CullId)) _draw.SetInt(CullId, (int)CullMode.Off);
            if (_draw.HasProperty(ZWriteId)) _draw.SetInt(ZWriteId, 0);
            if (_draw.HasProperty(ZTestId)) _draw.SetInt(ZTestId, (int)CompareFunction.Always);
            return _draw;
        }

        private static void Tint(Material draw, RenderTexture copy, int layer, Color multiply, Color add)
        {
            // Targets mip 0 of the chosen slice; LoadOrtho maps the unit quad onto the whole
            // target.
            Graphics.SetRenderTarget(copy, 0, CubemapFace.Unknown, layer);
            GL.PushMatrix();
            GL.LoadOrtho();
            // One quad per pass, each with its own blend: multiply first, then add.
            Quad(draw, BlendMode.DstColor, BlendMode.Zero, multiply);
            // Alpha 0 keeps the add pass from changing the alpha channel; the multiply pass keeps
            // it by using alpha 1.
            add.a = 0f;
            Quad(draw, BlendMode.One, BlendMode.One, add);
            GL.PopMatrix();
        }

        private static void Quad(Material draw, BlendMode source, BlendMode destination, Color color)
        {
            // Blend values are set before SetPass so the pass draws with them.
            if (draw.HasProperty(SrcBlendId)) draw.SetInt(SrcBlendId, (int)source);
            if (draw.HasProperty(DstBlendId)) draw.SetInt(DstBlendId, (int)destination);
            draw.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(color);
            GL.Vertex3(0f, 0f, 0f);
            GL.Vertex3(1f, 0f, 0f);
            GL.Vertex3(1f, 1f, 0f);
            GL.Vertex3(0f, 1f, 0f);
            GL.End();
        }

        private static void Warn(string why)
        {
            if (_warned) return;
            _warned = true;
            MwLog.Warn("season ground tint: " + why);
        }

        internal static void Dispose()
        {
            Release();
            if (_draw != null) UnityEngine.Object.Destroy(_draw);
            _draw = null;
        }

        internal static void Release()
        {
            // First pass: materials of heightmaps still loaded get their original back by looking
            // up the assigned copy in Originals.
            List<IMonoUpdater> instances = Heightmap.Instances;
            for (int n = 0; n < instances.Count; n++)
            {
                Heightmap map = instances[n] as Heightmap;
                if (map == null) continue;
                Put(map.m_material);
                MeshRenderer renderer = map.GetComponent<MeshRenderer>();
                if (renderer != null) Put(renderer.sharedMaterial);
            }
            // Restore only where a tinted copy is still assigned.
            for (int n = 0; n < Swaps.Count; n++)
                if (Swaps[n].Material != null && Swaps[n].Material.HasProperty(DiffuseId)
                    && IsCopy(Swaps[n].Material.GetTexture(DiffuseId))) Swaps[n].Material.SetTexture(DiffuseId, Swaps[n].Original);
            Swaps.Clear();
            // Copies are destroyed only after every material has been pointed back at its source.
            foreach (RenderTexture tinted in Copies.Values)
                if (tinted != null) { tinted.Release(); UnityEngine.Object.Destroy(tinted); }
            Copies.Clear();
            Originals.Clear();
            CopyBytes = 0;
            // With _applied at None, the next Set with any look rebuilds.
            _applied = SeasonVisualRules.GroundLook.None;
        }

        private static bool IsCopy(Texture t)
        {
            return t != null && Originals.ContainsKey(t.GetInstanceID());
        }

        private static void Put(Material m)
        {
            if (m == null || !m.HasProperty(DiffuseId)) return;
            Texture current = m.GetTexture(DiffuseId);
            Texture original;
            if (current != null && Originals.TryGetValue(current.GetInstanceID(), out original)) m.SetTexture(DiffuseId, original);
        }
    }
}

/*
 * Builds the mod's look and sounds in code at runtime, keeping built meshes, clips and shared
 * materials in static fields so later calls reuse them. Materials are clones of an opaque HDRP/Lit
 * material found on a vanilla item prefab, or of the plain HDRP/Lit shader when none is found,
 * with its maps stripped and new values set. The gem and every box of the peddler use these
 * materials. BuildPeddler assembles a figure from scaled unit cubes hung under empty pivot
 * transforms, and returns those pivots, a flame material of its own and a light for a caller to
 * animate. Each audio clip is a mono 44.1 kHz buffer filled by evaluating a function of time once
 * per sample.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LanternPeddler
{
    // Our own look, built from engine primitives at runtime: HDRP materials, a faceted gem mesh and
    // icon, a small rigged peddler body, and synthesized sounds.
    internal static class Art
    {
        // ---- materials off a vanilla HDRP prop: empty maps + a real base color -----------------------

        // An opaque vanilla HDRP/Lit material taken from an item prefab, cloned as the base for our
        // materials so they carry the properties HDRP sets up itself.
        private static Material _template;
        /// <summary>
        /// Set only after a real scan, so a scan that found nothing is not repeated and Template
        /// keeps returning null from then on.
        /// </summary>
        private static bool _searched;

        /// <summary>
        /// Returns the cached template, or scans the item list once for the first renderer material
        /// that passes every filter below. Callers treat a null result as "use Shader.Find
        /// instead".
        /// </summary>
        private static Material Template()
        {
            if (_template != null || _searched) return _template;
            var start = StartOfRound.Instance;
            if (start == null || start.allItemsList == null) return null;   // not loaded yet; retried later
            _searched = true;   // the scan runs only once
            foreach (var def in start.allItemsList.itemsList)
            {
                if (def == null || def.spawnPrefab == null) continue;
                foreach (var r in def.spawnPrefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = r.sharedMaterial;
                    if (m == null || m.shader == null || m.shader.name != "HDRP/Lit") continue;
                    // In Unity's render queue numbering, values from 2450 up are alpha-tested or
                    // transparent, so only the plain geometry range passes.
                    if (!m.HasProperty("_BaseColor") || m.renderQueue >= 2450) continue;   // opaque only
                    // HDRP stores opaque as surface type 0; a transparent surface is skipped even
                    // when its queue looks opaque.
                    if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") != 0f) continue;
                    var mn = m.name.ToLowerInvariant();
                    if (mn.Contains("glass") || mn.Contains("decal") || mn.Contains("particle")) continue;
                    _template = m;
                    break;
                }
                if (_template != null) break;
            }
            return _template;
        }

        /// <summary>
        /// Shared materials from Mat, keyed by the text of their four inputs, so equal inputs
        /// return one instance.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        /// <summary>
        /// Maps each proxy-shader source material to the HDRP material built from it.
        /// </summary>
        private static readonly Dictionary<Material, Material> Proxied = new Dictionary<Material, Material>();

        // Materials using our proxy shader are rebuilt as standard HDRP materials by copying their
        // textures and values, then validated so the needed keywords and passes are created.
        internal static Material FromProxy(Material src)
        {
            // Null and any material not on the proxy shader pass through unchanged, so callers can
            // run every renderer's material through here.
            if (src == null || src.shader == null || src.shader.name != "LanternPeddler/Proxy") return src;
            // Unity's null check also fails for a destroyed material, so a cached entry that was
            // destroyed gets rebuilt instead of returned.
            if (Proxied.TryGetValue(src, out var cached) && cached != null) return cached;

            var tpl = Template();
            Material m = tpl != null ? new Material(tpl) : new Material(Shader.Find("HDRP/Lit"));
            m.name = "LP_" + src.name;
            // The clone carries the template's own maps; they are cleared first so only the
            // source's textures end up on the result.
            foreach (var p in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_BentNormalMap", "_BaseColorMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            m.DisableKeyword("_NORMALMAP"); m.DisableKeyword("_MASKMAP"); m.DisableKeyword("_DETAIL_MAP");

            // The base map is set before the colour, so the result tints the source's texture by
            // the source's base colour.
            Texture baseMap = src.GetTexture("_BaseColorMap");
            if (baseMap != null && m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", baseMap);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", src.GetColor("_BaseColor"));
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", src.GetFloat("_Metallic"));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", src.GetFloat("_Smoothness"));
            // With emissive intensity mode off, the emissive colour copied next is used as the
            // emission value as it stands.
            if (m.HasProperty("_UseEmissiveIntensity")) m.SetFloat("_UseEmissiveIntensity", 0f);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", src.GetColor("_EmissiveColor"));

            Texture normal = src.HasProperty("_NormalMap") ? src.GetTexture("_NormalMap") : null;
            if (normal != null && m.HasProperty("_NormalMap"))
            {
                m.SetTexture("_NormalMap", normal);
                if (m.HasProperty("_NormalScale"))
                    m.SetFloat("_NormalScale", src.HasProperty("_NormalScale") ? src.GetFloat("_NormalScale") : 1f);
                m.EnableKeyword("_NORMALMAP"); m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            Texture mask = src.HasProperty("_MaskMap") ? src.GetTexture("_MaskMap") : null;
            if (mask != null && m.HasProperty("_MaskMap"))
            {
                m.SetTexture("_MaskMap", mask);
                m.EnableKeyword("_MASKMAP");
                // Remap ranges of 0 to 1 make the mask map's channels drive metallic, smoothness
                // and occlusion over their full range.
                foreach (var mn in new[] { "_MetallicRemapMin", "_SmoothnessRemapMin", "_AORemapMin" })
                    if (m.HasProperty(mn)) m.SetFloat(mn, 0f);
                foreach (var mx in new[] { "_MetallicRemapMax", "_SmoothnessRemapMax", "_AORemapMax" })
                    if (m.HasProperty(mx)) m.SetFloat(mx, 1f);
            }
            // Validation sets up the keywords and passes that follow from the values set above.
            // Any exception is swallowed, so the material is still cached and returned.
            try { HDMaterial.ValidateMaterial(m); } catch { }
            // Kept across scene loads, since the cache outlives any one scene.
            UnityEngine.Object.DontDestroyOnLoad(m);
            Proxied[src] = m;
            return m;
        }

        // Sets the emission of a material that has one.
        internal static void SetGlow(Material m, Color emissive)
        {
            if (m != null && m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emissive);
        }

        /// <summary>
        /// Builds an HDRP material with a flat colour, no texture maps and a fixed emission. With
        /// shared true, equal inputs return one cached instance kept across scenes; with shared
        /// false, every call makes a fresh, uncached instance the caller may change alone, as the
        /// peddler's flame does.
        /// </summary>
        internal static Material Mat(Color c, float metal, float smooth, Color emissive, bool shared = true)
        {
            // For example, GemMaterial's inputs give a key made of the colour's text followed by
            // 0.1, 0.92 and the emissive colour's text.
            var key = c.ToString() + metal + smooth + emissive;
            if (shared && Cache.TryGetValue(key, out var cached) && cached != null) return cached;

            var tpl = Template();
            Material m = tpl != null ? new Material(tpl) : new Material(Shader.Find("HDRP/Lit"));
            m.name = "LP_Mat";
            // Clear every optional texture the template might carry, along with its keyword.
            foreach (var p in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap",
                                      "_BentNormalMap", "_BaseColorMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            m.DisableKeyword("_NORMALMAP"); m.DisableKeyword("_MASKMAP"); m.DisableKeyword("_DETAIL_MAP");

            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_UseEmissiveIntensity")) m.SetFloat("_UseEmissiveIntensity", 0f);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emissive);

            try { HDMaterial.ValidateMaterial(m); } catch { }
            // Unshared materials are not kept across scene loads, so their lifetime stays with
            // whatever uses them.
            if (shared) { UnityEngine.Object.DontDestroyOnLoad(m); Cache[key] = m; }
            return m;
        }

        // ---- mesh ------------------------------------------------------------------------------------

        // An eight-sided gem, long axis along +Y, flattened in depth, with a point at the bottom.
        // Every triangle has its own three vertices, so it is flat-shaded and each face takes the
        // light on its own.
        internal static Mesh GemMesh()
        {
            // Built once; every later call returns the same mesh.
            if (_gem != null) return _gem;
            // Four rings from bottom to top: ys gives each ring's height and rx its radius. Rings
            // 1 and 2 are widest at 0.046, and the top ring narrows to 0.030 to form a table.
            float[] ys = { -0.075f, -0.030f, 0.035f, 0.062f };
            float[] rx = { 0.012f, 0.046f, 0.046f, 0.030f };
            var rings = new Vector3[ys.Length][];
            for (int k = 0; k < ys.Length; k++)
            {
                rings[k] = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // The half-step offset puts vertices at 22.5, 67.5 degrees and so on, so flat
                    // faces rather than edges sit on the x and z axes.
                    float a = (i + 0.5f) * Mathf.PI * 2f / 8f;
                    // Scaling z by 0.72 flattens the gem front to back; ring 1 spans 0.092 across
                    // x but about 0.066 across z.
                    rings[k][i] = new Vector3(Mathf.Cos(a) * rx[k], ys[k], Mathf.Sin(a) * rx[k] * 0.72f);
                }
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Adds three fresh vertices per triangle, so no vertex is shared and
            // RecalculateNormals gives each face one flat normal.
            Action<Vector3, Vector3, Vector3> F = (a, b, c) =>
            { int o = verts.Count; verts.Add(a); verts.Add(b); verts.Add(c); tris.Add(o); tris.Add(o + 1); tris.Add(o + 2); };
            // Three bands between the four rings, each with 16 triangles; with the two 8-triangle
            // caps this makes 64 triangles and 192 vertices.
            for (int k = 0; k < ys.Length - 1; k++)
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8;
                    F(rings[k][i], rings[k + 1][i], rings[k + 1][j]);
                    F(rings[k][i], rings[k + 1][j], rings[k][j]);
                }
            // The bottom apex sits 0.007 below ring 0, at y = -0.082, giving a shallow point. The
            // top centre sits level with the top ring, so the top is flat.
            var lo = new Vector3(0f, ys[0] - 0.007f, 0f);
            var hi = new Vector3(0f, ys[ys.Length - 1], 0f);
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                F(lo, rings[0][i], rings[0][j]);
                // The top fan is wound the other way round from the bottom fan because it is seen
                // from the opposite side.
                F(hi, rings[ys.Length - 1][j], rings[ys.Length - 1][i]);
            }
            _gem = new Mesh { name = "LP_Gem" };
            _gem.SetVertices(verts);
            _gem.SetTriangles(tris, 0);
            _gem.RecalculateNormals();
            _gem.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(_gem);
            return _gem;
        }

        /// <summary>
        /// Uses the shared cache, so every gem shares one material.
        /// </summary>
        internal static Material GemMaterial()
        {
            // Barely metallic and very smooth, with a faint green glow.
            return Mat(GemColor, 0.10f, 0.92f, new Color(0.02f, 0.35f, 0.10f));
        }

        // The inventory icon: a tall green diamond with dark edges and a light highlight.
        internal static Sprite GemIcon()
        {
            // A 128-pixel square whose centre is (64, 64).
            const int S = 128; const float cx = S / 2f, cy = S / 2f;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Pixels are scaled so the shape reaches 40 pixels left and right and 54 up
                    // and down. For example, x = 104, y = 64 gives u = 1, v = 0.
                    float u = (x - cx) / 40f, v = (y - cy) / 54f;   // narrow, tall
                    // Inside a box of half-size 1 in u and v, with corners cut where |u| + |v|
                    // exceeds 1.45. For example, (u, v) = (1, 1) sums to 2 and stays transparent.
                    bool facet = Mathf.Abs(u) <= 1f && Mathf.Abs(v) <= 1f
                                 && Mathf.Abs(u) + Mathf.Abs(v) <= 1.45f;
                    if (!facet) { tex.SetPixel(x, y, clear); continue; }
                    // Brighter toward the top, a highlight at the upper left and a dark rim at the edges.
                    bool seam = Mathf.Abs(u) > 0.90f || Mathf.Abs(v) > 0.92f || Mathf.Abs(u) + Mathf.Abs(v) > 1.36f;
                    // Unity texture rows count up from the bottom, so v runs from -1 at the bottom
                    // to 1 at the top, scaling the colour from 0.75 to 1.1.
                    var col = GemColor * (0.75f + 0.35f * (v + 1f) * 0.5f);
                    if (u < -0.15f && v > 0.25f && u > -0.60f) col = Color.Lerp(col, new Color(0.75f, 1f, 0.80f), 0.55f);
                    if (seam) col = new Color(0.03f, 0.25f, 0.08f);
                    // Multiplying a Color by a number also scales its alpha, so alpha is reset to
                    // fully opaque.
                    col.a = 1f;
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            // Pivot at the centre, at 100 pixels per unit. Each call builds a new texture and
            // sprite.
            var sp = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
            sp.name = "LP_GemIcon";
            UnityEngine.Object.DontDestroyOnLoad(tex); UnityEngine.Object.DontDestroyOnLoad(sp);
            return sp;
        }

        /// <summary>
        /// Takes the built-in cube mesh from a temporary primitive, then destroys that object.
        /// Unity's Destroy runs at the end of the frame, and the shared mesh asset stays usable.
        /// </summary>
        private static Mesh Cube()
        {
            if (_cube != null) return _cube;
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = g.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(g);
            return _cube;
        }

        /// <summary>
        /// The cube is one unit on each side, so size becomes the box's local scale directly. Pos
        /// and euler are relative to the parent, and the material comes from the shared cache, so
        /// equal colour settings share one material. The returned transform lets a caller swap the
        /// material, as the flame does.
        /// </summary>
        internal static Transform Box(Transform parent, string name, Vector3 pos, Vector3 size,
                                      Color c, float metal = 0f, float smooth = 0.25f, Vector3 euler = default(Vector3))
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = Cube();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(c, metal, smooth, Color.black);
            return go.transform;
        }

        // ---- peddler body: legs, torso, pack, arms and a lantern head, with named pivots for animation

        internal sealed class Body
        {
            /// <summary>
            /// Pivots a caller can rotate to animate the figure; every box hangs under one of them
            /// or under the root.
            /// </summary>
            public Transform Root, Hips, Torso, Head, LegL, LegR, ArmL, ArmR, Pack;
            /// <summary>
            /// The flame's own unshared material, so its emission can change without touching any
            /// cached material.
            /// </summary>
            public Material CoreMat;
            public Light Lamp;
        }

        /// <summary>
        /// An empty transform at a local position. Boxes placed under it turn about that point when
        /// it rotates.
        /// </summary>
        private static Transform Pivot(Transform parent, string name, Vector3 pos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            return t;
        }

        /// <summary>
        /// The flame's colour, also used for the lamp and, doubled, for the flame material's
        /// emission.
        /// </summary>
        internal static readonly Color CoreGlow = new Color(1f, 0.62f, 0.22f);
        /// <summary>
        /// The gem's colour, shared by the gem material and the icon.
        /// </summary>
        internal static readonly Color GemColor = new Color(0.10f, 0.78f, 0.32f);

        /// <summary>
        /// Body palette; each colour used with the same metal and smooth values resolves to one
        /// cached material.
        /// </summary>
        private static readonly Color Canvas = new Color(0.34f, 0.29f, 0.22f);
        private static readonly Color Patch = new Color(0.45f, 0.36f, 0.24f);
        private static readonly Color Rust = new Color(0.24f, 0.15f, 0.10f);
        private static readonly Color Iron = new Color(0.13f, 0.12f, 0.12f);
        private static readonly Color Wood = new Color(0.42f, 0.29f, 0.16f);
        private static readonly Color WoodDark = new Color(0.28f, 0.19f, 0.11f);
        private static readonly Color Skin = new Color(0.20f, 0.18f, 0.17f);
        private static readonly Color Strap = new Color(0.16f, 0.11f, 0.08f);

        /// <summary>
        /// Builds the figure under root and returns its parts. Hips sit 1.02 above the root; each
        /// shin is 1.00 tall, centred 0.50 below the hip. Each boot is centred 0.98 below the hip
        /// and is 0.08 tall, so its sole is 1.02 below the hip, level with the root.
        /// </summary>
        internal static Body BuildPeddler(Transform root)
        {
            var b = new Body { Root = root };

            // Each leg hangs from the hip: a shin, a cloth wrap and a boot.
            b.Hips = Pivot(root, "Hips", new Vector3(0f, 1.02f, 0f));
            // Legs are offset 0.13 to each side of the hip pivot, so turning LegL or LegR swings
            // the whole leg from the hip.
            b.LegL = Pivot(b.Hips, "LegL", new Vector3(-0.13f, 0f, 0f));
            b.LegR = Pivot(b.Hips, "LegR", new Vector3(0.13f, 0f, 0f));
            foreach (var leg in new[] { b.LegL, b.LegR })
            {
                Box(leg, "Shin", new Vector3(0f, -0.50f, 0f), new Vector3(0.10f, 1.00f, 0.10f), Skin);
                Box(leg, "Wrap", new Vector3(0f, -0.22f, 0f), new Vector3(0.13f, 0.30f, 0.13f), Canvas);
                Box(leg, "Boot", new Vector3(0f, -0.98f, 0.05f), new Vector3(0.15f, 0.08f, 0.24f), Strap);
            }

            // The torso: a canvas body under a poncho, a patch on the front, a belt with a pouch and
            // two pack straps.
            b.Torso = Pivot(b.Hips, "Torso", new Vector3(0f, 0.02f, 0f));
            // Boxes are added after this tilt, so their local positions follow the bowed torso.
            b.Torso.localEulerAngles = new Vector3(18f, 0f, 0f);   // bowed under the pack
            Box(b.Torso, "Belly", new Vector3(0f, 0.28f, 0f), new Vector3(0.44f, 0.56f, 0.30f), Canvas);
            Box(b.Torso, "Poncho", new Vector3(0f, 0.50f, 0.01f), new Vector3(0.62f, 0.20f, 0.40f), Patch);
            Box(b.Torso, "PatchA", new Vector3(0.14f, 0.20f, 0.155f), new Vector3(0.12f, 0.12f, 0.01f), Patch);
            Box(b.Torso, "Belt", new Vector3(0f, 0.04f, 0f), new Vector3(0.47f, 0.06f, 0.33f), Strap);
            Box(b.Torso, "Pouch", new Vector3(-0.17f, 0.02f, 0.15f), new Vector3(0.10f, 0.12f, 0.06f), WoodDark);
            Box(b.Torso, "StrapL", new Vector3(-0.15f, 0.36f, 0.16f), new Vector3(0.05f, 0.42f, 0.02f), Strap);
            Box(b.Torso, "StrapR", new Vector3(0.15f, 0.36f, 0.16f), new Vector3(0.05f, 0.42f, 0.02f), Strap);

            // The pack on the back: crates, a bedroll, a pot and a bell.
            b.Pack = Pivot(b.Torso, "Pack", new Vector3(0f, 0.36f, -0.34f));
            // Negative z is the back of the figure, since the front patch and straps sit at
            // positive z.
            Box(b.Pack, "CrateBig", new Vector3(0f, 0f, 0f), new Vector3(0.56f, 0.52f, 0.36f), Wood);
            Box(b.Pack, "CrateSlatA", new Vector3(0f, 0.12f, -0.185f), new Vector3(0.58f, 0.05f, 0.02f), WoodDark);
            Box(b.Pack, "CrateSlatB", new Vector3(0f, -0.12f, -0.185f), new Vector3(0.58f, 0.05f, 0.02f), WoodDark);
            Box(b.Pack, "CrateSmall", new Vector3(0.06f, 0.40f, 0.02f), new Vector3(0.36f, 0.28f, 0.28f),
                WoodDark, 0f, 0.2f, new Vector3(0f, 12f, 0f));
            Box(b.Pack, "Bedroll", new Vector3(0f, -0.33f, 0f), new Vector3(0.62f, 0.14f, 0.16f), Patch);
            Box(b.Pack, "Pot", new Vector3(-0.33f, 0.05f, 0f), new Vector3(0.12f, 0.16f, 0.12f), Iron, 0.7f, 0.4f);
            Box(b.Pack, "Bell", new Vector3(0.33f, 0.18f, 0f), new Vector3(0.08f, 0.10f, 0.08f),
                new Color(0.55f, 0.42f, 0.18f), 0.8f, 0.6f);

            // Arms: sleeve, forearm and hand.
            b.ArmL = Pivot(b.Torso, "ArmL", new Vector3(-0.30f, 0.50f, 0f));
            b.ArmR = Pivot(b.Torso, "ArmR", new Vector3(0.30f, 0.50f, 0f));
            foreach (var arm in new[] { b.ArmL, b.ArmR })
            {
                Box(arm, "Sleeve", new Vector3(0f, -0.18f, 0f), new Vector3(0.13f, 0.36f, 0.13f), Canvas);
                Box(arm, "Forearm", new Vector3(0f, -0.52f, 0f), new Vector3(0.08f, 0.36f, 0.08f), Skin);
                Box(arm, "Hand", new Vector3(0f, -0.74f, 0.01f), new Vector3(0.11f, 0.10f, 0.08f), Strap);
            }

            // The neck, carrying a lantern for a head.
            Box(b.Torso, "Neck", new Vector3(0f, 0.66f, 0.04f), new Vector3(0.08f, 0.14f, 0.08f), Skin);

            // Head parts are placed relative to a frame centred about 0.20 above the pivot: base
            // at 0.02, cap at 0.36, roof at 0.42 and ring at 0.50.
            b.Head = Pivot(b.Torso, "Head", new Vector3(0f, 0.74f, 0.06f));
            Box(b.Head, "Base", new Vector3(0f, 0.20f - 0.18f, 0f), new Vector3(0.30f, 0.05f, 0.30f), Rust, 0.6f, 0.3f);
            Box(b.Head, "Cap", new Vector3(0f, 0.20f + 0.16f, 0f), new Vector3(0.32f, 0.05f, 0.32f), Rust, 0.6f, 0.3f);
            Box(b.Head, "Roof", new Vector3(0f, 0.20f + 0.22f, 0f), new Vector3(0.20f, 0.07f, 0.20f), Iron, 0.7f, 0.35f);
            Box(b.Head, "Ring", new Vector3(0f, 0.20f + 0.30f, 0f), new Vector3(0.03f, 0.10f, 0.12f), Iron, 0.7f, 0.35f);

            // Four corner posts of the frame.
            for (var i = 0; i < 4; i++)
            {
                // Even i goes to negative x and i below 2 to negative z, so posts 0 to 3 take the
                // four corners (-,-), (+,-), (-,+) and (+,+).
                float x = (i % 2 == 0 ? -1f : 1f) * 0.13f;
                float z = (i < 2 ? -1f : 1f) * 0.13f;
                Box(b.Head, "Post" + i, new Vector3(x, 0.19f, z), new Vector3(0.035f, 0.30f, 0.035f), Iron, 0.7f, 0.35f);
            }
            Box(b.Head, "BarF", new Vector3(0f, 0.19f, 0.13f), new Vector3(0.02f, 0.30f, 0.02f), Iron, 0.7f, 0.35f);
            Box(b.Head, "BarS", new Vector3(0.13f, 0.19f, 0f), new Vector3(0.02f, 0.30f, 0.02f),
                Iron, 0.7f, 0.35f, new Vector3(0f, 0f, 8f));
            // A crack across the front pane.
            Box(b.Head, "Crack", new Vector3(-0.05f, 0.19f + 0.06f, 0.125f), new Vector3(0.10f, 0.012f, 0.005f),
                Iron, 0f, 0.10f, new Vector3(0f, 0f, 35f));

            // The flame, in the middle of the frame.
            var flame = Box(b.Head, "Flame", new Vector3(0f, 0.18f, 0f), new Vector3(0.14f, 0.20f, 0.14f),
                          CoreGlow, 0f, 0.6f);
            // Deliberately not shared: ours is the one that glows.
            b.CoreMat = Mat(new Color(1.0f, 0.70f, 0.35f), 0f, 0.6f, CoreGlow * 2.0f, false);
            // Replaces the shared material that Box gave the flame, so glow changes reach only
            // this flame.
            flame.GetComponent<MeshRenderer>().sharedMaterial = b.CoreMat;

            // A point light at the flame, without shadows.
            var lgo = new GameObject("Lamp");
            lgo.transform.SetParent(b.Head, false);
            lgo.transform.localPosition = new Vector3(0f, 0.18f, 0f);
            // The built-in Light settings here are what apply if the HDRP data below cannot be
            // added.
            b.Lamp = lgo.AddComponent<Light>();
            b.Lamp.type = LightType.Point;
            b.Lamp.color = CoreGlow;
            b.Lamp.shadows = LightShadows.None;
            b.Lamp.range = 7f;
            b.Lamp.intensity = 1.5f;
            // HDRP takes its own intensity and range from its light data.
            try
            {
                // HDRP reads intensity and range from this component; any failure is swallowed,
                // leaving the plain Light settings in place.
                var hd = lgo.AddComponent<HDAdditionalLightData>();
                hd.intensity = HdrpLux;
                hd.range = 7f;
            }
            catch { }

            // Every part of the figure goes on the same layer.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = VisualLayer;
            // GetComponentsInChildren with true includes the root and any inactive child, so the
            // root is moved to the layer too.
            return b;
        }

        // ---- sounds, synthesized at runtime ----------------------------------------------------------

        private static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            // Mono clip, 44100 samples a second; sample i is the function's value at time i /
            // 44100.
            const int rate = 44100;
            // Rounded up, so 0.25 seconds gives 11025 samples and a partial last sample still gets
            // a slot.
            int n = Mathf.CeilToInt(seconds * rate);
            var data = new float[n];
            // Each sample is clamped to the valid range, so summed partials that peak above 1 clip
            // instead of wrapping.
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(f(i / (float)rate), -1f, 1f);
            var c = AudioClip.Create(name, n, 1, rate, false);
            c.SetData(data, 0);
            UnityEngine.Object.DontDestroyOnLoad(c);
            return c;
        }

        // A pipe note at 392 Hz: a fundamental with its overtone series, a slight vibrato that sets in
        // after the attack, and a breath noise that is loudest at the start and then settles.
        internal static AudioClip PitchPipe()
        {
            // Built once and cached in _pipe.
            const int rate = 44100;
            if (_pipe != null) return _pipe;
            // A fixed seed gives the same noise table, and so the same clip, every run.
            var rnd = new System.Random(11);
            const int noiseLen = 8192;
            var noise = new float[noiseLen];
            for (int i = 0; i < noiseLen; i++) noise[i] = (float)rnd.NextDouble() * 2f - 1f;
            Func<float, float> f = t =>
            {
                // Rises over the first 0.09 s and falls linearly over the last 0.6 s, from 1.8 s
                // to 2.4 s, reaching zero at the clip's end.
                float env = Mathf.Clamp01(t / 0.09f) * Mathf.Clamp01((2.4f - t) / 0.6f);
                // A 5.2 Hz wobble of 0.3 percent, faded in between 0.4 s and 0.9 s.
                float pitch = 392f * (1f + 0.003f * Mathf.Sin(6.2831853f * 5.2f * t) * Mathf.Clamp01((t - 0.4f) * 2f));
                float phase = 6.2831853f * pitch * t;
                float tone = 0f;
                // Nine harmonics at 1/k amplitude, with even ones divided a further 2.2; for
                // example the second is 1/4.4 and the third 1/3.
                for (int k = 1; k <= 9; k++) tone += Mathf.Sin(phase * k) / (k * (k % 2 == 0 ? 2.2f : 1f));
                // The table repeats every 8192 samples, about 0.19 s. Breath starts at 0.145 of
                // full scale and decays toward a floor of 0.025.
                float breath = noise[(int)(t * rate) % noiseLen] * (0.12f * Mathf.Exp(-t * 7f) + 0.025f);
                return env * (0.32f * tone + breath);
            };
            _pipe = Make("LP_PitchPipe", 2.4f, f);
            return _pipe;
        }

        /// <summary>
        /// A struck tone: decay sets how fast it dies away, and the volume ramps from silence over
        /// the first 2.5 ms so the start does not click. Partials sit at 1, 2.76 and 5.40 times f
        /// with weights 0.6, 0.25 and 0.12.
        /// </summary>
        private static float Bell(float t, float f, float decay)
        {
            float a = Mathf.Exp(-t * decay) * Mathf.Clamp01(t * 400f);
            return a * (0.6f * Mathf.Sin(6.2831853f * f * t) + 0.25f * Mathf.Sin(6.2831853f * f * 2.76f * t)
                                                            + 0.12f * Mathf.Sin(6.2831853f * f * 5.40f * t));
        }

        /// <summary>
        /// Each clip is built on first use and cached in its field. Buy strikes two bells 0.12 s
        /// apart, rising from 880 to 1318 Hz; Leave strikes three bells 0.15 s apart, falling from
        /// 1318 to 740 Hz.
        /// </summary>
        internal static AudioClip Chime() => _chime ?? (_chime = Make("LP_Chime", 1.6f, t => 0.5f * Bell(t, 1174f, 3.2f)));
        internal static AudioClip Buy() => _buy ?? (_buy = Make("LP_Buy", 1.4f, t => 0.42f * (Bell(t, 880f, 4f) + (t > 0.12f ? Bell(t - 0.12f, 1318f, 3.5f) : 0f))));
        internal static AudioClip Leave() => _leave ?? (_leave = Make("LP_Leave", 1.6f, t => 0.42f * (Bell(t, 1318f, 4f) + (t > 0.15f ? Bell(t - 0.15f, 988f, 3.5f) : 0f) + (t > 0.3f ? Bell(t - 0.3f, 740f, 3f) : 0f))));

        // A wooden knock: a low thump plus a short burst of noise.
        internal static AudioClip Knock()
        {
            // The noise table is rebuilt on each call, but the clip that uses it is built only
            // once.
            System.Random rnd = new System.Random(7); const int noiseLen = 4096;
            var noise = new float[noiseLen];
            for (int i = 0; i < noiseLen; i++) noise[i] = (float)rnd.NextDouble() * 2f - 1f;
            // The outer decay brings the knock near silence by 0.25 s, at exp(-9.5). The noise
            // burst also carries its own faster decay, so it fades within the first few hundredths
            // of a second.
            return _knock ?? (_knock = Make("LP_Knock", 0.25f, t =>
                Mathf.Exp(-t * 38f) * (0.5f * Mathf.Sin(6.2831853f * 190f * t) + 0.3f * noise[(int)(t * 44100f) % noiseLen] * Mathf.Exp(-t * 90f))));
        }

        // A short burst of mutter: tones shaped into syllable-like blobs, one of four fixed variants.
        // Never intelligible, which is the entire point of it.
        internal static AudioClip Mutter(int which)
        {
            // Any int maps to one of four slots, so -5 becomes 1, and each slot is built once.
            which = Mathf.Abs(which) % Mutters.Length;
            if (Mutters[which] != null) return Mutters[which];
            // Seeding by slot makes each variant the same on every run.
            var rnd = new System.Random(1000 + which * 17);
            // Four to eight syllables, each 0.05 to 0.12 s long, with gaps of 0.03 to 0.09 s and a
            // pitch from 320 to 740 Hz.
            int syl = 4 + rnd.Next(5);
            var starts = new float[syl]; var pitch = new float[syl]; var len = new float[syl];
            float t = 0.02f;
            for (int i = 0; i < syl; i++)
            {
                starts[i] = t;
                len[i] = 0.05f + (float)rnd.NextDouble() * 0.07f;
                pitch[i] = 320 + (float)rnd.NextDouble() * 420f;
                t += len[i] + 0.03f + (float)rnd.NextDouble() * 0.06f;
            }
            // A 0.15 s tail of silence after the last syllable. Totals run from about 0.49 s with
            // four shortest syllables to about 1.85 s with eight longest.
            float total = t + 0.15f;
            Mutters[which] = Make("LP_Mutter" + which, total, time =>
            {
                float a = 0;
                for (int i = 0; i < syl; i++)
                {
                    float lt = time - starts[i];
                    if (lt < 0 || lt > len[i]) continue;
                    // A half-sine envelope over the syllable, zero at both ends.
                    float e = Mathf.Sin(Mathf.PI * lt / len[i]);
                    // Pitch glides up to 25 percent over the syllable, rising on even syllables
                    // and falling on odd ones.
                    float p = pitch[i] * (1f + 0.25f * (lt / len[i]) * (i % 2 == 0 ? 1f : -1f));
                    // A square wave at the pitch plus a sine an octave above, giving a buzzy,
                    // voice-like tone.
                    float w = Mathf.Sign(Mathf.Sin(6.28318f * p * lt)) * 0.25f + 0.5f * Mathf.Sin(6.28318f * p * 2 * lt);
                    a += e * w * 0.35f;
                    if (lt < 0.006f) a += 0.4f * (1 - lt / 0.006f);   // consonant onset
                }
                return a;
            });
            return Mutters[which];
        }
        /// <summary>
        /// Lazily built clips; null until first requested.
        /// </summary>
        private static UnityEngine.AudioClip _chime, _buy, _leave, _knock, _pipe;
        /// <summary>
        /// One slot per Mutter variant; its length sets how many variants exist.
        /// </summary>
        private static readonly UnityEngine.AudioClip[] Mutters = new UnityEngine.AudioClip[4];

        /// <summary>
        /// The gem mesh from GemMesh and the cube mesh borrowed by Cube; each is filled on first
        /// use.
        /// </summary>
        private static Mesh _gem, _cube;

        // The layer every part of the figure is put on.
        internal const int VisualLayer = 6;

        /// <summary>
        /// Intensity handed to the lamp's HDRP light data, separate from the plain Light intensity
        /// of 1.5.
        /// </summary>
        private const float HdrpLux = 1200f;
    }
}

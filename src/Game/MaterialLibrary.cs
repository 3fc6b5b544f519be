/*
 * Builds a per-level set of Unity materials keyed by slot name by cloning materials already loaded
 * in memory and adjusting their shader properties. Build sets the static Theme and constructs the
 * library, which indexes every loaded material by name and picks a fallback. It then runs Define
 * to create each slot and publishes the result as Current. Define fills the one _slots dictionary
 * through Make for lit slots, a local GlowImg helper for unlit cards, and Get/Baked for
 * texture-backed slots, so a later entry for a slot overwrites an earlier one. Afterwards Get
 * resolves requests, caching prefix matches and unknown names, while Report collects one text line
 * per slot made or name left unresolved.
 */
using System.Collections.Generic;
using System.Linq;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Level materials by slot name, so the layout code can ask for "bark" or "moss_glow" and get a
    /// proper look instead of baked flat colour.
    ///
    /// Strategy: find the game's own materials by name — they already carry the right shader setup —
    /// and clone them with our overrides. Where a slot needs its own look, a texture from
    /// Embedded.Texture is applied on top. No source material → the fallback, nothing breaks.
    /// </summary>
    public sealed class MaterialLibrary
    {
        /// <summary>
        /// Loaded materials by exact name; filled in the constructor and afterwards only read,
        /// through Src.
        /// </summary>
        readonly Dictionary<string, Material> _source;
        /// <summary>
        /// Slot name to material. Besides the slots Define creates, Get stores prefix matches and
        /// unknown names here, so one material can sit under many keys.
        /// </summary>
        readonly Dictionary<string, Material> _slots = new Dictionary<string, Material>();
        /// <summary>
        /// Source for clones when none of a slot's named sources is loaded.
        /// </summary>
        readonly Material _fallback;
        /// <summary>
        /// Live view of the dictionary values; because Get caches aliases, the same material can
        /// appear more than once.
        /// </summary>
        public IEnumerable<Material> All => _slots.Values;
        /// <summary>
        /// Human-readable lines for each slot made, missing texture or unknown lookup; nothing here
        /// clears it.
        /// </summary>
        public readonly List<string> Report = new List<string>();

        /// <summary>
        /// Static and read by Define's blossom tweak, so it must be set before Define runs, which
        /// Build does. Only "hanafubuki" and "misty" change anything; any other value keeps the
        /// spring colours.
        /// </summary>
        public static string Theme = "spring";

        MaterialLibrary()
        {
            // Ordinal comparison makes lookups exact and case-sensitive.
            _source = new Dictionary<string, Material>(System.StringComparer.Ordinal);
            // FindObjectsOfTypeAll returns loaded assets as well as scene objects. The filter
            // drops destroyed objects through Unity's bool test, materials without a shader, and
            // runtime instance copies whose names contain "(Instance)". OrderBy is stable, so
            // among materials sharing a name the first one Unity returned is kept and the
            // ContainsKey test skips the rest.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m && m.shader && !m.name.Contains("(Instance)"))
                .OrderBy(m => m.name, System.StringComparer.Ordinal))
                if (!_source.ContainsKey(m.name)) _source[m.name] = m;

            // M_Rock is the fallback source; failing that, any W/ shader material, then a plain URP Lit.
            var fb = Src("M_Rock");
            // Consulted only when M_Rock is not loaded; the W/ check takes the first material the
            // dictionary yields whose shader name starts with that prefix.
            if (fb == null)
                fb = _source.Values.FirstOrDefault(m => m.shader.name.StartsWith("W/"))
                     ?? new Material(Shader.Find("Universal Render Pipeline/Lit"));
            _fallback = fb;
        }

        /// <summary>
        /// Tries the names left to right and returns the first loaded one, or null if none match or
        /// no names are given. Example: Src("M_Wood", "M_PeakBridge") with only M_PeakBridge loaded
        /// returns M_PeakBridge.
        /// </summary>
        Material Src(params string[] names)
        {
            foreach (var n in names) if (_source.TryGetValue(n, out var m)) return m;
            return null;
        }

        /// <summary>
        /// The S overloads set a property only if the material's shader declares it, so a tweak
        /// written for one shader does nothing, rather than failing, on a clone that carries a
        /// different shader.
        /// </summary>
        static void S(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
        static void S(Material m, string p, Color v) { if (m.HasProperty(p)) m.SetColor(p, v); }
        static void S(Material m, string p, Texture v) { if (m.HasProperty(p)) m.SetTexture(p, v); }
        /// <summary>
        /// Colour shorthand with alpha defaulting to opaque. Color does not clamp, so components
        /// above 1 stay as written.
        /// </summary>
        static Color C(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

        /// <summary>A clone named for its slot, coloured by <paramref name="tweak"/>.</summary>
        Material Make(string slot, System.Action<Material> tweak, params string[] from)
        {
            // Sources are tried in order. FALLBACK appears in the report only when none of them is
            // loaded, not when a later alternative was used.
            var m = Src(from);
            bool fellBack = m == null;
            // new Material(source) builds a separate material, so the tweak changes only this
            // clone and leaves the game's own material untouched.
            var mat = new Material(m ?? _fallback) { name = "Sakura_" + slot };
            tweak?.Invoke(mat);
            // Overwrites any earlier entry for the slot, so a later Make or assignment wins.
            _slots[slot] = mat;
            // Example line: "bark             <- M_GiantTree [shader name]", with the slot name
            // padded to 16 characters.
            Report.Add($"{slot,-16} <- {(m ?? _fallback).name} [{mat.shader.name}]{(fellBack ? " (FALLBACK)" : "")}");
            return mat;
        }

        /// <summary>
        /// Theme is assigned before the constructor and Define run, since Define reads it. Each
        /// call builds fresh clones and replaces Current, while a previous library keeps its own
        /// materials.
        /// </summary>
        public static MaterialLibrary Build(string theme = "spring")
        {
            Theme = theme ?? "spring";
            var lib = new MaterialLibrary();
            lib.Define();
            _current = lib;
            return lib;
        }
        /// <summary>
        /// Null until the first Build.
        /// </summary>
        public static MaterialLibrary Current => _current;
        static MaterialLibrary _current;

        /// <summary>
        /// Resolves in four steps: exact slot, generated baked_ texture slot, longest slot name
        /// that prefixes the request, then rock or the fallback. Prefix and unknown results are
        /// cached under the requested name, so repeat calls hit the first branch and each unknown
        /// name is reported once. Example: "wood_red_3" is tested against "wood_red" (8 characters)
        /// before "wood" (4) and gets wood_red; "stone_arch_floor3_101_0" fails "stone_moss" and
        /// matches "stone".
        /// </summary>
        public Material Get(string slot)
        {
            if (_slots.TryGetValue(slot, out var m)) return m;
            // Baked goes through Make, which stores the new material under this slot name, so the
            // next request for it is an exact hit.
            if (slot.StartsWith("baked_", System.StringComparison.Ordinal)) return Baked(slot);
            // Props come across as gameobject_0, stone_arch_floor3_101_0… — the longest slot name
            // that the name starts with wins.
            foreach (var pair in _slots.OrderByDescending(k => k.Key.Length))
                if (slot.StartsWith(pair.Key, System.StringComparison.Ordinal))
                { _slots[slot] = pair.Value; return pair.Value; }
            // Reached only when no slot name prefixes the request.
            Report.Add($"unknown slot '{slot}' -> rock");
            // If rock itself is absent from the slots, the fallback is cached under the name
            // instead.
            return _slots[slot] = _slots.TryGetValue("rock", out var fb) ? fb : _fallback;
        }

        // baked_<texname> → a matte material wearing that texture. A "_tile" texture repeats and
        // takes vertex colour; any other is clamped.
        Material Baked(string slot)
        {
            // Example: "baked_arch_roof_tile" gives texture "arch_roof_tile", which ends in _tile,
            // so it repeats and takes vertex colour amount 1; a name without that ending is
            // clamped with amount 0.
            string tex = slot.Substring("baked_".Length);
            bool tile = tex.EndsWith("_tile", System.StringComparison.Ordinal);
            // Loaded before Make so the tweak closure can assign it; it may be null.
            var t = Embedded.Texture(tex, false, tile ? TextureWrapMode.Repeat : TextureWrapMode.Clamp);
            var m = Make(slot, x =>
            {
                S(x, "_BaseTexture", t);
                S(x, "_BaseTexAmount", 1f);
                S(x, "_BaseColor", Color.white);           // the tile carries its own colour now
                S(x, "_Tint", Color.white);
                S(x, "_TopColorAmount", 0f);               // no moss/AO on mortar otherwise
                S(x, "_Color1", C(0, 0, 0, 0.12f));        // a hairline of contact shadow where props meet it
                S(x, "_Color21", C(0, 0, 0, 0.08f));
                S(x, "_VertexColorAmount", tile ? 1f : 0f);
            }, "M_GiantTree", "M_Rock");
            // The material is still made and cached when the texture is missing; only the report
            // records the gap.
            if (t == null) Report.Add($"{slot}: texture '{tex}' missing");
            return m;
        }

        /// <summary>
        /// Order matters here: every Make stores into _slots, the arch loop overwrites slots
        /// defined above it, and the closing loop must run last to reach every material.
        /// </summary>
        void Define()
        {
            // ── Foliage: cutout shape mask, flat tint, wind and vertex AO per slot ──
            Texture2D atlas = Embedded.Texture("blossom_atlas", false, TextureWrapMode.Clamp);
            // Loaded once and shared by reference; the bark slot below uses it.
            Texture2D bark = Embedded.Texture("bark_sakura", false, TextureWrapMode.Repeat);
            Make("blossom", m =>
            {
                S(m, "_Shape", atlas);
                S(m, "_BaseColor", C(1f, 0.78f, 0.9f, 0.22f));
                S(m, "_Tint", C(1f, 0.9f, 0.96f, 1f));
                S(m, "_Color2", C(0.84f, 0.46f, 0.68f, 0.30f));   // sun side, so bloom has something to pick up
                // The theme branches run after the spring values and overwrite the same three
                // properties.
                if (Theme == "hanafubuki") { S(m, "_BaseColor", C(1f, 0.7f, 0.85f, 0.22f)); S(m, "_Tint", C(1f, 0.86f, 0.93f, 1f)); S(m, "_Color2", C(0.85f, 0.38f, 0.62f, 0.35f)); }
                if (Theme == "misty") { S(m, "_BaseColor", C(1f, 0.84f, 0.92f, 0.22f)); S(m, "_Tint", C(1f, 0.94f, 0.97f, 1f)); S(m, "_Color2", C(0.88f, 0.6f, 0.75f, 0.28f)); }
                S(m, "_AlphaClip", 0.45f);
                S(m, "_VertexWindAmount", new Color(0.35f, 0.05f, 0.05f, 0f));
                S(m, "_VertexAOAmount", 1f);
            }, "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1");

            Make("leaf", m =>
            {
                S(m, "_BaseColor", C(0.30f, 0.52f, 0.30f, 0.22f));
                S(m, "_Tint", C(0.55f, 0.72f, 0.48f, 1f));
                S(m, "_VertexAOAmount", 0.5f);       // keep the mesh's own ambient occlusion a little, losing the rest
            }, "M_FoliagePack TreeLeaves 1", "M_Foliage_Bush 2", "M_leaves");

            Texture2D bambooLeaves = Embedded.Texture("bamboo_leaves", false, TextureWrapMode.Clamp);
            Make("leaf_bamboo", m =>
            {
                S(m, "_Shape", bambooLeaves);
                S(m, "_BaseColor", C(0.9f, 1f, 0.85f, 0.22f));
                S(m, "_Tint", C(0.85f, 0.95f, 0.8f, 1f));
                S(m, "_Color2", C(0.3f, 0.5f, 0.25f, 0.3f));
                S(m, "_AlphaClip", 0.45f);
                S(m, "_VertexWindAmount", new Color(0.3f, 0.05f, 0.05f, 0f));
                S(m, "_VertexAOAmount", 0.8f);
            }, "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1");

            Texture2D litterTex = Embedded.Texture("petal_scatter_tile", false, TextureWrapMode.Repeat);
            Make("petal_litter", m =>
            {
                S(m, "_Shape", litterTex);
                S(m, "_BaseColor", C(1f, 0.85f, 0.9f, 0.22f));
                S(m, "_Tint", C(1f, 0.92f, 0.95f, 1f));
                S(m, "_Color2", C(0.85f, 0.5f, 0.62f, 0.25f));
                S(m, "_AlphaClip", 0.5f);
                S(m, "_VertexWindAmount", new Color(0f, 0f, 0f, 0f));   // litter lies still
                S(m, "_VertexAOAmount", 0f);
            }, "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1");

            Texture2D fernTex = Embedded.Texture("fern_fronds", false, TextureWrapMode.Clamp);
            Make("leaf_fern", m =>
            {
                S(m, "_Shape", fernTex);
                S(m, "_BaseColor", C(0.85f, 1f, 0.85f, 0.22f));
                S(m, "_Tint", C(0.8f, 0.92f, 0.78f, 1f));
                S(m, "_Color2", C(0.25f, 0.45f, 0.22f, 0.3f));
                S(m, "_AlphaClip", 0.45f);
                S(m, "_VertexWindAmount", new Color(0.2f, 0.04f, 0.04f, 0f));
                S(m, "_VertexAOAmount", 0.8f);
            }, "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1");

            Texture2D susukiTex = Embedded.Texture("susuki_grass", false, TextureWrapMode.Clamp);
            Make("leaf_susuki", m =>
            {
                S(m, "_Shape", susukiTex);
                S(m, "_BaseColor", C(0.95f, 1f, 0.9f, 0.22f));
                S(m, "_Tint", C(0.9f, 0.95f, 0.85f, 1f));
                S(m, "_Color2", C(0.35f, 0.5f, 0.28f, 0.3f));
                S(m, "_AlphaClip", 0.45f);
                S(m, "_VertexWindAmount", new Color(0.45f, 0.06f, 0.06f, 0f));
                S(m, "_VertexAOAmount", 0.7f);
            }, "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1");

            Make("bush", m =>
            {
                S(m, "_BaseColor", C(0.24f, 0.45f, 0.30f, 0.22f));
                S(m, "_Tint", C(0.52f, 0.66f, 0.50f, 1f));
            }, "M_Foliage_Bush 2", "M_FoliagePack TreeLeaves 1");

            // A null tweak leaves the clone looking like its source, only renamed.
            Make("flowers", null, "Wildflowers", "M_Foliage_Bush 2");

            // ── Bark ──
            Make("bark", m =>
            {
                S(m, "_BaseTexture", bark);
                S(m, "_BaseTexAmount", 1f);
                S(m, "_BaseColor", C(0.85f, 0.78f, 0.78f, 1f));
                S(m, "_Tint", C(0.82f, 0.74f, 0.74f, 1f));
                S(m, "_TopColor", C(0.36f, 0.50f, 0.26f, 1f));   // moss on top, as on the rest of the map
                S(m, "_TopColorAmount", 0.45f);
            }, "M_GiantTree", "M_Rock");

            Make("bamboo", m =>
            {
                S(m, "_BaseColor", C(0.45f, 0.62f, 0.30f, 1f));
                S(m, "_Tint", C(0.85f, 0.95f, 0.70f, 1f));
            }, "M_Wood", "M_PeakBridge");
            Make("moss", m =>
            {
                S(m, "_BaseColor", C(0.25f, 0.45f, 0.18f, 1f));
                S(m, "_Tint", C(0.75f, 0.90f, 0.60f, 1f));
            }, "M_HappyGrass", "M_Wood");

            // ── Stone ──
            Make("rock", m =>
            {
                S(m, "_Tint", C(0.64f, 0.60f, 0.57f, 1f));
                S(m, "_TopColor", C(0.43f, 0.50f, 0.35f, 1f));
                S(m, "_TopColorAmount", 0.55f);
            }, "M_Rock", "M_Forest_rock");
            Make("rock_wet", m =>
            {
                S(m, "_Tint", C(0.56f, 0.52f, 0.50f, 1f));
                S(m, "_BaseSmooth", 0.42f);
                S(m, "_TopColor", C(0.40f, 0.47f, 0.32f, 1f));
                S(m, "_TopColorAmount", 0.50f);
            }, "M_Rock", "M_Forest_rock");
            Make("cliff", m =>
            {
                S(m, "_Tint", C(0.58f, 0.62f, 0.78f, 1f));
                S(m, "_TopColor", C(0.42f, 0.58f, 0.32f, 1f));
            }, "M_Forest_rock", "M_Rock");

            Make("ground", m =>
            {
                S(m, "_Tint", C(0.76f, 0.72f, 0.72f, 1f));
                S(m, "_TopColor", C(0.82f, 0.62f, 0.66f, 1f));     // sakura-coloured ground
                S(m, "_TopColor1", C(0.56f, 0.6f, 0.42f, 0.4f));   // hint of cool green
                S(m, "_TopColorAmount", 0.72f);
                S(m, "_TopColorTexInfuence", 0.7f);
                S(m, "_TopColorTexScale", 0.18f);                   // big soft breakup, not fine mottle
                // A vector property needs SetVector, which the S overloads do not cover, hence the
                // inline HasProperty check.
                if (m.HasProperty("_TopColorRemap")) m.SetVector("_TopColorRemap", new Vector4(0.82f, 0.96f, 0f, 0f));
            }, "M_Rock", "M_Forest_rock");
            Texture2D floorTile = Embedded.Texture("sakura_floor_tile", false, TextureWrapMode.Repeat);
            Make("ground_floor", m =>
            {
                S(m, "_BaseTexture", floorTile);
                S(m, "_BaseTexAmount", 1f);
                S(m, "_BaseColor", C(1.12f, 1.12f, 1.10f, 1f));
                S(m, "_Tint", Color.white);
                S(m, "_TopColorAmount", 0f);          // no moss on the tiled floor
                S(m, "_Color1", C(0, 0, 0, 0.15f));   // contact shadow where props meet it
                S(m, "_Color21", C(0, 0, 0, 0.10f));
            }, "M_Rock", "M_Forest_rock");
            Make("ground_petals", m =>
            {
                S(m, "_Tint", C(0.75f, 0.72f, 0.80f, 1f));
                S(m, "_TopColor", C(0.93f, 0.70f, 0.78f, 1f));     // pink blossom ground — dense trampled blossoms
                S(m, "_TopColorAmount", 1f);
            }, "M_Rock", "M_Forest_rock");
            Make("gravel", m =>
            {
                S(m, "_Tint", C(0.85f, 0.85f, 0.88f, 1f));
                S(m, "_TopColor", C(0.78f, 0.76f, 0.72f, 1f));
            }, "M_Petrified_Stone", "M_Rock");
            Make("stone", m =>
            {
                S(m, "_Tint", C(0.85f, 0.86f, 0.90f, 1f));
            }, "M_temple_stone_Dagger", "M_Petrified_Stone", "M_Rock");
            Make("stone_moss", m =>
            {
                S(m, "_Tint", C(0.80f, 0.82f, 0.85f, 1f));
                S(m, "_TopColor", C(0.36f, 0.52f, 0.26f, 1f));
                S(m, "_TopColorAmount", 1f);
            }, "M_Rock", "M_temple_stone_Dagger");
            Make("roof", m =>
            {
                S(m, "_Tint", C(0.42f, 0.46f, 0.55f, 1f));
                S(m, "_BaseColor", C(0.22f, 0.24f, 0.29f, 1f));
            }, "M_temple_tiles", "M_Rock");
            Make("wood_red", m =>
            {
                S(m, "_BaseColor", C(0.60f, 0.075f, 0.05f, 1f));
                S(m, "_Tint", C(1.0f, 0.9f, 0.9f, 1f));
                S(m, "_Color1", C(0.45f, 0.05f, 0.03f, 0.35f));     // shaded side, so the sun direction reads
                S(m, "_BaseSmooth", 0.35f);
            }, "M_Wood", "M_PeakBridge");
            Make("wood_dark", m =>
            {
                S(m, "_BaseColor", C(0.12f, 0.075f, 0.05f, 1f));
            }, "M_PeakBridge", "M_Wood");
            Make("wood", m =>
            {
                S(m, "_BaseColor", C(0.42f, 0.30f, 0.20f, 1f));
                S(m, "_Tint", C(0.95f, 0.88f, 0.80f, 1f));
            }, "M_Wood", "M_PeakBridge");
            Make("wood_old", m =>
            {
                S(m, "_BaseColor", C(0.30f, 0.26f, 0.22f, 1f));
                S(m, "_Tint", C(0.8f, 0.8f, 0.82f, 1f));
            }, "M_Wood", "M_PeakBridge");
            Make("plaster", m =>
            {
                S(m, "_BaseColor", C(0.90f, 0.87f, 0.80f, 1f));
                S(m, "_Tint", Color.white);
            }, "M_Wood", "M_Petrified_Stone");
            Make("paper", m =>
            {
                S(m, "_BaseColor", C(0.96f, 0.93f, 0.84f, 1f));
                S(m, "_Tint", Color.white);
            }, "M_Wood");
            Make("gold", null, "M_Gold", "M_Wood");
            Make("bronze", m =>
            {
                S(m, "_BaseColor", C(0.25f, 0.38f, 0.32f, 1f));
            }, "M_Gold", "M_Wood");
            Make("rope", m =>
            {
                S(m, "_BaseColor", C(0.72f, 0.62f, 0.40f, 1f));
                S(m, "_Tint", Color.white);
            }, "M_Wood");
            Make("cloth_white", m =>
            {
                S(m, "_BaseColor", C(0.95f, 0.94f, 0.90f, 1f));
                S(m, "_Color1", C(0f, 0f, 0f, 0f));
            }, "Flag Checkpoint", "M_Wood");
            Make("cloth_red", m =>
            {
                S(m, "_BaseColor", C(0.62f, 0.08f, 0.07f, 1f));
                S(m, "_Color1", C(0f, 0f, 0f, 0f));
            }, "Flag Checkpoint", "M_Wood");
            Make("iron", m =>
            {
                S(m, "_BaseColor", C(0.12f, 0.12f, 0.13f, 1f));
            }, "M_Wood");

            // Emissive cards: URP Unlit where available, otherwise a clone of M_Wood.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            // Built directly rather than through Make, so there is no tweak or FALLBACK marking,
            // and its report line is padded by hand.
            var plane = unlit != null ? new Material(unlit)
                      : new Material(Src("M_Wood") ?? _fallback);
            plane.name = "Sakura_glow";
            S(plane, "_BaseColor", C(1f, 0.78f, 0.45f, 1f));
            _slots["glow"] = plane;
            Report.Add("glow             <- " + (plane.shader.name));

            // The texture is the card's whole look; the colour is multiplied in.
            Material GlowImg(string slot, string tex, Color col, bool transparent = false, bool repeat = true)
            {
                // Each call makes a new material. Without a URP Unlit shader it clones M_Wood or
                // the fallback, whose shader may not declare _BaseMap, in which case S leaves the
                // texture unset.
                var g = unlit != null ? new Material(unlit)
                                      : new Material(Src("M_Wood") ?? _fallback);
                g.name = "Sakura_" + slot;
                // The wrap mode follows repeat; a null tex means a plain coloured card and no
                // texture load.
                var t = tex != null ? Embedded.Texture(tex, false, repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp) : null;
                if (t != null) S(g, "_BaseMap", t);
                S(g, "_BaseColor", col);
                if (transparent)
                {
                    // URP surface settings: transparent surface, alpha blend mode, source factor
                    // SrcAlpha (5) and destination One (1), which adds the card over what lies
                    // behind it, with depth writes off so objects behind it still draw.
                    S(g, "_Surface", 1f);
                    S(g, "_Blend", 0f);    // alpha
                    S(g, "_SrcBlend", 5f); S(g, "_DstBlend", 1f); S(g, "_ZWrite", 0f);
                    S(g, "_Cull", 0f);     // both sides
                    // The float properties alone do not switch the shader variant or sorting, so
                    // the keyword, the RenderType tag and the Transparent queue (3000) are set as
                    // well.
                    g.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    g.SetOverrideTag("RenderType", "Transparent");
                    g.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
                _slots[slot] = g;
                // MISSING is flagged only when a texture was asked for and not found.
                Report.Add($"{slot,-16} <- {g.shader.name}{(tex != null && t == null ? $" (texture {tex} MISSING)" : "")}");
                return g;
            }
            // Channels above 1 give an over-white colour that bloom can pick up.
            GlowImg("moss_glow",     "grotto_moss_glow", C(1.10f, 1.18f, 0.95f, 1f));   // bioluminescence
            GlowImg("wisteria_glow", "grotto_wisteria",  C(1.45f, 1.25f, 1.60f, 1f), repeat: false);
            // Under the additive blend the alpha of 0.9 scales how much the shaft adds.
            GlowImg("light_shaft",   "grotto_shaft",     C(1.0f,  0.92f, 0.78f, 0.9f), transparent: true, repeat: false);
            GlowImg("sky_glimpse",   null,               C(1f, 0.96f, 0.86f, 1f));      // the opening into the sky
            GlowImg("cap_glow",      null,               C(0.60f, 1.50f, 1.20f, 1f));   // luminous mushroom
            GlowImg("chochin",       null,               C(1.45f, 0.50f, 0.30f, 1f));
            GlowImg("cap_gills",     null,               C(0.30f, 0.85f, 0.85f, 1f));
            GlowImg("cap_spot",      null,               C(0.9f, 1.6f, 1.5f, 1f));      // highest bloom source — near-white spot
            GlowImg("toro_paper",    null,               C(1.45f, 1.15f, 0.70f, 1f));   // stone lantern paper panel
            GlowImg("pool_glow",     "grotto_pool_glow",
                new Color(0.35f, 0.95f, 0.85f, 0.85f), transparent: true, repeat: false);
            GlowImg("cap_stem",      null,               C(0.42f, 0.50f, 0.44f, 1f));
            // GlowImg returns the material, so glass overrides its destination factor with
            // OneMinusSrcAlpha (10), turning the additive blend into ordinary alpha blending; at
            // alpha 0.22 the result keeps 0.78 of what is behind the glass.
            S(GlowImg("glass",       null,               C(0.85f, 0.97f, 1f, 0.22f), transparent: true, repeat: false), "_DstBlend", 10f);
            // Where an arch tile texture exists, its baked material replaces the plain slot.
            foreach (var (slot, tile) in new[] {
                ("wood_red", "arch_vermilion_tile"), ("wood_dark", "arch_wood_tile"), ("wood", "arch_floor_tile"),
                ("wood_old", "arch_floor_tile"), ("plaster", "arch_plaster_tile"), ("roof", "arch_roof_tile"),
                ("stone", "arch_stone_tile"), ("paving", "arch_paving_tile"),
            })
            {
                // Get generates and caches the baked material under its baked_ name even when the
                // texture is absent, and returns that cached one on a second request, so wood and
                // wood_old end up sharing one material for arch_floor_tile.
                var m = Get("baked_" + tile);
                // The swap happens only if the raw texture bytes exist; otherwise the slot keeps
                // the plain material made above, and paving, which nothing above defines, gets no
                // slot at all.
                if (m != null && Embedded.Bytes("tex." + tile) != null) _slots[slot] = m;
            }

            // Water: static surface, no radial mask.
            Make("water", m =>
            {
                S(m, "_VertexOffset", 0f);
                // Setting the toggle float does not change the compiled variant, so the keyword is
                // disabled as well.
                S(m, "_UseRadialMask", 0f); m.DisableKeyword("_USERADIALMASK_ON");
                S(m, "_Depth", 3f);
                S(m, "_FoamDepth", 0.6f);
            }, "M_WaterTest", "M_Water_Onsen");

            Make("water_pool", m =>
            {
                S(m, "_VertexOffset", 0f);
                S(m, "_UseRadialMask", 0f); m.DisableKeyword("_USERADIALMASK_ON");
            }, "M_Water_swamp", "M_WaterTest");

            // An empty tweak yields a renamed clone of the spline material.
            Make("waterfall", m => { }, "Waterfall_Spline", "M_WaterTest");

            // Runs after every slot exists, including baked and glow materials and cached aliases,
            // so any material on a W/ shader that declares this property gets it set to 0; a
            // material stored under several keys is simply set more than once.
            foreach (var m in _slots.Values)
                foreach (var p in new[] { "_VertexOffsetMaskAmount" })
                    if (m.shader.name.StartsWith("W/") && m.HasProperty(p)) m.SetFloat(p, 0f);
        }
    }
}

/*
 * Builds a temporary gallery of test objects in front of the sanctuary, each wearing a copy of a
 * named scene material changed in one way, then waits and photographs them. The positions come
 * from `SanctuaryRuntime.LastFrame`. A counter `i` places quads and spheres left to right, and a
 * second row of ground slabs sits farther forward. Only copies are edited, so the source materials
 * keep their settings. `d.Note` logs which probes were built and which source materials were
 * missing, so each shot can be matched to its material and shader.
 */
namespace SakuraSanctuary.Dev;

using System.Collections;
using System.Linq;
using SakuraSanctuary.Core;
using SakuraSanctuary.Game;
using UnityEngine;
using Object = UnityEngine.Object;

/// Rows of test objects in front of the sanctuary, each using different
/// material settings, so comparing the shots side by side answers
/// what each one actually does to these textures on this geometry.
public static class MaterialLab
{
	/// <summary>
	/// Searches every loaded Material, not only those on scene objects. It returns the first exact
	/// name match, or null. The `m &amp;&amp;` test skips destroyed materials.
	/// </summary>
	static Material Find(string name) =>
		Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.name == name);

	/// <summary>
	/// These setters skip properties the shader lacks, so one tweak can be run against different
	/// shaders. A misspelt property name is also skipped without any error.
	/// </summary>
	static void Set(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
	static void Set(Material m, string p, Color v) { if (m.HasProperty(p)) m.SetColor(p, v); }
	static void Set(Material m, string p, Texture v) { if (m.HasProperty(p)) m.SetTexture(p, v); }

	/// <summary>
	/// Builds an upright quad standing on its base at the origin, with `uvRect` given as (xMin,
	/// yMin, xMax, yMax). For example, size 2.2 spans x from -1.1 to 1.1 and y from 0 to 2.2. A
	/// rect of (0.5, 0, 1, 0.5) maps the lower-right quarter of the texture.
	/// </summary>
	static Mesh Quad(float size, Vector4 uvRect)
	{
		var m = new Mesh();
		float h = size / 2f;
		m.vertices = new[] {
			new Vector3(-h, 0, 0), new Vector3(h, 0, 0), new Vector3(h, size, 0), new Vector3(-h, size, 0)
		};
		m.uv = new[] {
			new Vector2(uvRect.x, uvRect.y), new Vector2(uvRect.z, uvRect.y),
			new Vector2(uvRect.z, uvRect.w), new Vector2(uvRect.x, uvRect.w)
		};
		// The bottom vertices are white and the top ones 0.7 grey, so shaders that read vertex
		// colour show a vertical gradient.
		m.colors = new[] { Color.white, Color.white,
			new Color(0.7f, 0.7f, 0.7f), new Color(0.7f, 0.7f, 0.7f) };
		// `back` repeats `t` with the opposite winding, so the quad renders from both sides.
		// `lab_back` relies on this.
		int[] t = { 0, 2, 1, 0, 3, 2 }, back = { 0, 1, 2, 0, 2, 3 };
		m.triangles = t.Concat(back).ToArray();
		m.RecalculateNormals();
		// one shared normal for both faces
		m.normals = Enumerable.Repeat(Vector3.back, 4).ToArray();
		m.RecalculateBounds();
		return m;
	}

	static GameObject Obj(string name, Mesh mesh, Material mat, Vector3 pos,
		Quaternion rot, Transform parent)
	{
		var go = new GameObject(name);
		// The parent is set first, then the world pose is applied. The mesh and material are
		// assigned as shared, so probes reuse one instance rather than each getting a copy.
		go.transform.SetParent(parent, false);
		go.transform.SetPositionAndRotation(pos, rot);
		go.AddComponent<MeshFilter>().sharedMesh = mesh;
		go.AddComponent<MeshRenderer>().sharedMaterial = mat;
		return go;
	}

	public static IEnumerator Run(AutoDriver d)
	{
		var f = SanctuaryRuntime.LastFrame;
		var root = new GameObject("SakuraMaterialLab").transform;
		var tex = Embedded.Texture("blossom_atlas", false, TextureWrapMode.Clamp);
		var bark = Embedded.Texture("bark_sakura", false, TextureWrapMode.Repeat);
		d.Note($"atlas {(tex ? tex.width + "x" + tex.height : "missing")}, bark {(bark ? "ok" : "missing")}");
		var quad = Quad(2.2f, new Vector4(0.5f, 0, 1, 0.5f)); // the blossom cloud crop
		// The frame's local point 8 m left, 0.3 m up and 30 m forward is the first probe slot.
		// Each later slot is offset along the frame's right axis.
		var basePos = f.ToWorld(new Vector3(-8f, 0.3f, 30f));
		var face = f.Rotation;
		var right = f.DirToWorld(Vector3.right);
		var labels = new System.Collections.Generic.List<string>();

		// the foliage shader with the atlas as its shape
		int i = 0;
		// Each call fills the next slot, 2.6 m apart, so `i` = 3 sits 7.8 m right of `basePos`. A
		// null material still advances `i`, leaving a gap so the remaining probes keep their
		// positions.
		void Probe(string label, Material m, Mesh mesh = null, float yOff = 0f)
		{
			if (m == null) { d.Note($"lab: {label} material missing"); i++; return; }
			Obj(label, mesh ?? quad, m, basePos + right * (i * 2.6f) + Vector3.up * yOff, face, root);
			labels.Add($"{i}:{label} [{m.shader.name}]"); i++;
		}

		var fz = Find("M_FoliagePack WillowFlower");
		if (fz)
		{
			// `m2` and `m3` are copied from `m`, so they inherit its shape texture, colour and
			// clip before each changes one more setting.
			var m = new Material(fz) { name = "lab_foliage_shape" };
			Set(m, "_Shape", tex);
			Set(m, "_BaseColor", new Color(1f, 0.75f, 0.84f, 0.22f));
			Set(m, "_Tint", Color.white);
			Set(m, "_AlphaClip", 0.5f);
			Probe("foliage_shape_pink", m);
			var m2 = new Material(m) { name = "lab_foliage_shape_noinfl" };
			Set(m2, "_TextureInfluence", 0f);
			Probe("foliage_shape_infl0", m2);
			var m3 = new Material(m) { name = "lab_foliage_white" };
			Set(m3, "_BaseColor", Color.white);
			Set(m3, "_Color2", new Color(0, 0, 0, 0));
			Probe("foliage_shape_white", m3);
		}

		// the wood material with _BaseTexture + _UseAlpha: if this does nothing,
		// alpha is not the mechanism for a cutout on it
		var wd = Find("M_Wood");
		if (wd)
		{
			var m = new Material(wd) { name = "lab_std_basetex" };
			Set(m, "_BaseTexture", tex);
			Set(m, "_BaseTexAmount", 1f);
			Set(m, "_UseAlpha", 1f);
			Set(m, "_AlphaClip", 0.5f);
			Set(m, "_BaseColor", Color.white);
			Set(m, "_Tint", Color.white);
			// Setting the float properties alone does not switch shader variants, so the keywords
			// are enabled as well.
			m.EnableKeyword("_USEALPHA_ON");
			m.EnableKeyword("_ALPHATEST_ON");
			Probe("std_basetex_alpha", m);
		}

		// Same texture, render queue pushed to cutout, to compare with _UseAlpha above.
		var urp = Find("Lit") ?? Find("Default");
		if (urp)
		{
			var m = new Material(urp) { name = "lab_urp_cutout" };
			Set(m, "_BaseMap", tex);
			Set(m, "_BaseColor", Color.white);
			Set(m, "_AlphaClip", 1f);
			Set(m, "_Cutoff", 0.5f);
			Set(m, "_Smoothness", 0.1f);
			m.EnableKeyword("_ALPHATEST_ON");
			m.SetOverrideTag("RenderType", "TransparentCutout");
			// 2450 is Unity's AlphaTest queue, which matches the `TransparentCutout` tag set
			// above.
			m.renderQueue = 2450;
			Probe("urp_lit_cutout", m);
		}

		// needs a mesh with real normals and UVs: a flat quad resolves to the
		// same colour across its whole face, which answers nothing
		var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere)
			.GetComponent<MeshFilter>().sharedMesh;

		// Copies the source material, applies the optional tweak, and places it on the sphere mesh
		// raised 0.9 m. A missing source advances `i` without calling `Probe`, which keeps the gap
		// the same as a missing material inside `Probe`.
		void Row(string label, string src, System.Action<Material> tweak)
		{
			var m0 = Find(src);
			if (!m0) { d.Note($"lab: missing {src}"); i++; return; }
			var m = new Material(m0) { name = $"lab_{label}" };
			tweak?.Invoke(m);
			Probe(label, m, sphere, 0.9f);
		}
		Row("rock",           "M_Rock",                  null);
		Row("forest_rock",    "M_Forest_rock",           null);
		Row("blue_rock",      "M_BlueRock",              null);
		Row("rock_cool",      "M_Rock",                  m => Set(m, "_Tint", new Color(0.62f, 0.66f, 0.8f)));
		Row("vermilion",      "M_Wood",                  m => { Set(m, "_BaseColor", new Color(0.78f, 0.16f, 0.08f)); Set(m, "_Tint", Color.white); });
		Row("vermilion_wood", "M_PeakBridge",            m => { Set(m, "_BaseColor", new Color(0.75f, 0.14f, 0.07f)); Set(m, "_Color1", new Color(0.55f, 0.08f, 0.04f, 0.5f)); });
		Row("dark_wood",      "M_PeakBridge",            null);
		Row("wood",           "M_Wood",                  null);
		Row("tiles",          "M_temple_tiles",          null);
		Row("temple_stone",   "M_temple_stone_Dagger",   null);
		Row("gold",           "M_Gold",                  null);
		Row("blossom_puff",   "M_Wood",                  m => { Set(m, "_BaseColor", new Color(0.97f, 0.72f, 0.8f)); Set(m, "_Tint", Color.white); Set(m, "_Color1", new Color(1f, 0.9f, 0.93f, 0.4f)); });
		Row("blossom_puff_foliage", "M_FoliagePack TreeLeaves 1", m => { Set(m, "_BaseColor", new Color(1f, 0.74f, 0.83f, 0.22f)); Set(m, "_Tint", new Color(1f, 0.9f, 0.93f)); Set(m, "_Color2", new Color(0.85f, 0.45f, 0.6f, 0.4f)); });
		void BarkRow() => Row("bark_tex", "M_GiantTree", m =>
		{
			Set(m, "_BaseTexture", bark); Set(m, "_BaseColor", Color.white); Set(m, "_Tint", Color.white);
		});
		BarkRow();
		Row("grass", "M_HappyGrass", null);
		d.Note("lab objects: " + string.Join(" | ", labels));

		var floorTex = Embedded.Texture("sakura_floor_tile", false, TextureWrapMode.Repeat);
		var ground0 = MaterialLibrary.Current != null
			? MaterialLibrary.Current.Get("ground")
			: Find("M_Rock");
		var box = GameObject.CreatePrimitive(PrimitiveType.Cube)
			.GetComponent<MeshFilter>().sharedMesh;

		// the ground shader in isolation: same block, same tile, every setting.
		// If every row is identical the settings are not what is on the ground.
		var gdir = f.DirToWorld(Vector3.forward);
		// The slab row starts 9 m beyond `basePos`, with slabs 5 m apart. Each slab is scaled to 4
		// m square, so neighbours are 1 m apart. Six slabs run from 0 to 25 m, centred at 12.5 m,
		// which is where `lab_ground_row` aims.
		var g0 = basePos + gdir * 9f;
		// `g0_current` has no tweak and serves as the untouched baseline copy of the ground
		// material.
		var rows = new System.Collections.Generic.List<(string, System.Action<Material>)>
		{
			("g0_current", null),
			("g1_top1_uv025",   m => { Set(m, "_TopTex", floorTex); Set(m, "_TopColor1", new Color(1,1,1,1)); Set(m, "_TopUV1", 0.25f);
				if (m.HasProperty("_TopRemap1")) m.SetVector("_TopRemap1", new Vector4(0,1,0,0)); }),
			("g2_top1_white",   m => { Set(m, "_TopTex", floorTex); Set(m, "_TopColor1", new Color(1,1,1,1)); Set(m, "_TopUV1", 0.25f);
				if (m.HasProperty("_TopRemap1")) m.SetVector("_TopRemap1", new Vector4(0,1,0,0));
				Set(m, "_TopColor", Color.white); Set(m, "_TopColorTexInfuence", 0f); }),
			("g3_top2",         m => { Set(m, "_TopTex2", floorTex); Set(m, "_TopColor2", new Color(1,1,1,1)); Set(m, "_TopUV2", 0.25f);
				if (m.HasProperty("_TopRemap2")) m.SetVector("_TopRemap2", new Vector4(0,1,0,0)); }),
			("g4_basetex",      m => { Set(m, "_BaseTexture", floorTex); Set(m, "_BaseTexAmount", 1f); Set(m, "_BaseColor", Color.white); Set(m, "_Tint", Color.white); Set(m, "_TopColorAmount", 0f); }),
			("g5_top1_white_uv015", m => { Set(m, "_TopTex", floorTex); Set(m, "_TopColor1", new Color(1,1,1,1)); Set(m, "_TopUV1", 0.15f);
				if (m.HasProperty("_TopRemap1")) m.SetVector("_TopRemap1", new Vector4(0,1,0,0));
				Set(m, "_TopColor", Color.white); Set(m, "_TopColorTexInfuence", 0f); Set(m, "_TopHueStr", 0f); }),
		};
		for (int i2 = 0; i2 < rows.Count; i2++)
		{
			var (label, tweak) = rows[i2];
			var m = new Material(ground0) { name = $"lab_{label}" };
			tweak?.Invoke(m);
			var o = Obj(label, box, m, g0 + right * (i2 * 5f), f.Rotation, root);
			o.transform.localScale = new Vector3(4f, 0.3f, 4f);
		}

		// Waits 20 seconds of real time, which `timeScale` does not affect, before any shot is
		// taken.
		yield return new WaitForSecondsRealtime(20f);

		// `i * 1.3` is half the strip length at 2.6 m per slot. With all 20 slots filled, `mid`
		// lies 26 m along the row, 1 m up.
		var mid = basePos + right * (i * 1.3f) + Vector3.up * 1f;
		var back = f.DirToWorld(Vector3.back);
		// Each close view sets the camera 6–7 m in front of the row and 1.5 m up, aimed at 1 m
		// height at 3.9, 14 and 28 m along. The final `true` or `false` chooses whether
		// post-processing is applied, matching the "without post-processing" pair below.
		Shots.Take("lab_near_a", basePos + right * 3.9f + back * 6f + Vector3.up * 1.5f,
			basePos + right * 3.9f + Vector3.up * 1f, 1600, 900, 60f, true);
		Shots.Take("lab_near_b", basePos + right * 14f + back * 7f + Vector3.up * 1.5f,
			basePos + right * 14f + Vector3.up * 1f, 1600, 900, 60f, true);
		Shots.Take("lab_near_c", basePos + right * 28f + back * 7f + Vector3.up * 1.5f,
			basePos + right * 28f + Vector3.up * 1f, 1600, 900, 60f, true);
		Shots.Take("lab_far", mid + back * 30f + Vector3.up * 6f, mid, 1600, 900, 60f, true);

		// the same two close views without post-processing
		Shots.Take("lab_nopost_a", basePos + right * 3.9f + back * 6f + Vector3.up * 1.5f,
			basePos + right * 3.9f + Vector3.up * 1f, 1600, 900, 60f, false);
		Shots.Take("lab_nopost_b", basePos + right * 14f + back * 7f + Vector3.up * 1.5f,
			basePos + right * 14f + Vector3.up * 1f, 1600, 900, 60f, false);
		// close on each ground row, the way the floor reads from standing height
		for (int i3 = 0; i3 < rows.Count; i3++)
		{
			var p = g0 + right * (i3 * 5f);
			// Each slab is shot from 4.5 m toward the probe row and 4 m up, looking at its centre.
			Shots.Take($"lab_{rows[i3].Item1}", p - gdir * 4.5f + Vector3.up * 4f, p, 1600, 900, 60f, true);
		}
		// the run as you walk it: looking down the strip
		Shots.Take("lab_ground_row", g0 + right * 12.5f - gdir * 14f + Vector3.up * 9f, g0 + right * 12.5f, 1600, 900, 60f, true);
		// `-back` is forward, so this camera stands behind the row and looks back through the
		// quads at their reverse faces.
		Shots.Take("lab_back", basePos + right * 3.9f - back * 6f + Vector3.up * 1.5f,
			basePos + right * 3.9f + Vector3.up * 1f, 1600, 900, 60f, true);
	}
}

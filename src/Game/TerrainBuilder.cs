/*
 * Builds the playable terrain from the layout's heightfield by cutting the grid into square
 * chunks. Each chunk gets a render mesh with two submeshes and a matching collider, plus a
 * petal-litter decal mesh when any of its cells catch petals. Every grid vertex in a chunk is
 * created once, on first use, through a lookup table. Its position comes from VertexPos (terrace
 * snap, plus facet noise on steep ground) and its colour from Ao (concavity, petal cover and
 * waterfall troughs). Build creates the facet noise once and passes it to every VertexPos call,
 * appends a summary line to the report and returns the terrain triangle count.
 */
using System.Collections.Generic;
using System.Linq;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game;

/// Chunked heightfield meshes with colliders: steeper cells on the ground material, flat cells on the
/// floor material, and petal litter decals laid over the cells that catch them.
public static class TerrainBuilder
{
    /// <summary>
    /// Chunk edge in cells. Each chunk also builds its own far row and column of vertices, so
    /// neighbouring chunks duplicate their shared border vertices rather than sharing them.
    /// </summary>
    private const int Chunk = 48;

    /// <summary>
    /// Returns the triangles of all terrain chunks, not counting litter. Summit reparenting happens
    /// only when both summitParent and isSummit are non-null.
    /// </summary>
    public static int Build(MountainLayout L, SlotEnvironment env, Transform parent, MaterialLibrary mats,
        int layer, PhysicsMaterial phys, List<string> report, Transform summitParent = null,
        System.Func<Vector3, bool> isSummit = null)
    {
        var g = L.Terrain;
        var mount = new GameObject("Terrain"); mount.layer = layer; mount.transform.SetParent(parent, false);
        var ground = mats.Get("ground");
        var floor = mats.Get("ground_floor");
        var facet = FacetNoise(L);
        // A cell is flat when the lowest normal y of its four corners exceeds 0.78, a slope under
        // about 39 degrees. It reads the corner at (cm + 1, cw + 1), so it must only be called for
        // cells inside the grid.
        bool Flat(int cm, int cw) => System.Math.Min(System.Math.Min(g.Normal(cm, cw).y, g.Normal(cm + 1, cw).y),
                                                     System.Math.Min(g.Normal(cm, cw + 1).y, g.Normal(cm + 1, cw + 1).y)) > 0.78f;
        int totalTris = 0, meshed = 0, litterTris = 0, kept = 0, hidden = 0;

        // Cells buried more than 2.5 m under the vanilla rock are counted for the report.
        var inside = new bool[g.W * g.H];
        for (int j = 0; j < g.H; j++)
            for (int i = 0; i < g.W; i++)
            {
                float ext = env.External[i, j];
                // A NaN external height means no vanilla rock there, so the cell is never inside.
                // Example: ext 12.0 over ground 9.0 gives 12 > 11.5, so it is inside.
                inside[g.Idx(i, j)] = !float.IsNaN(ext) && ext > g[i, j] + 2.5f;
            }
        // The loops step over cells, not vertices, so there are W - 1 cells per row. With W = 100,
        // ci takes 0, 48 and 96, and the last chunk clamps i1 to 99, leaving 3 cells.
        for (int cj = 0; cj < g.H - 1; cj += Chunk)
            for (int ci = 0; ci < g.W - 1; ci += Chunk)
            {
                int i1 = System.Math.Min(ci + Chunk, g.W - 1);
                int j1 = System.Math.Min(cj + Chunk, g.H - 1);
                var V = new List<Vector3>();
                var N = new List<Vector3>();
                var U = new List<Vector2>();
                var C = new List<Color32>();
                // Maps a chunk-local grid vertex to its index in V, with -1 meaning the vertex is
                // not created yet.
                var idx = new int[(i1 - ci + 1) * (j1 - cj + 1)];
                for (int k = 0; k < idx.Length; k++) idx[k] = -1;
                // t0 holds the steep cells (submesh 0, ground material) and t1 the flat cells
                // (submesh 1, floor material).
                var t0 = new List<int>(); var t1 = new List<int>(); var under = new List<int>();
                var pV = new List<Vector3>(); var pN = new List<Vector3>(); var pU = new List<Vector2>(); var pT = new List<int>();
                // Adds one upward-facing quad over the cell's four terrain vertices. It reads
                // V[a..d], so it must run after Vtx has created them.
                void Litter(int cx, int dj, int a, int b, int c, int d)
                {
                    float mean = (L.Petals[cx, dj] + L.Petals[cx + 1, dj] + L.Petals[cx, dj + 1] + L.Petals[cx + 1, dj + 1]) * 0.25f;
                    // a steep continuation of a catching flat cell always; every other cell only with
                    // enough petals and on gentle ground
                    bool flat = Flat(cx, dj);
                    // The interior bounds keep the neighbour Flat calls on the grid: Flat(cx + 1,
                    // dj) reads column cx + 2, hence cx < W - 2.
                    bool tongue = !flat && cx > 0 && dj > 0 && cx < g.W - 2 && dj < g.H - 2 &&
                                  (Flat(cx - 1, dj) || Flat(cx + 1, dj) || Flat(cx, dj - 1) || Flat(cx, dj + 1)) &&
                                  g.Normal(cx, dj).y > 0.55f && g.Normal(cx + 1, dj + 1).y > 0.55f;
                    if (!tongue)
                    {
                        // The threshold is halved under the "hanafubuki" theme. For example, a
                        // mean of 0.1 passes there but fails elsewhere.
                        if (mean < (MaterialLibrary.Theme == "hanafubuki" ? 0.08f : 0.16f)) return;
                        if (g.Normal(cx, dj).y < 0.8f || g.Normal(cx + 1, dj + 1).y < 0.8f) return;
                    }
                    // Base index of the four decal vertices about to be added.
                    int b0 = pV.Count;
                    foreach (var v in new[] { a, b, c, d })
                    {
                        // +3 cm so the decal wins depth against the terrain beneath it
                        var p = V[v] + Vector3.up * 0.03f;
                        pV.Add(p); pN.Add(Vector3.up);
                        // World-space UVs at a 0.33 scale keep the litter texture continuous
                        // across cells and chunks.
                        pU.Add(new Vector2(p.x * 0.33f, p.z * 0.33f));
                    }
                    // Triangles (a, c, d) and (a, d, b), i.e. 00-01-11 and 00-11-10, use the same
                    // winding as the terrain's first split, so the decal faces up.
                    pT.Add(b0); pT.Add(b0 + 2); pT.Add(b0 + 3); pT.Add(b0); pT.Add(b0 + 3); pT.Add(b0 + 1);
                }
                int Vtx(int i, int j)
                {
                    // Row-major local index. For example, a 48-cell chunk has 49 vertices per row,
                    // so (ci + 2, cj + 1) maps to 1 * 49 + 2 = 51.
                    int q = (j - cj) * (i1 - ci + 1) + (i - ci);
                    if (idx[q] >= 0) return idx[q];
                    var p = VertexPos(L, facet, i, j);
                    float x = p.x, z = p.z, y = p.y;
                    V.Add(p);
                    N.Add(g.Normal(i, j));
                    // World UVs biased by height so vertical faces get texture too.
                    U.Add(new Vector2((x + 0.7f * y) * 0.25f, (z + 0.7f * y) * 0.25f));
                    C.Add(Ao(L, i, j));
                    return idx[q] = V.Count - 1;
                }
                for (int j = cj; j < j1; j++)
                    for (int i = ci; i < i1; i++)
                    {
                        // Grotto holes get no triangles and no litter.
                        if (L.Grotto != null && L.Grotto.Holes[g.Idx(i, j)])
                            continue;
                        bool covered = inside[g.Idx(i, j)] && inside[g.Idx(i + 1, j)] && inside[g.Idx(i, j + 1)] && inside[g.Idx(i + 1, j + 1)];
                        int v00 = Vtx(i, j), v10 = Vtx(i + 1, j), v01 = Vtx(i, j + 1), v11 = Vtx(i + 1, j + 1);
                        // Buried quads are only counted here; they are still drawn.
                        if (covered) hidden++;
                        // The quad is split along the diagonal with the smaller height difference.
                        // Example: corners 00 = 10, 11 = 10.2, 10 = 12 and 01 = 8 give diagA 0.2
                        // and diagB 4, so the split runs from 00 to 11.
                        float diagA = System.Math.Abs(g[i, j] - g[i + 1, j + 1]), diagB = System.Math.Abs(g[i + 1, j] - g[i, j + 1]);
                        var target = Flat(i, j) ? t1 : t0;
                        if (diagA <= diagB)
                        {
                            target.Add(v00); target.Add(v01); target.Add(v11);
                            target.Add(v00); target.Add(v11); target.Add(v10);
                        }
                        else
                        {
                            target.Add(v00); target.Add(v01); target.Add(v10);
                            target.Add(v10); target.Add(v01); target.Add(v11);
                        }
                        // Litter runs only for cells that produced triangles, after their vertices
                        // exist.
                        if (L.Petals != null) Litter(i, j, v00, v10, v01, v11);
                    }
                // When a summit parent is given, chunks holding any summit vertex move under it;
                // the rest stay under the terrain root.
                Transform carrier = mount.transform;
                if (summitParent != null && isSummit != null)
                    foreach (var v in V) if (isSummit(v)) { carrier = summitParent; break; }
                if (under.Count > 0)
                {
                    var um = new Mesh
                    {
                        name = $"SakuraTerrainUnder_{ci}_{cj}",
                        indexFormat = V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
                    };
                    um.SetVertices(V); um.SetTriangles(under, 0); um.RecalculateBounds();
                    var go = new GameObject(um.name) { layer = layer };
                    go.transform.SetParent(mount.transform, false);
                    var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = um;
                    if (phys != null) mc.sharedMaterial = phys;
                    if (carrier != mount.transform) go.transform.SetParent(carrier, true);
                    hidden++;
                }
                // A chunk whose cells are all holes gets no render mesh and, since Litter never
                // ran, no litter either.
                if (t0.Count == 0 && t1.Count == 0) continue;
                var m = new Mesh
                {
                    name = $"SakuraTerrain_{ci}_{cj}",
                    indexFormat = V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
                };
                m.SetVertices(V);
                m.SetUVs(0, U);
                // The second UV channel reuses the same world coordinates.
                m.SetUVs(1, U);
                m.SetColors(C);
                // The two submeshes line up with the two materials assigned below, ground then
                // floor.
                m.subMeshCount = 2;
                m.SetTriangles(t0, 0);
                m.SetTriangles(t1, 1);
                // Normals are computed from the triangles, so snap and facet offsets show in
                // shading. Tangents need normals and UVs, which is why they are recalculated last.
                m.RecalculateNormals();
                m.RecalculateBounds();
                m.RecalculateTangents();
                var go2 = new GameObject(m.name) { layer = layer };
                go2.transform.SetParent(mount.transform, false);
                go2.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go2.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new Material[] { ground, floor };
                mr.shadowCastingMode = ShadowCastingMode.On;
                // The collider shares the render mesh, so collision follows the displaced vertices
                // exactly.
                var mcn = go2.AddComponent<MeshCollider>(); mcn.sharedMesh = m;
                go2.AddComponent<GroundWatch>().Label = m.name;
                if (phys != null) mcn.sharedMaterial = phys;
                totalTris += (t0.Count + t1.Count) / 3;
                meshed++;
                // Reparenting keeps world placement (worldPositionStays true); kept counts chunks
                // moved under the summit.
                if (carrier != mount.transform) { go2.transform.SetParent(carrier, true); kept++; }
                if (pT.Count > 0)
                {
                    var pm = new Mesh
                    {
                        name = $"SakuraPetalLitter_{ci}_{cj}",
                        indexFormat = pV.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
                    };
                    pm.SetVertices(pV); pm.SetNormals(pN); pm.SetUVs(0, pU);
                    pm.SetColors(Enumerable.Repeat(new Color32(255, 255, 255, 255), pV.Count).ToList());
                    pm.SetTriangles(pT, 0); pm.RecalculateBounds();
                    var pgo = new GameObject(pm.name) { layer = layer };
                    pgo.transform.SetParent(mount.transform, false);
                    pgo.AddComponent<MeshFilter>().sharedMesh = pm;
                    var pmr = pgo.AddComponent<MeshRenderer>();
                    pmr.sharedMaterial = mats.Get("petal_litter");
                    // Litter casts no shadows.
                    pmr.shadowCastingMode = ShadowCastingMode.Off;
                    if (carrier != mount.transform) pgo.transform.SetParent(carrier, true);
                    litterTris += pT.Count / 3;
                }
            }
        report.Add($"terrain: {meshed} chunks ({kept} kept with the summit), {totalTris:N0} triangles, {hidden} quads " +
                   $"under the vanilla rock (drawn), petal litter {litterTris:N0} triangles");
        return totalTris;
    }

    /// Facet noise seeded from the layout.
    public static Noise2 FacetNoise(MountainLayout L) => new(L.Seed ^ 1027303UL);

    /// Grid vertex, shifted by its terrace snap and, on steep slopes, by facet noise.
    public static Vector3 VertexPos(MountainLayout L, Noise2 facet, int i, int j)
    {
        var g = L.Terrain;
        float x = g.Xof(i), z = g.Zof(j);
        float h = g[i, j];
        // The terrace snap shifts only x and z; the height stays the grid value.
        var snap = Snap(L, i, j);
        x += snap.x; z += snap.y;
        var n = g.Normal(i, j);
        // Steepness ramps in as the normal's y falls from 0.6 to 0.15.
        float steep = Mathf.InverseLerp(0.6f, 0.15f, n.y);
        if (steep > 0f)
        {
            // Pull the vertex against the outward slope by up to 0.4 m.
            var outward = new Vector2(n.x, n.z);
            // A near-vertical normal leaves outward near zero and unnormalised, so the pull barely
            // moves the vertex.
            if (outward.sqrMagnitude > 1e-4f) outward.Normalize();
            // The pull lies between -0.4 and 0 before scaling by steep. Example: a normal y of
            // 0.375 gives steep 0.5, and a clamped noise of 0.6 gives a pull of -0.24, moving the
            // vertex 0.12 m.
            float pull = -0.4f * Mathf.Clamp01(Mathf.Abs(facet.Sample(x * 0.31f + h * 0.17f, z * 0.31f - h * 0.11f) * 0.75f
                                                    + facet.Sample(x * 0.9f, z * 0.9f + h * 0.5f) * 0.3f));
            x += outward.x * pull * steep;
            z += outward.y * pull * steep;
            // Sampled at the already shifted x and z, so height jitter follows the pulled
            // position.
            h += facet.Sample(x * 0.5f + 40f, z * 0.5f) * 0.25f * steep;
        }
        return new Vector3(x, h, z);
    }

    /// A terraced cell steps sideways toward the nearer of its two terrace levels, within 0.62 of a
    /// cell, so the risers stand steeper. A column snap on the cell takes precedence.
    private static Vector2 Snap(MountainLayout L, int i, int j)
    {
        var g = L.Terrain;
        int idx = g.Idx(i, j);
        // Only terraced cells move. The column snap check comes before the border check, so border
        // cells may still take a column snap.
        if (L.Terraced == null || !L.Terraced[idx]) return Vector2.zero;
        if (L.ColumnSnap != null && L.ColumnSnap[idx] != Vector2.zero) return L.ColumnSnap[idx];
        // The central differences below need both neighbours on each axis.
        if (i == 0 || j == 0 || i == g.W - 1 || j == g.H - 1) return Vector2.zero;
        float y = L.TerraceYY[idx];
        float need = L.TerraceRiser[idx];
        if (float.IsNaN(y) || need <= 0) return Vector2.zero;
        // Gradient of the terrace target heights by central difference over two cells.
        float dx = (L.TerraceYY[g.Idx(i + 1, j)] - L.TerraceYY[g.Idx(i - 1, j)]) / (2 * g.Cell);
        float dz = (L.TerraceYY[g.Idx(i, j + 1)] - L.TerraceYY[g.Idx(i, j - 1)]) / (2 * g.Cell);
        float slope = Mathf.Sqrt(dx * dx + dz * dz);
        // Near-level terrace targets give no usable direction.
        if (float.IsNaN(slope) || slope < 0.05f) return Vector2.zero;
        // The levels are sorted, so this cell's two bounding levels are found by binary search.
        float[] line = L.TerraceLevels;
        int k = System.Array.BinarySearch(line, y);
        // When y is not found, BinarySearch returns the complement of the insertion index, and ~k
        // - 1 picks the level below. An exact match keeps k at that level.
        if (k < 0) k = ~k - 1;
        // y below the first level or at or above the last has no bounding pair.
        if (k < 0 || k >= line.Length - 1) return Vector2.zero;
        float lo = line[k], hi = line[k + 1];
        // u is y's fraction between lo and hi. Cells with u of at least 1 - need are left in
        // place.
        float u = (y - lo) / (hi - lo);
        if (u >= 1 - need) return Vector2.zero;
        float up = (1 - need - u) * (hi - lo) / slope;             // toward the level above
        float down = u * (hi - lo) / slope;                        // toward the level below
        var dir = new Vector2(dx, dz) / slope;
        float limit = 0.62f * g.Cell;
        // Example: lo 10, hi 14, y 11, need 0.25, slope 0.5 give u 0.25, up 4 and down 2. With a
        // Cell of 4 the limit is 2.48, so the result is -dir * 2.
        if (up <= down && up < limit) return dir * up;
        if (down < up && down < limit) return -dir * down;
        return Vector2.zero;
    }

    /// Vertex colour: concavity against the neighbours two cells out, weighted by flatness and petal
    /// cover, then darkened and tinted along waterfall troughs and in noisy hollows.
    private static Color32 Ao(MountainLayout L, int i, int j)
    {
        var g = L.Terrain;
        float self = g[i, j], sum = 0f; int cnt = 0;
        // Samples a 3 × 3 ring spaced two cells apart, up to 8 neighbours, with fewer at the grid
        // edge.
        for (int s = -2; s <= 2; s += 2)
            for (int r = -2; r <= 2; r += 2)
            {
                if (r == 0 && s == 0) continue;
                if (!g.In(i + r, j + s)) continue;
                sum += g[i + r, j + s]; cnt++;
            }
        // Concavity against the neighbours, weighted by flatness.
        float dip = cnt > 0 ? (sum / cnt - self) : 0f;
        float flat = Mathf.InverseLerp(0.35f, 0.8f, g.Normal(i, j).y);
        // Darkening is at most 3.5 × 0.075 = 0.2625 on flat ground and 0.35 of that on steep
        // ground. Example: dip 2 and flat 1 give ao 0.85, then bloom 0.9325.
        float ao = 1f - Mathf.Clamp(dip, 0f, 3.5f) * 0.075f * Mathf.Lerp(0.35f, 1f, flat);
        // Petal cover darkens a little.
        if (L.Petals != null) ao *= 1f - L.Petals[i, j] * 0.12f;
        // 1 = lit; never darker than 0.55.
        float bloom = Mathf.Lerp(0.55f, 1f, ao);
        float steep = 1f - flat;
        float bx = L.Terrain.Xof(i), bz = L.Terrain.Zof(j), by = self;
        // Trough mask: along each waterfall line and around its foot.
        float trough = 0;
        // Every fall contributes, and the strongest mask wins.
        foreach (var (a, b, half) in L.Water.Falls)
        {
            float ux = b.x - a.x, uz = b.z - a.z, luu = ux * ux + uz * uz;
            // t projects the cell onto segment a→b, clamped to its ends. A degenerate segment
            // falls back to end a.
            float t = luu > 1e-3f ? Mathf.Clamp01(((bx - a.x) * ux + (bz - a.z) * uz) / luu) : 0;
            float px = bx - (a.x + ux * t), pz = bz - (a.z + uz * t);
            float lateral = Mathf.Sqrt(px * px + pz * pz);
            // Full strength within half * 0.5 + 1 of the line, fading to zero at half * 0.5 + 5.
            float band = 1 - Mathf.InverseLerp(half * 0.5f + 1, half * 0.5f + 5, lateral);
            // Height window: ramps in from b.y - 3 to b.y - 0.5 and fades out from a.y + 0.5 to
            // a.y + 2.5.
            float depth = Mathf.InverseLerp(b.y - 3, b.y - 0.5f, by) * (1 - Mathf.InverseLerp(a.y + 0.5f, a.y + 2.5f, by));
            float gdx = bx - b.x, gdz = bz - b.z;
            // A wider pool around end b, fading with distance and with height above b, weighted
            // 0.7 below.
            float cap = (1 - Mathf.InverseLerp(half * 0.5f + 3, half * 0.5f + 10, Mathf.Sqrt(gdx * gdx + gdz * gdz)))
                      * (1 - Mathf.InverseLerp(b.y + 3, b.y + 9, by));
            trough = Mathf.Max(trough, Mathf.Max(band * depth, cap * 0.7f));
        }
        // Troughs only colour steep ground.
        trough *= steep;
        float noise = Mathf.PerlinNoise(bx * 0.35f + 11, by * 0.05f + bz * 0.02f);
        float detail = Mathf.Clamp01(Mathf.Clamp(dip, 0f, 3f) * 0.18f * Mathf.InverseLerp(0.45f, 0.75f, noise)) * steep;
        // trough * (1 - trough) peaks at a trough of 0.5, giving up to 0.6 before the noise ramp.
        detail = Mathf.Max(detail, trough * (1 - trough) * 2.4f * Mathf.InverseLerp(0.3f, 0.6f, noise));
        detail = Mathf.Min(detail, 0.6f);
        // A full trough scales red, green and blue by 0.64, 0.61 and 0.6, and full detail by 0.8,
        // 0.93 and 0.72.
        float red = bloom * Mathf.Lerp(1f, 0.64f, trough) * Mathf.Lerp(1f, 0.8f, detail);
        float green = bloom * Mathf.Lerp(1f, 0.61f, trough) * Mathf.Lerp(1f, 0.93f, detail);
        float blue = bloom * Mathf.Lerp(1f, 0.6f, trough) * Mathf.Lerp(1f, 0.72f, detail);
        // Channels stay within 0 to 1, so each byte is at most 255; the cast truncates.
        return new Color32((byte)(red * 255f), (byte)(green * 255f), (byte)(blue * 255f), 255);
    }
}

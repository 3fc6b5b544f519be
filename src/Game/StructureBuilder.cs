/*
 * Turns a mountain layout's structure pieces, stair plans and bridge plans into GameObjects under
 * one "Structures" root. Build picks a shape routine for each piece by its Kind string, and the
 * routine fills a fresh MeshBuilder. Emit then turns the builder into a mesh object, with one
 * material per builder slot. Pieces flagged Collide also get a child box collider that takes the
 * piece's center, yaw and size. Stairs and non-rope bridges get their own roots and one collider
 * per segment, while rope bridges are passed to RopeBridge.Build. Every random shade, width and
 * gap comes from the static _r, which Build sets before anything else runs, and a summary line is
 * appended to the caller's report.
 */
using System;
using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    // Builds all structural geometry: one mesh per piece, one submesh per material.
    // Blocky stonework, red timber temples, visible planks and ropes.
    // Walkable surfaces get box colliders.
    public static class StructureBuilder
    {
        /// <summary>
        /// Shared generator for Wood and the shape routines. It is assigned only in Build, so the
        /// private builders depend on Build having run first, and the sequence of draws follows the
        /// order in which pieces are processed.
        /// </summary>
        static Rng _r;

        /// <summary>
        /// layer goes on every created object. phys is applied only to podium, steps and ledge
        /// colliders and to stair ramps; bridge deck colliders never receive it. report must be
        /// non-null because a line is always added to it.
        /// </summary>
        public static void Build(MountainLayout L, Transform parent, MaterialLibrary mats, int layer,
            PhysicsMaterial phys, ulong seed, List<string> report)
        {
            _r = Rng.For(seed, "structures");
            var root = new GameObject("Structures") { layer = layer };
            root.transform.SetParent(parent, false);
            int n = 0, tris = 0;
            // Each piece gets its own MeshBuilder and so becomes one separate mesh object.
            foreach (var P in L.Structures)
            {
                var mb = new MeshBuilder();
                // Most routines build axis-aligned geometry from Center and Size and ignore Yaw.
                // Only beam, ledge and the default case rotate their boxes by Q(P).
                switch (P.Kind)
                {
                    case "podium": Podium(mb, P); break;
                    case "tier": Tier(mb, P); break;
                    case "deck": Deck(mb, P); break;
                    case "rail": Rail(mb, P); break;
                    case "post": Post(mb, P); break;
                    case "beam": mb.Box(P.Material, P.Center, P.Size, Q(P), Wood(0.95f), true, true); break;
                    case "eave": Eave(mb, P); break;
                    case "steps": Steps(mb, P); break;
                    case "ledge": Ledge(mb, P); break;
                    case "mazewall": MazeWall(mb, P); break;
                    // Unknown kinds fall back to a single plain box using the piece's own Material
                    // name, so new kinds still render something.
                    default: mb.Box(P.Material, P.Center, P.Size, Q(P), MeshBuilder.Gray(1f), true, true); break;
                }
                // The object name joins kind and tag, e.g. kind "deck" with Tag "north" gives
                // "deck_north", and a null Tag gives just "deck".
                var go = Emit(root.transform, P.Kind + (P.Tag != null ? "_" + P.Tag : ""), mb, mats, layer);
                if (P.Collide)
                {
                    var col = new GameObject("col") { layer = layer };
                    col.transform.SetParent(go.transform, false);
                    // go sits at its parent's origin, so placing the collider at P.Center puts it
                    // in the same coordinates the mesh vertices were built in.
                    col.transform.localPosition = P.Center;
                    col.transform.localRotation = Q(P);
                    // Only maze walls move their collider to layer 0, while their mesh keeps the
                    // requested layer.
                    if (P.Kind == "mazewall") col.layer = 0; // default layer
                    var bc = col.AddComponent<BoxCollider>();
                    // For rails only the z extent is raised to at least 0.25: a rail of Size.z
                    // 0.14 gets a 0.25-deep collider, which thickens rails that run along X.
                    bc.size = P.Kind == "rail" ? new Vector3(P.Size.x, P.Size.y, Math.Max(P.Size.z, 0.25f)) : P.Size;
                    if (phys != null && (P.Kind == "podium" || P.Kind == "steps" || P.Kind == "ledge")) bc.sharedMaterial = phys;
                }
                tris += mb.Triangles;
                n++;
            }
            // Stairs and bridges add to the piece count but not to tris, which is why the report
            // marks them separately.
            foreach (var S in L.Stairs) { Stair(root.transform, S, mats, layer, phys); n++; }
            foreach (var B in L.Bridges) { Bridge(root.transform, B, mats, layer); n++; }
            // N0 groups thousands, e.g. 12345 triangles print as "12,345" under an English
            // culture.
            report.Add($"structures: {n} pieces, {tris:N0} tris (+stairs/bridges)");
        }

        /// <summary>
        /// Rotation about the vertical axis only, taken from the piece's Yaw in degrees.
        /// </summary>
        static Quaternion Q(StructPiece p) => Quaternion.Euler(0, p.Yaw, 0);

        // Wall segment: stone base, plaster body, roof cap and wooden end posts.
        static void MazeWall(MeshBuilder mb, StructPiece p)
        {
            var c = p.Center; var s = p.Size;
            // thin face along X (wall is long + thin on its longest axis)
            bool alongX = s.x > s.z;
            // A takes sizes and offsets in wall-local order (along, up, across) and swaps x and z
            // for walls along Z. For example, A(6, 0.4, 0.45) becomes (0.45, 0.4, 6).
            Vector3 A(float x, float y, float z) => alongX ? new Vector3(x, y, z) : new Vector3(z, y, x);
            float L = alongX ? s.x : s.z;
            // The base's center is 0.2 above the wall's bottom and it is 0.4 tall, so its
            // underside sits exactly on the bottom of the piece.
            mb.Box("stone", c + new Vector3(0, -s.y / 2 + 0.2f, 0), A(L, 0.4f, 0.45f), Quaternion.identity, MeshBuilder.Gray(0.9f));
            // With s.y = 3 the plaster spans c.y-1.1 to c.y+1.3. It meets the base top at -1.1 and
            // tucks under the roof cap, which spans about 1.255 to 1.505.
            mb.Box("plaster", c + new Vector3(0, 0.1f, 0), A(L - 0.1f, s.y - 0.6f, 0.3f), Quaternion.identity, MeshBuilder.Gray(1f));
            mb.Box("roof", c + new Vector3(0, s.y / 2 - 0.12f, 0), A(L + 0.1f, 0.25f, 0.62f), Quaternion.identity, MeshBuilder.Gray(0.85f));
            // The posts are square in plan, so their size is not passed through A. Only their
            // offsets are, each sitting 0.12 in from a wall end.
            foreach (float e in new float[] { -1f, 1f })
                mb.Box("wood_red", c + A(e * (L / 2 - 0.12f), 0.05f, 0), new Vector3(0.24f, s.y - 0.2f, 0.24f), Quaternion.identity, Wood(1f));
        }

        /// <summary>
        /// Scales the base shade by a factor from _r.Range(0.88f, 1.05f). Every call consumes one
        /// draw, so adding Wood calls shifts all later random values.
        /// </summary>
        static Color32 Wood(float v) => MeshBuilder.Gray(v * _r.Range(0.88f, 1.05f));

        /// <summary>
        /// Also used by Stair and Bridge. Mesh coordinates are kept as built, relative to parent,
        /// because the new object is parented without keeping a world position.
        /// </summary>
        public static GameObject Emit(Transform parent, string name, MeshBuilder mb, MaterialLibrary mats, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            // An empty builder yields a bare object without MeshFilter or MeshRenderer. It is
            // still returned so callers can attach colliders to it.
            if (mb.VertexCount == 0) return go;
            var mesh = mb.ToMesh("Sakura_" + name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var slotMats = new Material[mb.Slots.Count];
            // Material order must match slot order, because submesh i is drawn with
            // mats.Get(mb.Slots[i]).
            for (int i = 0; i < slotMats.Length; i++) slotMats[i] = mats.Get(mb.Slots[i]);
            mr.sharedMaterials = slotMats;
            return go;
        }

        static void Podium(MeshBuilder mb, StructPiece P)
        {
            var mn = P.Min; var mx = P.Max;
            // The inner core keeps the podium's bottom at mn.y but stops 0.3 below its top (center
            // lowered 0.15, height cut by 0.3). The face stones and deck trim cover the rest.
            mb.Box("stone", P.Center - new Vector3(0, 0.15f, 0), P.Size - new Vector3(0.2f, 0.3f, 0.2f), Quaternion.identity, MeshBuilder.Gray(0.55f));
            float band = 0.85f;
            // Courses of 0.85 are counted below a 0.45 top band. For example, a 4 m tall podium
            // gives floor(3.55/0.85) = 4 rows, and anything shorter still gets one row.
            int rows = Mathf.Max(1, Mathf.FloorToInt((mx.y - 0.45f - mn.y) / band));
            // Faces 0 and 1 are the min-z and max-z sides running along X. Faces 2 and 3 are the
            // min-x and max-x sides running along Z.
            for (int face = 0; face < 4; face++)
            {
                bool xAxis = face < 2;
                float along = xAxis ? P.Size.x : P.Size.z;
                for (int row = 0; row < rows; row++)
                {
                    // Rows stack downward from the top band, so row 0 spans mx.y-1.3 to mx.y-0.45.
                    float y0 = mx.y - 0.45f - (row + 1) * band;
                    // Odd rows start 0.7 before the face's edge, which staggers the joints. The
                    // overhang is clipped by a0.
                    float off = -(row % 2) * 0.7f;
                    while (off < along)
                    {
                        // A width is drawn for every slot, even one later skipped as a sliver, so
                        // skipping does not change the draw count.
                        float w = _r.Range(1.1f, 1.9f);
                        float a0 = Math.Max(0, off), a1 = Math.Min(along, off + w);
                        off += w;
                        // off has already advanced, so a clipped end piece under 0.2 wide is
                        // dropped and the loop continues past it.
                        if (a1 - a0 < 0.2f) continue;
                        float mid = (a0 + a1) * 0.5f;
                        // Each stone is shortened by 0.07 and its height is band - 0.07, leaving
                        // mortar gaps between neighbours.
                        float len = a1 - a0 - 0.07f;
                        Vector3 pos, size;
                        if (xAxis)
                        {
                            // Face stones are 0.16 thick and centered 0.06 inside the podium's
                            // bounds.
                            float z = face == 0 ? mn.z + 0.06f : mx.z - 0.06f;
                            pos = new Vector3(mn.x + mid, y0 + band * 0.5f, z);
                            size = new Vector3(len, band - 0.07f, 0.16f);
                        }
                        else
                        {
                            float x = face == 2 ? mn.x + 0.06f : mx.x - 0.06f;
                            pos = new Vector3(x, y0 + band * 0.5f, mn.z + mid);
                            size = new Vector3(0.16f, band - 0.07f, len);
                        }
                        mb.Box("stone", pos, size, Quaternion.identity, MeshBuilder.Gray(_r.Range(0.78f, 1f)), false, false);
                    }
                }
            }
            // Deck trim along the four edges.
            mb.Box("stone", new Vector3(P.Center.x, mx.y - 0.22f, mn.z + 0.35f), new Vector3(P.Size.x + 0.1f, 0.44f, 0.7f), Quaternion.identity, MeshBuilder.Gray(0.95f));
            mb.Box("stone", new Vector3(P.Center.x, mx.y - 0.22f, mx.z - 0.35f), new Vector3(P.Size.x + 0.1f, 0.44f, 0.7f), Quaternion.identity, MeshBuilder.Gray(0.95f));
            // The side trims are 1.3 shorter than Size.z, so they fit between the 0.7-deep front
            // and back trims with a 0.05 overlap at each end.
            mb.Box("stone", new Vector3(mn.x + 0.35f, mx.y - 0.22f, P.Center.z), new Vector3(0.7f, 0.44f, P.Size.z - 1.3f), Quaternion.identity, MeshBuilder.Gray(0.95f));
            mb.Box("stone", new Vector3(mx.x - 0.35f, mx.y - 0.22f, P.Center.z), new Vector3(0.7f, 0.44f, P.Size.z - 1.3f), Quaternion.identity, MeshBuilder.Gray(0.95f));
            // Paving tiles lie on a 1.6 grid starting 0.7 inside each edge, which is inside the
            // trim, and their top is flush with mx.y.
            for (float x = mn.x + 0.7f; x < mx.x - 0.7f; x += 1.6f)
            for (float z = mn.z + 0.7f; z < mx.z - 0.7f; z += 1.6f)
            {
                // The last tile in a row or column is clipped to the room left. For example, if
                // 0.9 remains, the tile is 0.9 wide instead of 1.55.
                float w = Math.Min(1.55f, mx.x - 0.7f - x);
                float d = Math.Min(1.55f, mx.z - 0.7f - z);
                // Clipped tiles narrower than 0.3 in either direction are skipped.
                if (w < 0.3f || d < 0.3f) continue;
                mb.Box("stone", new Vector3(x + w * 0.5f, mx.y - 0.06f, z + d * 0.5f), new Vector3(w - 0.05f, 0.12f, d - 0.05f),
                    Quaternion.identity, MeshBuilder.Gray(_r.Range(0.82f, 1f)), true, false);
            }
        }

        static void Tier(MeshBuilder mb, StructPiece P)
        {
            var mn = P.Min; var mx = P.Max;
            // dark beam frame
            mb.Box("wood_dark", P.Center, P.Size - new Vector3(0.12f, 0, 0.12f), Quaternion.identity, MeshBuilder.Gray(0.6f));
            // louvered slats on the sides
            float step = 0.32f;
            // Louvered slats are placed only along the min-z face, at a 0.32 pitch with 0.03 gaps.
            for (float x = mn.x + 0.25f; x < mx.x - 0.25f; x += step)
            {
                // On Broken tiers, a slat that passes _r.Chance(0.18f) is cut to a height factor
                // from _r.Range(0.3f, 0.7f). Other slats are full height.
                float f = P.Broken && _r.Chance(0.18f) ? _r.Range(0.3f, 0.7f) : 1f;
                float h = P.Size.y * f;
                // Each slat stands on mn.y, so a cut slat leaves its gap at the top.
                mb.Box("wood", new Vector3(x + step * 0.5f, mn.y + h * 0.5f, mn.z + 0.02f), new Vector3(step - 0.03f, h, 0.06f), Quaternion.identity, Wood(0.85f), false, false);
            }
            // The min-x and max-x faces get full-height slats centered vertically. These are never
            // cut.
            for (float z = mn.z + 0.25f; z < mx.z - 0.25f; z += step)
            {
                mb.Box("wood", new Vector3(mn.x + 0.02f, P.Center.y, z + step * 0.5f), new Vector3(0.06f, P.Size.y, step - 0.03f), Quaternion.identity, Wood(0.85f), false, false);
                mb.Box("wood", new Vector3(mx.x - 0.02f, P.Center.y, z + step * 0.5f), new Vector3(0.06f, P.Size.y, step - 0.03f), Quaternion.identity, Wood(0.85f), false, false);
            }
            // corner pillars
            foreach (float x in new[] { mn.x + 0.15f, mx.x - 0.15f })
                foreach (float z in new[] { mn.z + 0.15f, mx.z - 0.15f })
                    mb.Box("wood_red", new Vector3(x, P.Center.y, z), new Vector3(0.36f, P.Size.y + 0.02f, 0.36f), Quaternion.identity, Wood(1f));
            // red trim bands
            for (int b = 0; b < 2; b++)
            {
                // One band sits 0.35 above the bottom and one sits 0.55 below the top.
                float y = b == 0 ? mn.y + 0.35f : mx.y - 0.55f;
                // The front band on min z is 0.3 wider than the tier. The side bands cover the x
                // faces, and the max-z face gets no band.
                mb.Box("wood_red", new Vector3(P.Center.x, y, mn.z - 0.04f), new Vector3(P.Size.x + 0.3f, 0.26f, 0.18f), Quaternion.identity, Wood(1f));
                mb.Box("wood_red", new Vector3(mn.x - 0.04f, y, P.Center.z), new Vector3(0.18f, 0.26f, P.Size.z), Quaternion.identity, Wood(1f));
                mb.Box("wood_red", new Vector3(mx.x + 0.04f, y, P.Center.z), new Vector3(0.18f, 0.26f, P.Size.z), Quaternion.identity, Wood(1f));
            }
        }

        static void Deck(MeshBuilder mb, StructPiece P)
        {
            var mn = P.Min; var mx = P.Max;
            // main plank run, planks perpendicular to length
            bool lenX = P.Size.x >= P.Size.z;
            // The plank pitch is 0.28, and each plank is 0.025 narrower than the pitch, leaving
            // visible seams.
            float pw = 0.28f;
            if (lenX)
            {
                // Planks are laid from the min edge until within 0.05 of the far edge. A 1.5
                // m-deep deck gets six planks, starting at offsets 0 through 1.40.
                for (float z = mn.z; z < mx.z - 0.05f; z += pw)
                    mb.Box("wood", new Vector3(P.Center.x, mx.y - 0.05f, z + pw * 0.5f), new Vector3(P.Size.x, 0.1f, pw - 0.025f),
                        Quaternion.identity, Wood(0.95f), true, false);
            }
            else
            {
                for (float x = mn.x; x < mx.x - 0.05f; x += pw)
                    mb.Box("wood", new Vector3(x + pw * 0.5f, mx.y - 0.05f, P.Center.z), new Vector3(pw - 0.025f, 0.1f, P.Size.z),
                        Quaternion.identity, Wood(0.95f), true, false);
            }
            // The dark under-body is 0.1 smaller on each axis and lowered 0.05, so it fills the
            // space beneath the planks.
            mb.Box("wood_dark", P.Center - new Vector3(0, 0.05f, 0), P.Size - new Vector3(0.1f, 0.1f, 0.1f), Quaternion.identity, MeshBuilder.Gray(0.7f));
            // red edge beams either side
            mb.Box("wood_red", new Vector3(P.Center.x, mx.y - 0.25f, mn.z - 0.06f), new Vector3(P.Size.x + 0.2f, 0.4f, 0.14f), Quaternion.identity, Wood(1f));
            // The edge beams run along X on the min-z and max-z sides, whichever way the planks
            // run.
            mb.Box("wood_red", new Vector3(P.Center.x, mx.y - 0.25f, mx.z + 0.06f), new Vector3(P.Size.x + 0.2f, 0.4f, 0.14f), Quaternion.identity, Wood(1f));
        }

        static void Rail(MeshBuilder mb, StructPiece P)
        {
            bool lenX = P.Size.x >= P.Size.z;
            float len = lenX ? P.Size.x : P.Size.z;
            Vector3 along = lenX ? Vector3.right : Vector3.forward;
            var start = P.Center - along * len * 0.5f;
            float y0 = P.Min.y;
            // posts every ~1.8m with a top rail
            int n = Mathf.Max(2, Mathf.CeilToInt(len / 1.8f) + 1);
            for (int i = 0; i < n; i++)
            {
                var p = start + along * (len * i / (n - 1));
                mb.Box("wood_red", new Vector3(p.x, y0 + 0.55f, p.z), new Vector3(0.16f, 1.1f, 0.16f), Quaternion.identity, Wood(1f));
                // Only the two end posts get bronze caps, and each cap sits on top of its 1.1 m
                // post.
                if (i == 0 || i == n - 1) // post cap
                    mb.Tube("bronze", new Vector3(p.x, y0 + 1.10f, p.z), new Vector3(p.x, y0 + 1.32f, p.z), 0.11f, 0.02f, 8, MeshBuilder.Gray(1));
            }
            var sz = lenX ? new Vector3(len, 0.12f, 0.14f) : new Vector3(0.14f, 0.12f, len);
            mb.Box("wood_red", new Vector3(P.Center.x, y0 + 1.02f, P.Center.z), sz, Quaternion.identity, Wood(1f));
            // The lower rail scales the top rail by 0.8 and adds back 0.2 of the length, so it
            // still spans the full length. For example, len 5 gives 5 × 0.096 × 0.112.
            mb.Box("wood_red", new Vector3(P.Center.x, y0 + 0.50f, P.Center.z), sz * 0.8f + (lenX ? new Vector3(len * 0.2f, 0, 0) : new Vector3(0, 0, len * 0.2f)), Quaternion.identity, Wood(0.95f));
        }

        static void Post(MeshBuilder mb, StructPiece P)
        {
            var a = new Vector3(P.Center.x, P.Min.y, P.Center.z);
            var b = new Vector3(P.Center.x, P.Max.y, P.Center.z);
            // The shaft runs from the piece's floor to its top, with radius half of Size.x
            // tapering to 0.47 of it.
            mb.Tube("wood", a, b, P.Size.x * 0.5f, P.Size.x * 0.47f, 10, Wood(0.9f), false);
            // A stone plinth 1.6 times the shaft width and 0.7 tall rests on the post's base.
            mb.Box("stone", new Vector3(a.x, a.y + 0.35f, a.z), new Vector3(P.Size.x * 1.6f, 0.7f, P.Size.x * 1.6f), Quaternion.identity, MeshBuilder.Gray(0.9f));
        }

        /// <summary>
        /// The roof slopes from its high back edge at max z down by Size.y to the low front edge at
        /// min z. Tile ridges every 0.3 along X are tilted by atan2(depth, Size.z) and sized to the
        /// slope length. For example, depth 1 over Size.z 2 gives about 26.6° and a length of about
        /// 2.24. A bargeboard runs under the low front edge.
        /// </summary>
        static void Eave(MeshBuilder mb, StructPiece P)
        {
            var mn = P.Min; var mx = P.Max;
            float depth = P.Size.y;
            // top and underside faces of the sloped roof
            var gA = new Vector3(mn.x, mx.y, mx.z); var gB = new Vector3(mx.x, mx.y, mx.z);
            // gA/gB are the high back corners and uA/uB are the low front corners.
            var uA = new Vector3(mn.x, mx.y - depth, mn.z); var uB = new Vector3(mx.x, mx.y - depth, mn.z);
            // The upper face uses this corner order.
            mb.Quad("roof", uA, uB, gB, gA, MeshBuilder.Gray(0.95f), 1f, null);
            // The reversed corner order gives the opposite winding, so the underside faces down,
            // and it is drawn in a darker shade.
            mb.Quad("roof", gA, gB, uB, uA, MeshBuilder.Gray(0.6f), 1f, null);
            // tile ridges: thin boxes along the slope
            for (float x = mn.x + 0.15f; x < mx.x; x += 0.3f)
                mb.Box("roof", new Vector3(x, mx.y - depth * 0.5f + 0.06f, (mn.z + mx.z) * 0.5f),
                    new Vector3(0.12f, 0.1f, (Vector3.Distance(uA, gA))), Quaternion.Euler(-Mathf.Atan2(depth, P.Size.z) * Mathf.Rad2Deg, 0, 0), MeshBuilder.Gray(0.8f), true, false);
            // bargeboard under the front
            mb.Box("roof", new Vector3(P.Center.x, mx.y - depth - 0.05f, mn.z), new Vector3(P.Size.x + 0.2f, 0.16f, 0.22f),
                Quaternion.identity, MeshBuilder.Gray(0.75f), true, true);
        }

        static void Steps(MeshBuilder mb, StructPiece P)
        {
            // There is roughly one step per 0.18 of height. For example, Size.y 1.0 rounds 5.56 to
            // 6 steps of about 0.167 each, and there is always at least one.
            int n = Mathf.Max(1, Mathf.RoundToInt(P.Size.y / 0.18f));
            for (int i = 0; i < n; i++)
            {
                // Each step is a solid box from Min.y up to its own top, so the steps overlap
                // instead of floating.
                float top = P.Size.y * (i + 1) / n;
                // Depths shrink from the full Size.z toward Max.z. The lowest step covers the
                // whole footprint and the highest sits only at the max-z end, so the stairs climb
                // toward +z.
                float d = P.Size.z * (n - i) / n;
                mb.Box("stone", new Vector3(P.Center.x, P.Min.y + top * 0.5f, P.Max.z - d * 0.5f),
                    new Vector3(P.Size.x, top, d), Quaternion.identity, MeshBuilder.Gray(_r.Range(0.85f, 1f)), true, true);
            }
        }

        static void Ledge(MeshBuilder mb, StructPiece P)
        {
            // The stone block and its cap both rotate by the piece's yaw. The cap is 90% of the
            // footprint and rests on Max.y.
            mb.Box("stone_moss", P.Center, P.Size, Q(P), MeshBuilder.Gray(0.9f), true, true);
            // wooden cap on top
            var capCenter = new Vector3(P.Center.x, P.Max.y + 0.06f, P.Center.z);
            mb.Box("wood", capCenter, new Vector3(P.Size.x * 0.9f, 0.12f, P.Size.z * 0.9f), Q(P), Wood(0.9f), true, false);
        }

        // Stone stairway: run of treads following the polyline, with side rails and a
        // ramp collider under the treads.
        static void Stair(Transform parent, StairPlan st, MaterialLibrary mats, int layer, PhysicsMaterial phys)
        {
            // All treads and rails of one stair plan share one mesh, emitted as child "steps".
            // Each polyline segment also adds its own ramp collider as a sibling.
            var mb = new MeshBuilder();
            var root = new GameObject("stair") { layer = layer };
            root.transform.SetParent(parent, false);
            for (int i = 1; i < st.Points.Count; i++)
            {
                var a = st.Points[i - 1]; var b = st.Points[i];
                var d = b - a;
                float run = new Vector2(d.x, d.z).magnitude;
                // Points closer than 0.05 horizontally are skipped, which avoids a degenerate yaw
                // and zero-length pieces.
                if (run < 0.05f) continue;
                // atan2(x, z) means yaw 0 faces +z, matching the tread boxes' long axis.
                float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                var rot = Quaternion.Euler(0, yaw, 0);
                float rise = d.y;
                // treads
                int n = Mathf.Max(1, Mathf.RoundToInt(run / 0.5f));
                for (int i2 = 0; i2 < n; i2++)
                {
                    float t0 = i2 / (float)n, t1 = (i2 + 1) / (float)n;
                    var p0 = Vector3.Lerp(a, b, t0);
                    var p1 = Vector3.Lerp(a, b, t1);
                    // Each tread's top is set at the higher end of its slice, and the 0.36-thick
                    // box hangs below it.
                    float y = Mathf.Max(p0.y, p1.y);
                    var mid = (p0 + p1) * 0.5f;
                    // The tread length uses the sloped 3D distance plus 0.04, so neighbouring
                    // treads overlap slightly.
                    mb.Box("stone", new Vector3(mid.x, y - 0.18f, mid.z), new Vector3(st.Width, 0.36f, (p1 - p0).magnitude + 0.04f),
                        rot, MeshBuilder.Gray(_r.Range(0.85f, 1f)), true, true);
                }
                // side rails
                var side = rot * Vector3.right * (st.Width * 0.5f + 0.15f);
                // Side rails sit 0.15 outside each tread edge and are pitched by -atan2(rise, run)
                // to follow the segment's slope.
                foreach (var s in new[] { side, -side })
                {
                    var m = (a + b) * 0.5f + s;
                    mb.Box("stone_moss", new Vector3(m.x, m.y - 0.05f, m.z), new Vector3(0.3f, 0.5f, run + 0.05f),
                        rot * Quaternion.Euler(-Mathf.Atan2(rise, run) * Mathf.Rad2Deg, 0, 0), MeshBuilder.Gray(0.9f), true, true);
                }
                // collider: a ramp slightly under the treads
                var rampGo = new GameObject("ramp") { layer = layer };
                rampGo.transform.SetParent(root.transform, false);
                // The ramp is 0.5 thick and lowered 0.25, so its top surface lies along the a–b
                // line at or below the tread tops.
                rampGo.transform.localPosition = (a + b) * 0.5f - Vector3.up * 0.25f;
                rampGo.transform.localRotation = rot * Quaternion.Euler(-Mathf.Atan2(rise, run) * Mathf.Rad2Deg, 0, 0);
                var bc = rampGo.AddComponent<BoxCollider>();
                // The ramp is 0.4 wider than the treads and as long as the sloped segment plus
                // 0.1. For example, run 3 and rise 1.5 give about 3.35 + 0.1.
                bc.size = new Vector3(st.Width + 0.4f, 0.5f, Mathf.Sqrt(run * run + rise * rise) + 0.1f);
                if (phys != null) bc.sharedMaterial = phys;
            }
            Emit(root.transform, "steps", mb, mats, layer);
        }

        // Rope bridges are built elsewhere; arch and plank spans are built here.
        // Only spans with Capacity > 0 get a BridgeWear component.
        static void Bridge(Transform parent, BridgePlan b, MaterialLibrary mats, int layer)
        {
            // The shared generator is passed on, so rope bridges draw from the same sequence.
            if (b.Style == "rope") { RopeBridge.Build(parent, b, mats, layer, _r); return; }
            var mb = new MeshBuilder();
            var root = new GameObject("bridge_" + b.Style) { layer = layer };
            root.transform.SetParent(parent, false);
            var dv = b.To - b.From;
            float span = new Vector2(dv.x, dv.z).magnitude;
            // The root already exists when a span under 1 m returns, so it stays as an empty
            // object.
            if (span < 1f) return;
            float yaw = Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg;
            var rot = Quaternion.Euler(0, yaw, 0);
            var right = rot * Vector3.right;
            // Any style other than "rope" or "arch" is built as a plank span.
            bool arch = b.Style == "arch";
            float width = arch ? 2.4f : 1.5f;
            // span shape: arch rises mid-way; span bridges dip/hang (a parabolic arc
            // from From to To). Rise < 0 = hang below the anchors.
            float rise = arch ? Mathf.Min(2.2f, span * 0.12f) : -Mathf.Min(1.6f, span * 0.05f);
            // The offset 4t(1-t) is 0 at both ends and 1 at t = 0.5. For a 20 m span, an arch
            // peaks min(2.2, 2.4) = 2.2 above the anchor line, and a plank span sags min(1.6, 1.0)
            // = 1.0 below it.
            Vector3 P(float t) => Vector3.Lerp(b.From, b.To, t) + Vector3.up * (rise * 4f * t * (1f - t));
            // A 20 m span gives ceil(33.3) = 34 arch segments or ceil(44.4) = 45 plank segments,
            // with at least 4.
            int n = Mathf.Max(4, Mathf.CeilToInt(span / (arch ? 0.6f : 0.45f)));
            for (int i = 0; i < n; i++)
            {
                float t0 = i / (float)n, t1 = (i + 1) / (float)n;
                var p0 = P(t0); var p1 = P(t1);
                var mid = (p0 + p1) * 0.5f;
                var d = p1 - p0;
                float slopeY = d.y;
                float slopeXZ = new Vector2(d.x, d.z).magnitude;
                // Each segment is pitched to its own chord, so the planks follow the curve.
                var plank = rot * Quaternion.Euler(-Mathf.Atan2(slopeY, slopeXZ) * Mathf.Rad2Deg, 0, 0);
                float seg = d.magnitude;
                // Planks are dropped at random only on plank spans that have a capacity.
                bool missing = !arch && b.Capacity > 0 && _r.Chance(0.06f);
                // Arch planks are 1.02 of the chord so they overlap. Plank-span boards are 0.82 of
                // it, leaving gaps.
                if (!missing) mb.Box(arch ? "wood" : "wood_old", mid, new Vector3(width, 0.12f, seg * (arch ? 1.02f : 0.82f)), plank, Wood(arch ? 0.95f : 0.85f), true, true);
                var deck = new GameObject("deck") { layer = layer };
                deck.transform.SetParent(root.transform, false);
                deck.transform.localPosition = mid - Vector3.up * 0.05f;
                deck.transform.localRotation = plank;
                // A deck collider is added for every segment, including ones with a missing plank.
                // It covers the whole chord plus 0.05, so the walkable surface has no holes.
                deck.AddComponent<BoxCollider>().size = new Vector3(width, 0.2f, seg + 0.05f);
                if (arch)
                {
                    // red side beams under the deck, hand rails and posts
                    mb.Box("wood_red", mid - Vector3.up * 0.25f + right * (width * 0.5f - 0.1f), new Vector3(0.2f, 0.35f, seg + 0.02f), plank, Wood(1f));
                    mb.Box("wood_red", mid - Vector3.up * 0.25f - right * (width * 0.5f - 0.1f), new Vector3(0.2f, 0.35f, seg + 0.02f), plank, Wood(1f));
                    foreach (float s in new[] { 1f, -1f })
                    {
                        var p = mid + right * s * (width * 0.5f - 0.08f) + Vector3.up * 0.95f;
                        mb.Box("wood_red", p, new Vector3(0.12f, 0.1f, seg + 0.02f), plank, Wood(1f));
                        // Baluster posts are placed on every other segment only.
                        if (i % 2 == 0)
                            mb.Box("wood_red", mid + right * s * (width * 0.5f - 0.08f) + Vector3.up * 0.5f, new Vector3(0.1f, 0.9f, 0.1f), plank, Wood(1f));
                    }
                }
            }
            if (arch)
            {
                // anchor pylons with bronze caps at both ends
                foreach (float t in new[] { 0f, 1f })
                {
                    var p = P(t);
                    foreach (float s in new[] { 1f, -1f })
                    {
                        var pp = p + right * s * (width * 0.5f - 0.08f);
                        mb.Box("wood_red", pp + Vector3.up * 0.65f, new Vector3(0.22f, 1.3f, 0.22f), rot, Wood(1f));
                        mb.Tube("bronze", pp + Vector3.up * 1.30f, pp + Vector3.up * 1.62f, 0.15f, 0.03f, 10, MeshBuilder.Gray(1), true);
                    }
                }
                // The stone abutments are centered 0.9 below each end point.
                foreach (float t in new[] { 0f, 1f })
                    mb.Box("stone", P(t) - Vector3.up * 0.9f, new Vector3(width + 0.8f, 1.6f, 1.2f), rot, MeshBuilder.Gray(0.9f));
            }
            else
            {
                // plank span: hand ropes sag; one post at each end per side
                foreach (float s in new[] { 1f, -1f })
                {
                    // The hand ropes start 1 m above the deck start, 0.55 of the width out to each
                    // side.
                    var top = P(0f) + right * s * width * 0.55f + Vector3.up * 1.0f;
                    for (int i = 1; i <= n; i++)
                    {
                        var t = i / (float)n;
                        // Each rope point follows the deck curve plus a 0.15·sin(πt) lift, giving
                        // a small extra bow at mid-span.
                        var pt = P(t) + right * s * width * 0.55f + Vector3.up * (1.0f + 0.15f * Mathf.Sin(t * Mathf.PI));
                        mb.Tube("rope", top, pt, 0.04f, 0.04f, 5, MeshBuilder.Gray(0.9f), false);
                        // Chaining from the previous point keeps the rope continuous from one
                        // segment to the next.
                        top = pt;
                    }
                    foreach (float t in new[] { 0f, 1f })
                    {
                        var pt = P(t) + right * s * width * 0.55f;
                        // The end posts reach 0.6 below the deck line and 1.2 above it.
                        mb.Tube("wood_old", pt - Vector3.up * 0.6f, pt + Vector3.up * 1.2f, 0.11f, 0.09f, 6, Wood(0.8f), true);
                    }
                }
            }
            // The mesh is emitted as child "mesh", so the deck colliders stay separate siblings
            // under root.
            Emit(root.transform, "mesh", mb, mats, layer);
            // Load-and-tear only applies to load-bearing crossings; a span with
            // Capacity = 0 stays decorative and walkable indefinitely.
            if (b.Capacity > 0)
                root.AddComponent<BridgeWear>().Init(b.Capacity, b.From, b.To);
        }
    }
}

/*
 * Loads named 3D models from embedded binary packs, inflating gzip data when present, and turns
 * them into Unity meshes with LODs, collision shapes and named attachment poses. Get is the entry
 * point: it caches every result per name, failures as null, and passes the bytes to Read, which
 * parses a header, then every LOD, then colliders, then sockets in that fixed order. SSM2 packs
 * decode vertex and index data through ReadPacked, SSM1 packs read raw floats and 32-bit indices,
 * and both fill the same lists so mesh building is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using SakuraSanctuary.Game;

namespace SakuraSanctuary.Core
{
    /// <summary>
    /// Models loaded from embedded SSM1/SSM2 packs.
    /// One material per submesh slot, every submesh of a LOD shares one vertex buffer.
    /// </summary>
    public sealed class SsmModel
    {
        public sealed class Lod
        {
            /// <summary>
            /// Read from the pack per LOD and not interpreted here.
            /// </summary>
            public float ScreenHeight;
            public Mesh Mesh;
            /// <summary>
            /// Slot names in submesh order: Slots[s] names submesh s of Mesh.
            /// </summary>
            public string[] Slots;
        }

        /// <summary>
        /// Only the fields matching Kind are filled; the rest keep defaults, and Rotation stays
        /// identity for shapes other than box.
        /// </summary>
        public sealed class Shape
        {
            public string Kind;      // mesh, box, capsule
            public string Surface;
            public Mesh Mesh;        // mesh shape
            public Vector3 Center, Size;        // box
            public Quaternion Rotation = Quaternion.identity;
            public Vector3 A, B;     // capsule
            public float Radius;
        }

        public string Name;
        public readonly List<Lod> Lods = new List<Lod>();
        public readonly List<Shape> Colliders = new List<Shape>();
        public readonly Dictionary<string, List<Pose>> Sockets =
            new Dictionary<string, List<Pose>>();
        public Bounds Bounds;
        /// <summary>
        /// Counted from the first LOD only.
        /// </summary>
        public int Triangles;

        /// <summary>Vertex positions of the first LOD, kept only for the models
        /// named by KeepPositions.</summary>
        public Vector3[] Positions;

        /// <summary>
        /// Matches these exact names plus any name beginning with temple_corridor.
        /// </summary>
        public static bool KeepPositions(string name) =>
            name == "chaya" || name == "shrine_small" || name == "temple_gate"
            || name == "senbon_torii" || name.StartsWith("temple_corridor");

        /// <summary>
        /// Failures are stored as null too, so a missing or broken model is looked up and logged
        /// once rather than on every call.
        /// </summary>
        private static readonly Dictionary<string, SsmModel> Cache =
            new Dictionary<string, SsmModel>();

        public static SsmModel Get(string name)
        {
            if (Cache.TryGetValue(name, out var m)) return m;
            var bytes = Embedded.Bytes("mesh." + name);
            if (bytes == null)
            {
                Plugin.Log.LogWarning("Missing embedded model " + name);
                Cache[name] = null;
                return null;
            }
            try
            {
                // gzip magic
                if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                {
                    // Data starting with the gzip signature is inflated whole into memory before
                    // parsing; anything else is parsed as is.
                    using (var g = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                    using (var o = new MemoryStream())
                    {
                        g.CopyTo(o);
                        bytes = o.ToArray();
                    }
                }
                // Truncated or malformed data surfaces as an exception from Read, which is logged
                // and cached as null like a missing pack.
                m = Read(name, bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Model " + name + " unreadable: " + e.Message);
                m = null;
            }
            Cache[name] = m;
            return m;
        }

        /// <summary>Whether a model pack exists for this name.</summary>
        public static bool Exists(string name) => Get(name) != null;

        /// <summary>
        /// A string is a 16-bit byte length followed by UTF-8 bytes, so it holds at most 65535
        /// bytes.
        /// </summary>
        static string Str(BinaryReader r) =>
            Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));

        static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>SSM2: positions as Q16 against the model bounds, normals as
        /// octahedral Q15, UVs as Q16 across their own range, colour raw. The
        /// output arrays are the same shape SSM1 produces, so nothing downstream
        /// changes. Triangle indices are delta-coded per submesh, as 16-bit deltas
        /// or, when the submesh is flagged wide, as 32-bit deltas.</summary>
        static int[] ReadPacked(BinaryReader r, int vc, int ic, int baseV,
            Vector3 plo, Vector3 pstep,
            List<Vector3> pos, List<Vector3> nrm, List<Vector2> uv, List<Color32> col)
        {
            // Per-submesh flag choosing 32-bit index deltas over 16-bit ones.
            bool wide = r.ReadByte() != 0;

            var uvLo = new Vector2(r.ReadSingle(), r.ReadSingle());
            var uvHi = new Vector2(r.ReadSingle(), r.ReadSingle());
            // Code 0 maps to uvLo and 65535 to uvHi.
            var uvStep = (uvHi - uvLo) / 65535f;

            // Seven planes of vc 16-bit codes, stored one after another: x, y, z position, two
            // normal components, u and v. Four byte planes for red, green, blue and alpha follow.
            var q = new ushort[7][];
            for (int c = 0; c < 7; c++)
            {
                var b = r.ReadBytes(vc * 2);
                q[c] = new ushort[vc];
                Buffer.BlockCopy(b, 0, q[c], 0, b.Length);
            }
            var cb = new byte[4][];
            for (int c = 0; c < 4; c++) cb[c] = r.ReadBytes(vc);

            for (int i = 0; i < vc; i++)
            {
                pos.Add(new Vector3(plo.x + q[0][i] * pstep.x, plo.y + q[1][i] * pstep.y,
                                    plo.z + q[2][i] * pstep.z));
                // Normal codes are signed; the third component follows from |x|+|y|+|z| = 1, and a
                // negative z folds x and y back. For x = 0.75, y = 0.5, z is -0.25 and the fold
                // gives (0.5, 0.25, -0.25) before normalising.
                float nx = (short)q[3][i] / 32767f, ny = (short)q[4][i] / 32767f;
                float nz = 1f - Mathf.Abs(nx) - Mathf.Abs(ny);
                if (nz < 0f)
                {
                    float ox = (1f - Mathf.Abs(ny)) * (nx >= 0 ? 1f : -1f);
                    ny = (1f - Mathf.Abs(nx)) * (ny >= 0 ? 1f : -1f);
                    nx = ox;
                }
                nrm.Add(new Vector3(nx, ny, nz).normalized);
                uv.Add(new Vector2(uvLo.x + q[5][i] * uvStep.x, uvLo.y + q[6][i] * uvStep.y));
                col.Add(new Color32(cb[0][i], cb[1][i], cb[2][i], cb[3][i]));
            }

            var tris = new int[ic];
            uint acc = 0;
            for (int t = 0; t < ic; t++)
            {
                // Each index is the previous one plus a delta. In 16-bit mode the running value
                // wraps at 65536, so deltas 5, 1, 65535 give 5, 6, 5; a wide submesh accumulates
                // in 32 bits.
                acc = wide ? acc + r.ReadUInt32() : (ushort)(acc + r.ReadUInt16());
                // Stored indices are relative to the submesh's first vertex; baseV turns them into
                // positions in the LOD's shared vertex list.
                tris[t] = baseV + (int)acc;
            }
            return tris;
        }

        static SsmModel Read(string name, byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                var magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                // Anything but the two known tags is rejected before further reads.
                if (magic != "SSM1" && magic != "SSM2") throw new InvalidDataException("bad magic");
                bool packed = magic == "SSM2";

                // SSM2 stores the position bounds once; pstep is the per-axis size of one of 65535
                // steps across them, shared by every LOD.
                Vector3 plo = default, pstep = default;
                if (packed)
                {
                    plo = V3(r);
                    pstep = (V3(r) - plo) / 65535f;
                }
                var m = new SsmModel { Name = name };
                // LOD 0 is the one that sets Triangles, Bounds and Positions.
                int lodCount = r.ReadUInt16();
                bool first = true;
                for (int l = 0; l < lodCount; l++)
                {
                    var lod = new Lod { ScreenHeight = r.ReadSingle() };
                    int slotCount = r.ReadUInt16();
                    var pos = new List<Vector3>();
                    var nrm = new List<Vector3>();
                    var uv = new List<Vector2>();
                    var col = new List<Color32>();
                    var idx = new List<int[]>();
                    var slots = new string[slotCount];
                    for (int s = 0; s < slotCount; s++)
                    {
                        slots[s] = Str(r);
                        int vc = (int)r.ReadUInt32();
                        int ic = (int)r.ReadUInt32();
                        // Vertices of all slots go into one list per LOD, so each slot's indices
                        // are offset by the vertices read before it.
                        int baseV = pos.Count;
                        int[] tris;
                        if (packed)
                        {
                            tris = ReadPacked(r, vc, ic, baseV, plo, pstep, pos, nrm, uv, col);
                        }
                        else
                        {
                            for (int i = 0; i < vc; i++) pos.Add(V3(r));
                            for (int i = 0; i < vc; i++) nrm.Add(V3(r));
                            for (int i = 0; i < vc; i++) uv.Add(new Vector2(r.ReadSingle(), r.ReadSingle()));
                            for (int i = 0; i < vc; i++)
                                col.Add(new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()));
                            tris = new int[ic];
                            // SSM1 stores indices as raw 32-bit values relative to the slot's
                            // first vertex.
                            for (int t = 0; t < ic; t++) tris[t] = baseV + (int)r.ReadUInt32();
                        }
                        // Card backing shrink from the atlas, when the slot has one
                        // and the option is on.
                        var atlas = CardCrop.AtlasFor(slots[s]);
                        // CardCrop receives the decoded lists and index array before they are
                        // stored, and only for slots that have an atlas while the option is on.
                        if (atlas != null && PerfOptions.On("cardcrop"))
                            CardCrop.Crop(atlas, pos, uv, tris);
                        idx.Add(tris);
                        if (first) m.Triangles += ic / 3;
                    }
                    var mesh = new Mesh
                    {
                        name = $"{name}_lod{l}",
                        indexFormat = pos.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
                    };
                    mesh.SetVertices(pos);
                    mesh.SetNormals(nrm);
                    mesh.SetUVs(0, uv);
                    mesh.SetColors(col);
                    mesh.subMeshCount = slotCount;
                    // Bounds are skipped per submesh and computed once after all are set.
                    for (int s = 0; s < slotCount; s++) mesh.SetTriangles(idx[s], s, false);
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    // Passing false keeps the mesh data readable on the CPU after upload.
                    mesh.UploadMeshData(false);
                    lod.Mesh = mesh;
                    lod.Slots = slots;
                    if (first) m.Bounds = mesh.bounds;
                    // Positions is a copy of LOD 0's vertex list, made only for names
                    // KeepPositions accepts; otherwise it stays null.
                    if (first && KeepPositions(name)) m.Positions = pos.ToArray();
                    m.Lods.Add(lod);
                    first = false;
                }

                // Collision
                {
                    // Colliders follow the last LOD and are read once per model, not per LOD.
                    int colCount = r.ReadUInt16();
                    for (int c = 0; c < colCount; c++)
                    {
                        var s = new Shape { Kind = Str(r), Surface = Str(r) };
                        switch (s.Kind)
                        {
                            case "mesh":
                                // Collision meshes are stored raw in both formats: float positions
                                // and absolute 32-bit indices, without quantising or delta coding.
                                int vc = (int)r.ReadUInt32(), ic = (int)r.ReadUInt32();
                                var v = new Vector3[vc];
                                for (int i = 0; i < vc; i++) v[i] = V3(r);
                                var t = new int[ic];
                                for (int i = 0; i < ic; i++) t[i] = (int)r.ReadUInt32();
                                s.Mesh = new Mesh { name = $"{name}_col{c}", indexFormat = vc > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                                s.Mesh.vertices = v;
                                s.Mesh.triangles = t;
                                // Normals are recalculated because collision meshes carry none.
                                s.Mesh.RecalculateNormals();
                                s.Mesh.RecalculateBounds();
                                break;
                            case "box":
                                s.Center = V3(r);
                                s.Size = V3(r);
                                // Components are read in x, y, z, w order, matching Unity's
                                // Quaternion constructor.
                                s.Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                break;
                            case "capsule":
                                s.A = V3(r);
                                s.B = V3(r);
                                s.Radius = r.ReadSingle();
                                break;
                            default:
                                // An unknown kind aborts the whole model, which Get then caches as
                                // null.
                                throw new InvalidDataException("collider kind " + s.Kind);
                        }
                        m.Colliders.Add(s);
                    }
                }

                // Named attachment frames. A prefab can carry several children
                // with the same name, so each name maps to a list.
                {
                    // Each socket is a name, a position and an x, y, z, w rotation.
                    int n = r.ReadUInt16();
                    for (int i = 0; i < n; i++)
                    {
                        string id = Str(r);
                        var pose = new Pose(V3(r),
                            new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                        // Repeated names append in file order, so a name's list keeps the order
                        // its poses were stored.
                        if (!m.Sockets.TryGetValue(id, out var list))
                            m.Sockets[id] = list = new List<Pose>();
                        list.Add(pose);
                    }
                }
                return m;
            }
        }
    }
}

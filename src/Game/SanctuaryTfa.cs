/*
 * Builds the sanctuary as a FINAL ASCENT stage. Measure captures the slot frame, the rock grid and
 * a summit face table, packing them with the rules into one text: a header, the rules and base64
 * gzipped data. Every player passes that text as TfaStage.Measured to the Build coroutine. Build
 * decodes it with Read, runs MountainGenerator on a worker thread, then advances
 * SanctuaryBuilder.BuildSteps one step per frame. It registers the state with
 * SanctuaryRuntime.BeginTfa before building; if a step throws, it calls AbortTfa and destroys what
 * was created. The root is activated only after the steps and the sky are done.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using HarmonyLib;
using BepInEx;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace SakuraSanctuary.Game
{
    /// <summary>Sakura Sanctuary as a FINAL ASCENT stage: every machine builds it from the
    /// lobby-seeded rules and the measurement shipped by the host. The heavy generation
    /// runs on a worker thread; Unity work stays on the main thread and is spread over
    /// frames.</summary>
    public sealed class TfaStage
    {
        /// <summary>
        /// Stage container; the sanctuary root is parented under it, and its scene name goes into
        /// the state.
        /// </summary>
        public GameObject Root;
        public GameObject EndGroup;          // the vanilla mountain that becomes the sanctuary's end
        /// <summary>
        /// Becomes the state's VanillaParent.
        /// </summary>
        public GameObject VanillaTerrain;    // the Mountain terrain
        /// <summary>
        /// The frame runs from this fire to End.
        /// </summary>
        public Campfire Start;
        public Campfire End;
        /// <summary>
        /// Mixed into the layout seed only when the lobby seed is 0.
        /// </summary>
        public ulong Seed;
        public string Measured;          // host's measurement (single-player: filled at entry)

        // weather bookkeeping
        public DayNightProfile Sky;          // the profile the stage sky is built from
        /// <summary>
        /// Called with the built sky when SakuraSky.Build returns one.
        /// </summary>
        public Action<DayNightProfile> SetSky;
        /// <summary>
        /// Copied into SanctuaryRuntime.OwnWeather when the build starts.
        /// </summary>
        public bool OwnWeather = true;
    }

    public static class SanctuaryTfa
    {
        public const string Format = "2";
        /// <summary>
        /// Read rejects any text whose first row differs from this.
        /// </summary>
        private const string Magic = "sakura2";   // the payload below carries no format id of its own
        /// <summary>
        /// With 60 the table spans x from -60 to 60: 241 half-metre columns.
        /// </summary>
        private const float FaceX = 60f;          // summit face extent on the x axis
        private const float FaceBelow = 170f;    // summit face depth below the slot's top

        // millimetres for coordinates, centimetres for heights (NaN stored as int.MinValue)
        private static int Mm(float v) => Mathf.RoundToInt(v * 1000f);
        /// <summary>
        /// Example: 12.344 m becomes 1234 cm and reads back as 12.34.
        /// </summary>
        private static int Cm(float v) => float.IsNaN(v) ? int.MinValue : Mathf.RoundToInt(v * 100f);
        private static float FromCm(int q) => q == int.MinValue ? float.NaN : q / 100f;

        /// <summary>The summit face at half-metre nodes, heights in centimetres.</summary>
        private sealed class FaceTable
        {
            /// <summary>
            /// X0 and Y0 are the table origin in half-metre units, W and H are node counts, and Q
            /// is stored row by row along y.
            /// </summary>
            public int X0, Y0, W, H;
            public int[] Q;
            /// <summary>
            /// Counters for the build log: lookups made, and lookups that fell outside the table.
            /// </summary>
            public int Asked, Outside;

            public float Get(float x, float y)
            {
                // Coordinates snap to the nearest half-metre node; for example, x = -59.8 gives
                // round(-119.6) = -120, minus X0 (-120), which is column 0.
                int i = Mathf.RoundToInt(x * 2f) - X0, j = Mathf.RoundToInt(y * 2f) - Y0;
                Asked++;
                // Outside the table the height is unknown and returned as NaN, the same as an
                // unsampled node.
                if (i < 0 || j < 0 || i >= W || j >= H)
                {
                    Outside++;
                    return float.NaN;
                }
                return FromCm(Q[j * W + i]);
            }
        }

        /// <summary>
        /// Everything Read decodes, ready for generation.
        /// </summary>
        private sealed class Prepared
        {
            public SessionRules Rules;
            public SlotFrame Frame;
            public SlotEnvironment Env;
            public ulong Seed;
            public FaceTable Faces;
        }

        /// <summary>
        /// With a lobby seed of 0 this mixes the stage's slot seed with a fixed tag; otherwise it
        /// is the lobby seed.
        /// </summary>
        private static ulong SeedFor(SessionRules rules, ulong slotSeed) =>
            rules.Seed == 0 ? SakuraSanctuary.Core.Hash.Mix(slotSeed, SakuraSanctuary.Core.Hash.Fnv1a64("SakuraSanctuary/tfa"), 9) : (uint)rules.Seed;

        // ---------------- the measurement the host ships ----------------

        /// <summary>The host's measurement: the slot frame rounded to millimetres, the X span,
        /// the external rock grid and the summit face below the slot's top, compressed into
        /// one string every player builds the stage from.</summary>
        public static string Measure(TfaStage t)
        {
            var sw = Stopwatch.StartNew();
            // The local rules are written into the payload, so every player builds from the
            // measuring machine's rules.
            var rules = SessionRules.Local();
            var frame = SlotFrame.Capture(t.Start, t.End);
            // Rounding the ends to millimetres makes this machine build from the same values the
            // payload gives everyone else.
            frame = SlotFrame.FromPoints(RoundMm(frame.Start), RoundMm(frame.End), frame.GroundMaterial);
            // The same two roots Read later sets as KeepRoots.
            var env = SlotSurvey.Measure(t.Root.scene,
                                          frame,
                                          new[] { CampRootOf(t.Start), t.EndGroup.transform });

            // the summit face below the slot altitude, at half-metre nodes
            float topY = frame.EndLocal.y;
            // Example: topY 200 gives Y0 = round(30 * 2) = 60 and H = 400 - 60 + 1 = 341 rows,
            // while X0 = -120 and W = 120 + 120 + 1 = 241 columns.
            var faces = new FaceTable { X0 = Mathf.RoundToInt(-FaceX * 2f), Y0 = Mathf.RoundToInt((topY - FaceBelow) * 2f) };
            faces.W = Mathf.RoundToInt(FaceX * 2f) - faces.X0 + 1;
            faces.H = Mathf.RoundToInt(topY * 2f) - faces.Y0 + 1;
            faces.Q = new int[faces.W * faces.H];
            int samples = 0;
            for (int j = 0; j < faces.H; j++)
                for (int i = 0; i < faces.W; i++)
                {
                    // Node (i, j) sits at x = (X0 + i) / 2 and y = (Y0 + j) / 2 metres.
                    float z = env.FaceZ((faces.X0 + i) * 0.5f, (faces.Y0 + j) * 0.5f);
                    faces.Q[j * faces.W + i] = Cm(z);
                    if (!float.IsNaN(z))
                        samples++;
                }

            // The gzip stream is closed at the end of its block, which writes its footer before
            // ms.ToArray is read; leaveOpen keeps ms readable.
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            using (var w = new BinaryWriter(gz))
            {
                // The write order is the wire format, and Read consumes it in the same order: the
                // two ends, the X span, the rock grid length and cells, then the face header and
                // cells.
                w.Write(Mm(frame.Start.x)); w.Write(Mm(frame.Start.y)); w.Write(Mm(frame.Start.z));
                w.Write(Mm(frame.End.x)); w.Write(Mm(frame.End.y)); w.Write(Mm(frame.End.z));
                w.Write(Cm(env.XMin)); w.Write(Cm(env.XMax));
                w.Write(env.External.Y.Length);
                foreach (var v in env.External.Y)
                    w.Write(Cm(v));
                w.Write(faces.X0); w.Write(faces.Y0); w.Write(faces.W); w.Write(faces.H);
                foreach (var v in faces.Q)
                    w.Write(v);
            }
            // Three newline-separated rows: the magic text, the rules as text, and the base64
            // data.
            string payload = Magic + "\n" + rules + "\n" + Convert.ToBase64String(ms.ToArray());
            Plugin.Log.LogInfo($"FINAL ASCENT: Sakura stage measured in {sw.ElapsedMilliseconds} ms (frame length {frame.Length:F1}, height {frame.Height:F1}, " +
                               $"{env.ExternalSamples} rock samples, summit face {samples}/{faces.Q.Length}), {payload.Length} chars for every player.");
            return payload;
        }

        private static Vector3 RoundMm(Vector3 v) => new Vector3(Mm(v.x) / 1000f, Mm(v.y) / 1000f, Mm(v.z) / 1000f);

        /// <summary>The campfire's own container: the MapHandler segment campfire root that
        /// holds it, otherwise the fire's grandparent (or parent, or the fire itself).</summary>
        private static Transform CampRootOf(Campfire fire)
        {
            // Looks for the MapHandler segment whose campfire root contains the fire, checking
            // regular segments before variant ones.
            var mh = Singleton<MapHandler>.Instance;
            if (mh != null)
                foreach (var arr in new[] { mh.segments, mh.variantSegments })
                {
                    if (arr == null)
                        continue;
                    foreach (var sg in arr)
                        if (sg != null && sg.segmentCampfire != null && fire.transform.IsChildOf(sg.segmentCampfire.transform))
                            return sg.segmentCampfire.transform;
                }
            var t = fire.transform;
            // The fallback climbs at most two levels: the grandparent, else the parent, else the
            // fire itself.
            return t.parent != null ? (t.parent.parent != null ? t.parent.parent : t.parent) : t;
        }

        private static Prepared Read(TfaStage t, string text)
        {
            var rows = text.Split('\n');
            // Fewer than three rows, or a different first row, rejects the text before any
            // decoding.
            if (rows.Length < 3 || rows[0] != Magic)
                throw new InvalidDataException("not a Sakura measurement of this version");
            // Falls back to the local rules when the row does not parse.
            var rules = SessionRules.Parse(rows[1]) ?? SessionRules.Local();
            using var ms = new MemoryStream(Convert.FromBase64String(rows[2]));
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var r = new BinaryReader(gz);
            var start = new Vector3(r.ReadInt32() / 1000f, r.ReadInt32() / 1000f, r.ReadInt32() / 1000f);
            var end = new Vector3(r.ReadInt32() / 1000f, r.ReadInt32() / 1000f, r.ReadInt32() / 1000f);
            // The ground material comes from the local start fire, because the payload carries
            // only positions.
            SlotFrame.Ground(t.Start, out var ground);
            var frame = SlotFrame.FromPoints(start, end, ground != null ? ground.sharedMaterial : null);
            var env = new SlotEnvironment
            {
                XMin = FromCm(r.ReadInt32()), XMax = FromCm(r.ReadInt32()),
                KeepRoots = new[] { CampRootOf(t.Start), t.EndGroup.transform },
            };
            // The rock grid must have exactly as many cells as the local grid built for this frame
            // length; any other count is rejected.
            var g = MountainGenerator.NewGrid(frame.Length + 2 * 105f + 1, float.NaN);
            int n = r.ReadInt32();
            if (n != g.Y.Length)
                throw new InvalidDataException($"rock grid {n} cells, expected {g.Y.Length}");
            int valid = 0;
            for (int i = 0; i < n; i++)
            {
                g.Y[i] = FromCm(r.ReadInt32());
                if (!float.IsNaN(g.Y[i]))
                    valid++;
            }
            env.External = g;
            env.ExternalSamples = valid;
            var faces = new FaceTable { X0 = r.ReadInt32(), Y0 = r.ReadInt32(), W = r.ReadInt32(), H = r.ReadInt32() };
            // The limits follow Measure: 241 columns, and FaceBelow * 2 + 2 = 342 rows, leaving
            // room for rounding of the top height.
            int maxW = 2 * Mathf.RoundToInt(FaceX * 2f) + 1, maxH = Mathf.RoundToInt(FaceBelow * 2f) + 2;
            // The header is checked before the array is allocated, so bad sizes are rejected up
            // front.
            if (faces.W <= 0 || faces.H <= 0 || faces.W > maxW || faces.H > maxH)
                throw new InvalidDataException($"summit face {faces.W}x{faces.H} nodes, expected at most {maxW}x{maxH}");
            faces.Q = new int[faces.W * faces.H];
            for (int i = 0; i < faces.Q.Length; i++)
                faces.Q[i] = r.ReadInt32();
            // From here the generator's face lookups read the decoded table and update its
            // counters.
            env.FaceZ = faces.Get;

            return new Prepared { Rules = rules, Frame = frame, Env = env, Seed = SeedFor(rules, t.Seed), Faces = faces };
        }

        // ---------------- the staged build ----------------

        public static IEnumerator Build(TfaStage t)
        {
            // wait one frame before starting
            yield return null;

            var sw = Stopwatch.StartNew();
            // Without a payload, the stage measures itself and then takes the same decoding path
            // as every other player.
            string text = t.Measured;
            if (text == null)
            {
                Plugin.Log.LogWarning("FINAL ASCENT: no Sakura measurement from the host - measuring locally.");
                text = Measure(t);
                yield return null;
            }
            var p = Read(t, text);
            yield return null;

            var input = SlotSurvey.ToInput(p.Frame, p.Env, p.Rules);
            // Only generation runs off the main thread. The loop polls once per frame, and
            // job.Result rethrows a failure as an AggregateException.
            var job = System.Threading.Tasks.Task.Run(() => MountainGenerator.Generate(input, p.Seed));
            while (!job.IsCompleted)
                yield return null;
            var layout = job.Result;
            foreach (var line in layout.Report)
                Plugin.Log.LogInfo($"  gen: {line}");
            // The face counters are read only after the job has finished.
            Plugin.Log.LogInfo($"FINAL ASCENT: generated in {sw.ElapsedMilliseconds} ms on a worker thread; summit face asked {p.Faces.Asked}x, {p.Faces.Outside} outside the measured table.");
            if (!layout.RouteValid)
                Plugin.Log.LogWarning("No provable route in this mountain (all fallbacks failed) - building it anyway; use items.");
            // This time includes decoding and, on the local path, measuring.
            long layoutMs = sw.ElapsedMilliseconds;
            yield return null;

            // Restarted so BuildMs covers only the staged steps.
            sw.Restart();
            var frame = p.Frame;
            var root = new GameObject("SakuraSanctuary");
            root.SetActive(false);
            // Parented to the stage root so it is destroyed with it; SetPositionAndRotation then
            // places it in world space at the frame start.
            root.transform.SetParent(t.Root.transform, false);
            root.transform.SetPositionAndRotation(frame.Start, frame.Rotation);

            var state = new SanctuaryState
            {
                Scene = t.Root.scene.name,
                Seed = p.Seed,
                Rules = p.Rules,
                Root = root,
                VanillaParent = t.VanillaTerrain,
                CampRoot = t.EndGroup,
                Frame = frame,
                Layout = layout,
                StartFire = t.Start,
                EndFire = t.End,
                LayoutMs = layoutMs,
                Tfa = true,
            };
            // Registered before building, so runtime code already sees a live state while TfaHere
            // stays false until the group enters.
            SanctuaryRuntime.BeginTfa(state);
            SanctuaryRuntime.OwnWeather = t.OwnWeather;

            // Each MoveNext runs one build step, and a frame is yielded between steps.
            var steps = SanctuaryBuilder.BuildSteps(state, p.Env);
            while (true)
            {
                bool more;
                try
                {
                    more = steps.MoveNext();
                }
                catch
                {
                    // If a step fails, the runtime state is dropped and the temple and stage roots
                    // are destroyed before the exception leaves the coroutine.
                    SanctuaryRuntime.AbortTfa();
                    if (SanctuaryBuilder.TempleRoot != null)
                        UnityEngine.Object.Destroy(SanctuaryBuilder.TempleRoot);
                    UnityEngine.Object.Destroy(root);
                    throw;
                }
                if (!more)
                    break;
                yield return null;
            }
            state.BuildMs = sw.ElapsedMilliseconds;

            // The stage sky, built from the slot's own day/night profile.
            var sky = t.Sky != null ? SakuraSky.Build(t.Sky, frame.Start.y - 25f) : null;
            if (sky != null)
                t.SetSky(sky);

            // Activated last, so the stage appears only after every step and the sky are done.
            root.SetActive(true);
            Plugin.Log.LogInfo($"Sakura Sanctuary built as a FINAL ASCENT stage (seed {p.Seed:X16}): layout {layoutMs} ms, build {state.BuildMs} ms. " +
                               $"Frame length {frame.Length:F1}, height {frame.Height:F1}. " + string.Join("; ", state.Report));
            yield return null;
        }
    }
}

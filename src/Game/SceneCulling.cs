using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The camp's draw-distance culling. The sanctuary's instances (every placed model with a
    /// LODGroup, merged clumps included) are binned on a grid over the mountain, and four times a
    /// second each cell is judged from the camera: cells close by are always drawn; beyond that an
    /// instance is hidden once it lies farther than its own last LOD would still draw it, or when
    /// the terrain grid stands between the eye and its cell. Hidden means its renderers are off;
    /// colliders and behaviours stay. It also sways the trees and the bamboo in the wind.
    /// </summary>
    public sealed class SceneCulling : MonoBehaviour
    {
        /// <summary>Off freezes the culling where it stands; ShowAll then brings everything back.</summary>
        public static bool Enabled = true;

        /// <summary>Wind for the sway, 0 to 1, in place of the mountain's own; -1 = off.</summary>
        public static float ForceWind = -1f;

        private const float Cell = 24f;       // grid cell, m
        private const float Near = 50f;       // cells within this are always drawn
        private const float Step = 3f;        // sight-line sample spacing over the terrain grid
        private const float SwayReach = 90f;  // trees farther than this hold still

        private sealed class Inst
        {
            public string Name;
            public Transform T;
            public Renderer[] Renderers;
            public bool[] Off;                // the renderers this switched off
            public Vector3 Center, TopPoint;  // frame-local
            public float Reach;               // size over last LOD height: drawn within Reach * lodBias / (2 tan(fov/2))
            public bool Hidden;
            public Transform[] Sway;          // the LOD children, turned about the base
            public Quaternion[] Rest;
            public float Phase;
        }

        private sealed class Bin
        {
            public Vector2 Min, Max;
            public float Top = float.MinValue;
            public readonly List<Inst> Items = new List<Inst>();
        }

        private SanctuaryState _s;
        private readonly List<Inst> _all = new List<Inst>();
        private readonly List<Bin> _bins = new List<Bin>();
        private float _next;

        public void Init(SanctuaryState s)
        {
            _s = s;
        }

        /// <summary>
        /// Gathered on the first frame, once the merger's destroyed renderers and groups are gone.
        /// Templates are inactive and stay out.
        /// </summary>
        private void Start()
        {
            if (_s == null) return;
            var bins = new Dictionary<(int, int), Bin>();
            var roots = new List<GameObject> { _s.Root };
            if (SanctuaryBuilder.TempleRoot != null) roots.Add(SanctuaryBuilder.TempleRoot);
            foreach (var root in roots)
                foreach (var lg in root.GetComponentsInChildren<LODGroup>())
                {
                    var rends = new List<Renderer>();
                    float last = 1f;
                    foreach (var lod in lg.GetLODs())
                    {
                        foreach (var r in lod.renderers) if (r != null) rends.Add(r);
                        last = lod.screenRelativeTransitionHeight;
                    }
                    if (rends.Count == 0) continue;
                    var b = rends[0].bounds;
                    foreach (var r in rends) b.Encapsulate(r.bounds);
                    var sc = lg.transform.lossyScale;
                    float size = lg.size * Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
                    var it = new Inst
                    {
                        Name = lg.name, T = lg.transform, Renderers = rends.ToArray(), Off = new bool[rends.Count],
                        Center = _s.ToLocal(b.center), TopPoint = _s.ToLocal(new Vector3(b.center.x, b.max.y, b.center.z)),
                        Reach = size / Mathf.Max(0.0005f, last), Phase = _all.Count * 2.399f,
                    };
                    // The trees and the bamboo sway; the merger leaves exactly these whole for it.
                    if (lg.name.StartsWith("sakura_") || lg.name.StartsWith("bamboo_grove"))
                    {
                        var parts = new List<Transform>();
                        foreach (var r in rends)
                            if (r.transform.parent == lg.transform && !parts.Contains(r.transform)) parts.Add(r.transform);
                        it.Sway = parts.ToArray();
                        it.Rest = parts.ConvertAll(p => p.localRotation).ToArray();
                    }
                    _all.Add(it);
                    var key = (Mathf.FloorToInt(it.Center.x / Cell), Mathf.FloorToInt(it.Center.z / Cell));
                    if (!bins.TryGetValue(key, out var bin))
                        bins[key] = bin = new Bin { Min = new Vector2(key.Item1 * Cell, key.Item2 * Cell), Max = new Vector2(key.Item1 + 1, key.Item2 + 1) * Cell };
                    bin.Items.Add(it);
                    bin.Top = Mathf.Max(bin.Top, it.TopPoint.y);
                }
            _bins.AddRange(bins.Values);
        }

        private void Update()
        {
            if (!Enabled || _s == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            Sway(cam.transform.position);
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Vector3 eyeWorld = cam.transform.position, eye = _s.ToLocal(eyeWorld);
            float k = Drawn(cam);
            // Under the grid (in a cave) the grid says nothing about what is seen.
            bool gridSays = !(GridAboveEye(eyeWorld) > 0f);
            foreach (var bin in _bins)
            {
                var nearest = new Vector2(Mathf.Clamp(eye.x, bin.Min.x, bin.Max.x), Mathf.Clamp(eye.z, bin.Min.y, bin.Max.y));
                bool near = (nearest - new Vector2(eye.x, eye.z)).sqrMagnitude < Near * Near;
                bool blocked = !near && gridSays && Occluded(eye, bin);
                foreach (var it in bin.Items)
                    Set(it, !near && (blocked || Vector3.Distance(eye, it.Center) > it.Reach * k));
            }
        }

        /// <summary>Everything is drawn again while the culling is switched off.</summary>
        private void OnDisable() => ShowAll();

        public void ShowAll()
        {
            foreach (var it in _all) Set(it, false);
        }

        /// <summary>
        /// What is hidden, seen from a world eye: how many instances, and how many of those a ray
        /// reaches unblocked while they are near enough for their LOD to draw them, with the
        /// nearest of those wrongly hidden.
        /// </summary>
        public (int hidden, int wrong, float worst, string worstName) Verify(Vector3 eye)
        {
            int hidden = 0, wrong = 0;
            float worst = float.MaxValue;
            string worstName = "";
            var cam = Camera.main;
            float k = Drawn(cam);
            var local = _s.ToLocal(eye);
            foreach (var it in _all)
            {
                if (!it.Hidden || it.T == null) continue;
                hidden++;
                float dist = Vector3.Distance(local, it.Center);
                if (dist > it.Reach * k) continue;   // its LOD draws nothing there anyway
                if (!Seen(eye, it, it.Center) && !Seen(eye, it, it.TopPoint)) continue;
                wrong++;
                if (dist < worst) { worst = dist; worstName = it.Name; }
            }
            return (hidden, wrong, wrong > 0 ? worst : 0f, worstName);
        }

        /// <summary>How far the terrain grid stands above a world eye (negative when the eye is above it).</summary>
        public float GridAboveEye(Vector3 eye)
        {
            var g = _s.Layout.Terrain;
            var l = _s.ToLocal(eye);
            return g.Contains(l.x, l.z) ? g.Sample(l.x, l.z) - l.y : float.NaN;
        }

        // ------------------------------------------------------------------

        /// <summary>The factor that turns an instance's Reach into metres for this camera.</summary>
        private static float Drawn(Camera cam)
        {
            float fov = cam != null ? cam.fieldOfView : 60f;
            return QualitySettings.lodBias / (2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad));
        }

        private void Set(Inst it, bool hide)
        {
            if (it.Hidden == hide) return;
            it.Hidden = hide;
            for (int i = 0; i < it.Renderers.Length; i++)
            {
                var r = it.Renderers[i];
                if (r == null) continue;
                // Only what this switched off is switched back on.
                if (hide) { it.Off[i] = r.enabled; r.enabled = false; }
                else if (it.Off[i]) { r.enabled = true; it.Off[i] = false; }
            }
        }

        /// <summary>
        /// The cell is hidden behind the ground when the sight lines to its middle and its four
        /// corners, at the height of its tallest instance, all pass under the terrain grid.
        /// </summary>
        private bool Occluded(Vector3 eye, Bin bin)
        {
            var mid = (bin.Min + bin.Max) * 0.5f;
            foreach (var p in new[] { mid, bin.Min, bin.Max, new Vector2(bin.Min.x, bin.Max.y), new Vector2(bin.Max.x, bin.Min.y) })
                if (!UnderGround(eye, new Vector3(p.x, bin.Top, p.y))) return false;
            return true;
        }

        private bool UnderGround(Vector3 a, Vector3 b)
        {
            var g = _s.Layout.Terrain;
            float len = Vector3.Distance(a, b);
            // The first and last few metres are left out, where the line meets the ground it starts
            // or ends on.
            for (float d = Step; d < len - Step; d += Step)
            {
                var p = Vector3.Lerp(a, b, d / len);
                if (!g.Contains(p.x, p.z)) continue;
                // The grid as the terrain's colliders are triangulated.
                if (g.SampleMesh(p.x, p.z) > p.y + 0.5f) return true;
            }
            return false;
        }

        /// <summary>Whether a ray from the eye reaches the point without hitting anything but the instance itself.</summary>
        private bool Seen(Vector3 eye, Inst it, Vector3 local)
        {
            var to = _s.Frame.ToWorld(local) - eye;
            float dist = to.magnitude;
            if (dist < 0.01f) return true;
            return !Physics.Raycast(eye, to / dist, out RaycastHit hit, dist - 0.2f, ~0, QueryTriggerInteraction.Ignore)
                   || hit.collider.transform.IsChildOf(it.T);
        }

        /// <summary>
        /// The trees lean and swing about their base with the wind: a slow wave at a breeze, a
        /// deep fast one in a storm. Only those drawn and near the eye are moved.
        /// </summary>
        private void Sway(Vector3 eye)
        {
            var storm = PetalStorm.Current;
            float wind = ForceWind >= 0f ? ForceWind : storm != null ? storm.Wind : 0f;
            float t = Time.time;
            float amp = 0.4f + 4f * wind, freq = 0.7f + 1.1f * wind;
            var axis = Vector3.Cross(Vector3.up, Breeze.Direction);
            foreach (var it in _all)
            {
                if (it.Sway == null || it.Hidden || it.T == null) continue;
                if ((it.T.position - eye).sqrMagnitude > SwayReach * SwayReach) continue;
                float lean = amp * (0.5f * wind + 0.5f * Mathf.Sin(t * freq + it.Phase) + 0.15f * Mathf.Sin(t * freq * 2.3f + it.Phase * 1.7f));
                var q = Quaternion.AngleAxis(lean, it.T.InverseTransformDirection(axis));
                for (int i = 0; i < it.Sway.Length; i++)
                    if (it.Sway[i] != null) it.Sway[i].localRotation = q * it.Rest[i];
            }
        }
    }
}

/*
 * Jumps to the sanctuary's slot segment, suspends the petal storm and sets the time of day to 11.
 * It first logs every transform named Waterfall under the sanctuary root, with its renderers'
 * state. Up to five falls from the layout's water data are then photographed from four angles
 * each. On the fourth fall, each of four water-material properties is changed for one shot and
 * then restored. Finally, overview and route shots are taken at three times of day before the time
 * returns to 11. The petal storm stays suspended after the routine ends.
 */
namespace SakuraSanctuary.Dev
{
    using System.Collections;
    using System.Linq;
    using System.Text;
    using SakuraSanctuary.Game;
    using UnityEngine;

    /// <summary>
    /// The waterfalls and the sky at roughly the game's dusk, and what the water looks like without the clouds
    /// and the detail over it.
    /// </summary>
    public static class WaterLook
    {
        public static IEnumerator Run(AutoDriver d)
        {
            var s = SanctuaryRuntime.Current;
            if (s == null) yield break;
            var slot = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
            yield return new WaitForSecondsRealtime(6f);
            PetalStorm.Suspended = true;
            var dn = DayNightManager.instance;
            dn.timeOfDay = 11f;
            yield return new WaitForSecondsRealtime(3f);

            var L = s.Layout;
            // Passing true includes inactive children, so hidden waterfalls are logged too.
            foreach (var fall in s.Root.GetComponentsInChildren<Transform>(true))
            {
                if (fall.name != "Waterfall") continue;
                var sb = new StringBuilder($"fall object at {s.ToLocal(fall.position)} active {fall.gameObject.activeInHierarchy}:");
                foreach (var r in fall.GetComponentsInChildren<Renderer>(true))
                {
                    var mf = r.GetComponent<MeshFilter>();
                    // Per renderer it logs enabled, visible, material name, vertex count and
                    // bounds size. The vertex count is -1 when there is no mesh filter or mesh.
                    sb.Append($" [{r.name} en {r.enabled} vis {r.isVisible} mat {(r.sharedMaterial != null ? r.sharedMaterial.name : "none")} verts {(mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount : -1)} bounds {r.bounds.size}]");
                }
                d.Note(sb.ToString());
            }
            for (int i = 0; i < L.Water.Falls.Count && i < 5; i++)
            {
                // Each fall is a lip point, a foot point and a width in layout-local coordinates.
                var (a, b, width) = L.Water.Falls[i];
                var lip = s.Frame.ToWorld(a);
                var foot = s.Frame.ToWorld(b);
                // outward is the horizontal direction from lip to foot. When the foot lies almost
                // straight below the lip (squared length of 0.001 or less), it falls back to the
                // frame's back direction.
                var outward = (foot - lip); outward.y = 0; outward = outward.sqrMagnitude > 0.001f ? outward.normalized : s.Frame.DirToWorld(Vector3.back);
                var across = Vector3.Cross(Vector3.up, outward);
                float drop = lip.y - foot.y;
                Shots.Take($"w_{i}_side", lip + across * (width + 9) + outward * 3 + Vector3.down * drop * 0.3f, lip + outward * 1 + Vector3.down * drop * 0.3f);
                Shots.Take($"w_{i}_lip", lip - outward * 4 + Vector3.up * 2.2f, lip + outward * 3 + Vector3.down * drop * 0.6f);
                // With a lip at y 50 and a foot at y 30, drop is 20. The camera then stands 26 out
                // from the foot and 2 up, looking at a point 8 below the lip.
                Shots.Take($"w_{i}_below", foot + outward * (drop + 6) + Vector3.up * 2, lip + Vector3.down * drop * 0.4f);
                Shots.Take($"w_{i}_front", foot + outward * (drop * 0.8f + 7) + Vector3.up * (drop * 0.5f + 2), lip + Vector3.down * drop * 0.5f);
                yield return null;
            }
            d.Note($"waterlook: {Mathf.Min(L.Water.Falls.Count, 5)} falls photographed");

            // The water's own look with clouds, specular, foam and depth each changed in turn, next to how it is now.
            if (L.Water.Falls.Count > 3)
            {
                // Eye and target repeat the w_3_lip framing, so each variant can be compared
                // directly with that shot.
                var (a, b, _) = L.Water.Falls[3];
                var lip = s.Frame.ToWorld(a); var out2 = s.Frame.ToWorld(b) - lip; out2.y = 0; out2.Normalize();
                var eye = lip - out2 * 4 + Vector3.up * 2.2f;
                var at = lip + out2 * 3 + Vector3.down * (lip.y - s.Frame.ToWorld(b).y) * 0.6f;
                // FindObjectsOfTypeAll also returns loaded materials not used in the scene. Only
                // names starting with Sakura_water and not containing pool are kept.
                var water = Resources.FindObjectsOfTypeAll<Material>()
                    .Where(m => m != null && m.name.StartsWith("Sakura_water") && !m.name.Contains("pool")).ToList();
                string[] props = { "_CloudIntensity", "_SpecularIntensity", "_FoamTexture", "_FoamDepth", "_Depth" };
                // Logs each material's values, to two decimals, for those listed properties it
                // actually has; _FoamDepth is logged but never varied below.
                d.Note("water mats: " + string.Join(", ", water.Select(m => m.name + " " + string.Join(" ",
                    props.Where(m.HasProperty).Select(p => $"{p}={m.GetFloat(p):F2}")))));
                Shots.Take("wt_base", eye, at);
                foreach (var (p, v) in new[] { ("_CloudIntensity", 0f), ("_SpecularIntensity", 0f), ("_FoamTexture", 0f), ("_Depth", 0.5f) })
                {
                    // Old values are kept per material in list order. The 0 stored for materials
                    // lacking the property is never written back, because the restore checks the
                    // same condition.
                    var old = water.Select(m => m.HasProperty(p) ? m.GetFloat(p) : 0f).ToList();
                    foreach (var m in water) if (m.HasProperty(p)) m.SetFloat(p, v);
                    // One frame passes so the changed value renders before the shot is taken.
                    yield return null;
                    Shots.Take("wt_" + p.TrimStart('_'), eye, at);
                    for (int i = 0; i < water.Count; i++) if (water[i].HasProperty(p)) water[i].SetFloat(p, old[i]);
                }
                yield return Shots.Screen("wt_player", eye + Vector3.down * 1.4f, at);
            }

            // Skies: noon, and as close to the game's dusk as a deliberate capture gets.
            var fwd = s.Frame.Rotation * Vector3.forward;
            var start = s.Frame.ToWorld(L.StartPoint);
            // Takes the middle route point; with 9 points this is index 4.
            var mid = s.Frame.ToWorld(L.RoutePath[L.RoutePath.Count / 2]);
            // Each time is followed by a six-second real-time wait so the sky settles before its
            // two shots.
            foreach (var (t, tag) in new[] { (11f, "day"), (18.6f, "dusk"), (19.2f, "sunset") })
            {
                dn.timeOfDay = t;
                yield return new WaitForSecondsRealtime(6f);
                // The overview looks at a frame-local point 120 up and 200 ahead.
                Shots.Take($"sky_overview_{tag}", start - fwd * 40 + Vector3.up * 40, s.Frame.ToWorld(new Vector3(0, 120, 200)));
                Shots.Take($"sky_way_{tag}", mid + Vector3.up * 1.7f, mid + fwd * 30 + Vector3.up * 6);
                yield return null;
            }
            dn.timeOfDay = 11;
        }
    }
}

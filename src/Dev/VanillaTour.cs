/*
 * Logs the map baker's biome table and the current level's biome list. It then visits up to the
 * first five segments in turn, jumping to each one after the first. Each segment is framed along
 * the line from where its climb starts to its own campfire. Along that line it takes a player-eye
 * screen capture, ground-level shots beside the line and three overview shots. When the segment is
 * the sanctuary's slot, it adds summit, pool and blossom-tree shots placed with the sanctuary's
 * frame.
 */
namespace SakuraSanctuary.Dev
{
    using System.Collections;
    using System.Linq;
    using SakuraSanctuary.Game;
    using UnityEngine;
    using Zorro.Core;

    /// <summary>
    /// The vanilla levels as they come: which biomes the table names, what a great-wall campfire and the way to the next one look like.
    /// </summary>
    public static class VanillaTour
    {
        public static IEnumerator Run(AutoDriver d)
        {
            var baker = SingletonAsset<MapBaker>.Instance;
            // Each entry is written as index:id, in table order.
            if (baker != null) d.Note("biome table: " + string.Join(" ", baker.BiomeIDs.Select((id, ai) => $"{ai}:{id}")));
            var mh = Singleton<MapHandler>.Instance;
            d.Note("this level: " + string.Join(", ", mh.biomes));
            int segs = mh.segments.Length;
            // This mask is used for the ground raycasts that place the eye-level shots.
            int m = LayerMask.GetMask("Terrain", "Map", "Default");
            for (int i = 0; i < segs && i < 5; i++)
            {
                var seg = (Segment)i;
                if (i > 0)
                {
                    MapHandler.JumpToSegment(seg);
                    yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == seg, 30f, $"segment {seg}");
                }
                // Segment 0 is not jumped to but still gets this nine-second real-time settle
                // before its shots.
                yield return new WaitForSecondsRealtime(9f);
                // Falls back to the segment's enum name when the biome list is shorter than the
                // segment index.
                string biome = mh.biomes.Count > i ? mh.biomes[i].ToString() : seg.ToString();
                string tag = $"v{i}_{biome}";
                // Where the climb actually starts.
                Vector3 a = i == 0 ? Character.localCharacter.Center : mh.segments[i - 1].segmentCampfire.transform.position;
                // With no campfire, the target is a point 150 up and 300 along world z from the
                // start.
                Vector3 b = mh.segments[i].segmentCampfire != null ? mh.segments[i].segmentCampfire.transform.position : a + new Vector3(0, 150, 300);
                Vector3 along = b - a;
                // flat is the horizontal heading of the climb. side is its horizontal right-hand
                // perpendicular. If start and target share x and z, both come out as zero vectors.
                Vector3 flat = new Vector3(along.x, 0, along.z).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, flat);
                d.Note($"{tag}: campfire {a} -> next {b}");
                // The first thing you see when you get there.
                var player = Character.localCharacter;
                // Screen is yielded, so the tour waits for this capture before continuing.
                yield return Shots.Screen($"{tag}_0_player", player.Head, player.Head + flat * 10 + Vector3.up * 2);
                // k from 1 to 3 gives points at 25, 50 and 75 percent of the way.
                for (int k = 1; k <= 3; k++)
                {
                    Vector3 c = Vector3.Lerp(a, b, k / 4f);
                    for (int lat = 0; lat < 2; lat++)
                    {
                        // Casts down from 200 above a point 12 units to the left (lat 0) or right
                        // (lat 1) of the line. A miss within 500 units simply drops those shots.
                        if (!Physics.Raycast(c + side * (lat == 0 ? -12f : 12f) + Vector3.up * 200f, Vector3.down, out var h, 500f, m, QueryTriggerInteraction.Ignore)) continue;
                        Vector3 eye = h.point + Vector3.up * 1.7f;
                        Shots.Take($"{tag}_{k}{(lat == 0 ? "a" : "b")}_ground", eye, eye + flat * 20 + Vector3.up * 4);
                        // Only the left-hand spot gets the extra close shot of the ground 3 units
                        // ahead.
                        if (lat == 0) Shots.Take($"{tag}_{k}c_detail", eye + Vector3.up * 0.5f, h.point + flat * 3);
                    }
                }
                // Over the section, from the side and from above, where the way is the whole shape.
                var mid = Vector3.Lerp(a, b, 0.5f);
                // The span has a floor of 150 so short sections still get a wide view. With a
                // 100-unit section, the side camera sits 135 out and 45 up from the midpoint.
                float span = Mathf.Max(along.magnitude, 150f);
                Shots.Take($"{tag}_5_over_side", mid + side * span * 0.9f + Vector3.up * span * 0.3f, mid);
                Shots.Take($"{tag}_6_over_start", a - flat * 40 + Vector3.up * 40, mid + Vector3.up * 20);
                Shots.Take($"{tag}_7_over_top", mid + Vector3.up * span * 1.4f - flat * span * 0.3f, mid);

                yield return null;
                var s = SanctuaryRuntime.Current;
                // The slot segment is compared by its integer value with the loop index.
                if (s != null && (int)SanctuaryRuntime.SlotSegment == i)
                {
                    var tr = s.Frame.ToWorld(s.Layout.EndPoint);
                    var toward = s.Frame.Rotation * Vector3.forward;
                    Shots.Take($"{tag}_s1_summit_front", tr - toward * 95 + Vector3.up * 5, tr + Vector3.up * 8);
                    Shots.Take($"{tag}_s2_summit_side", tr - toward * 40 + s.Frame.Rotation * Vector3.right * 80 + Vector3.up * 25, tr);
                    Shots.Take($"{tag}_s3_summit_top", tr - toward * 30 + Vector3.up * 70, tr + toward * 10);
                    if (s.Layout.Pool != null)
                    {
                        var c = s.Frame.ToWorld(s.Layout.Pool.Center);
                        Shots.Take($"{tag}_w1_pool", s.Frame.ToWorld(s.Layout.Pool.Near) + Vector3.up * 1.8f, c);
                        // The close pool camera is 3 units from the centre on the side toward
                        // Near, at 1.2 up.
                        Shots.Take($"{tag}_w2_pool_close", c + ((s.Frame.ToWorld(s.Layout.Pool.Near) - c).normalized * 3) + Vector3.up * 1.2f, c);
                    }
                    int t = 0;
                    // Only props whose model starts with either prefix are shot; t numbers them in
                    // prop order for the file names.
                    foreach (var p in s.Layout.Props)
                        if (p.Model.StartsWith("sakura_ancient") || p.Model.StartsWith("sakura_shidare"))
                        {
                            var w = s.Frame.ToWorld(p.Pos);
                            // out2 is the horizontal direction from the tree toward the layout's
                            // start point, so cameras stand on the approach side.
                            var out2 = (s.Frame.ToWorld(s.Layout.StartPoint) - w); out2.y = 0; out2 = out2.normalized;
                            bool ancient = p.Model.Contains("ancient");
                            // Ancient trees are shot from 34 out and 8 up; shidare trees from 18
                            // out and 4 up.
                            Shots.Take($"{tag}_h{t}_{(ancient ? "ancient" : "shidare")}_near", w + out2 * (ancient ? 34 : 18) + Vector3.up * (ancient ? 8 : 4), w + Vector3.up * (ancient ? 12 : 5));
                            Shots.Take($"{tag}_h{t}_{(ancient ? "ancient" : "shidare")}_far", w + out2 * 90 + Vector3.up * 35, w + Vector3.up * 10);
                            t++;
                        }
                }
            }
        }
    }
}

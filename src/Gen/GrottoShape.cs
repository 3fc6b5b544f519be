/*
 * Holds a fixed cave layout in the grotto's local frame as static data: ellipsoidal rooms,
 * polyline tunnels and named feature points. ShellTop gives the height of the outer shell roof
 * over any ground point, taken across the union of all room and tunnel shells. Bounds samples
 * ShellTop on a grid to find the shell's footprint. Json writes the room and tunnel geometry, plus
 * many of the feature points, as JSON text. The methods shown only read the static arrays, so they
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// 洞窟の形: 楕円体の部屋と折れ線の廊、その殻の上面と各地物の座標。
    public static class GrottoShape
    {
        /// <summary>
        /// Added to room radii, to tunnel half-widths and to the roof height, so the shell
        /// surrounds the hollow interior.
        /// </summary>
        public const float Wall = 2.5f;       // 壁厚
        /// <summary>
        /// The shell's lower surface reaches this far below the room or tunnel base height.
        /// </summary>
        public const float Skirt = 3.5f;      // 壁が地面に潜る深さ
        public const float IslandRadius = 2.2f;   // 池の中央の島の半径
        public const float LakeOuter = 6.0f;  // 池の外縁半径
        public const float LakeDepth = 0.9f;  // 池の深さ
        public const float MeanieCushion = 0.99f;
        public const float ChimneyR = 2.1f;   // 立坑の開口半径
        public const float ShaftFrom = 6.5f;
        public const float ShaftTop = 15.0f;
        public const float ShaftSeal = 10.5f;
        public const float BeamLength = 11.0f;   // 光柱の全長

        /// <summary>
        /// 部屋と廊の殻の上面包絡(頂面高)。殻の外では NaN。
        /// </summary>
        public static float ShellTop(float x, float z)
        {
            // NaN means no shell found yet. The first hit replaces it and later hits keep the
            // maximum, so overlapping shells yield their upper envelope.
            float top = float.NaN;
            foreach (Room r in Rooms)
            {
                // Normalised against the ellipse grown by Wall, so the point is inside the shell
                // footprint exactly when ex² + ez² < 1.
                float ex = (x - r.Center.x) / (r.RX + Wall), ez = (z - r.Center.z) / (r.RZ + Wall);
                float f = 1f - ex * ex - ez * ez;
                if (f <= 0f) continue;
                // The roof is the top half of an ellipsoid spanning from y - Skirt up to y + H +
                // Wall. For the hall, shift = 6.5 and h = 10, so the roof is 17.3 at the centre
                // and falls to 7.3 at the rim.
                float shift = (r.H + Wall - Skirt) * 0.5f, h = (r.H + Wall + Skirt) * 0.5f;
                float t = r.Center.y + shift + h * Mathf.Sqrt(f);
                top = float.IsNaN(top) ? t : Math.Max(top, t);
            }
            foreach (Tunnel t2 in Tunnels)
            {
                for (int i = 0; i + 1 < t2.Points.Length; i++)
                {
                    Vector3 a = t2.Points[i], b = t2.Points[i + 1];
                    Vector2 seg = new Vector2(b.x - a.x, b.z - a.z);
                    // Projects the point onto the segment in the XZ plane and clamps it to the
                    // segment's ends. The 0.0001 floor keeps a zero-length segment from dividing
                    // by zero.
                    float u = Mathf.Clamp01(Vector2.Dot(new Vector2(x - a.x, z - a.z), seg) / Mathf.Max(0.0001f, seg.sqrMagnitude));
                    float d = Vector2.Distance(new Vector2(a.x, a.z) + seg * u, new Vector2(x, z));
                    float rr = t2.Width * 0.5f + Wall;
                    if (d >= rr) continue;
                    float shift = (t2.H + Wall - Skirt) * 0.5f, h = (t2.H + Wall + Skirt) * 0.5f;
                    // Tunnel base height is interpolated along the segment. For entrance (rr 4.8,
                    // shift 1.75, h 5.25), a point on the first segment's centreline gets 0 + 1.75
                    // + 5.25 = 7.0.
                    float y = Mathf.Lerp(a.y, b.y, u) + shift + h * Mathf.Sqrt(1f - (d / rr) * (d / rr));
                    top = float.IsNaN(top) ? y : Math.Max(top, y);
                }
            }
            // 入口より手前(z < -0.6)には殻を置かない
            if (z < -0.6f)
                return float.NaN;
            return top;
        }

        public static Rect Bounds()
        {
            // ShellTop が値を持つ範囲の外接矩形
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            // Samples a 121 x 131 grid at 0.5 spacing. The rectangle therefore only covers sampled
            // points and can undershoot the true edge by up to 0.5.
            for (float x = -30; x <= 30; x += 0.5f)
                for (float z = -5; z <= 60; z += 0.5f)
                    if (!float.IsNaN(ShellTop(x, z)))
                    {
                        x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                        z0 = Math.Min(z0, z); z1 = Math.Max(z1, z);
                    }
            return Rect.MinMaxRect(x0, z0, x1, z1);
        }

        public static string Json()
        {
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale
            // is.
            CultureInfo ci = CultureInfo.InvariantCulture;
            // "0.###" drops trailing zeros and rounds to at most three decimals, e.g. 0.8f prints
            // as 0.8.
            string V(Vector3 v) => string.Format(ci, "[{0:0.###},{1:0.###},{2:0.###}]", v.x, v.y, v.z);
            string VR((Vector3 pos, float r) m) => string.Format(ci, "[{0:0.###},{1:0.###},{2:0.###},{3:0.###}]", m.pos.x, m.pos.y, m.pos.z, m.r);
            string List(Vector3[] pts) => string.Join(",", Array.ConvertAll(pts, p => V(p)));

            StringBuilder sb = new StringBuilder("{\n");
            // Doubled braces in these format strings are literal JSON braces, not placeholders.
            sb.Append(string.Format(ci, "\"wall\": {0}, \"skirt\": {1},\n\"rooms\": [\n", Wall, Skirt));
            for (int i = 0; i < Rooms.Length; i++)
            {
                Room r = Rooms[i];
                // The comma is added only when another room follows, so the array has no trailing
                // comma.
                sb.Append(string.Format(ci, "  {{\"name\": \"{0}\", \"center\": {1}, \"rx\": {2}, \"rz\": {3}, \"h\": {4}}}{5}\n",
                    r.Name, V(r.Center), r.RX, r.RZ, r.H, i + 1 < Rooms.Length ? "," : ""));
            }
            sb.Append("],\n\"tunnels\": [\n");
            for (int i = 0; i < Tunnels.Length; i++)
            {
                Tunnel t = Tunnels[i];
                sb.Append(string.Format(ci, "  {{\"name\": \"{0}\", \"width\": {1}, \"h\": {2}, \"points\": [{3}]}}{4}\n",
                    t.Name, t.Width, t.H, List(t.Points), i + 1 < Tunnels.Length ? "," : ""));
            }
            sb.Append("],\n");
            sb.Append("\"torii\": " + V(Torii) + ", \"lanterns\": [" + List(Lanterns) + "],\n");
            // SpringRadius uses the default float formatting instead of the three-decimal pattern.
            sb.Append("\"spring\": " + V(Spring) + ", \"spring_radius\": " + SpringRadius.ToString(ci) + ", \"spring_drink\": " + V(SpringDrink) + ", \"shrine\": " + V(Shrine) + ",\n");
            sb.Append("\"tainai_reward\": " + V(TainaiReward) + ", \"upper_loot\": " + V(UpperLoot) + ", \"vine_wall\": " + V(VineWall) + ", \"spore_mushroom\": " + V(SporeMushroom) + ",\n");
            sb.Append("\"shiitake\": [" + List(Shiitake) + "], \"light_shaft\": " + V(LightShaft) + ", \"waterfall_top\": " + V(WaterfallTop) + ",\n");
            // Only tree positions are written; the radius half of each tuple is left out.
            sb.Append("\"mushroom_trees\": [" + string.Join(",", Array.ConvertAll(MushroomTrees, m => V(m.pos))) + "], \"glow_mushrooms\": [" + List(GlowMushrooms) + "],\n");
            sb.Append(string.Format(ci, "\"lake\": {0}, \"island_radius\": {1}, \"lake_outer\": {2}, \"lake_depth\": {3}, \"treasure\": {4}, \"lake_shore\": {5},\n",
                V(Lake), IslandRadius, LakeOuter, LakeDepth, V(Treasure), V(LakeShore)));
            // Each glow shroom is written as a four-element array: x, y, z, then radius.
            sb.Append("\"glow_shrooms\": [" + string.Join(",", Array.ConvertAll(GlowShrooms, m => VR(m))) + "],\n");
            sb.Append(string.Format(ci, "\"chimney\": {0}, \"chimney_r\": {1}, \"shaft_from\": {2}, \"shaft_top\": {3},\n",
                V(Chimney), ChimneyR, ShaftFrom, ShaftTop));
            sb.Append("\"tsuchinoko_perch\": " + V(TsuchinokoPerch) + ", \"tsuchinoko_flee\": [" + List(TsuchinokoFlee) + "]\n}\n");
            return sb.ToString();
        }

        // 部屋: (中心x,y,z, 半径x,半径z, 内高)
        public sealed class Room
        {
            /// <summary>
            /// RX and RZ are interior half-extents on x and z, and H is interior height above
            /// Center.y; ShellTop adds Wall to each.
            /// </summary>
            public string Name; public Vector3 Center; public float RX, RZ, H;
            public Room(string name, float x, float y, float z, float rx, float rz, float h)
            { Name = name; Center = new Vector3(x, y, z); RX = rx; RZ = rz; H = h; }
        }

        // 廊: 折れ線 + 幅 + 内高
        public sealed class Tunnel
        {
            public string Name; public Vector3[] Points; public float Width; public float H;
            /// <summary>
            /// The point array is kept as given. ShellTop needs at least two points to form a
            /// segment, so a shorter polyline adds no shell.
            /// </summary>
            public Tunnel(string name, float width, float h, params Vector3[] pts)
            { Name = name; Width = width; H = h; Points = pts; }
        }

        /// <summary>
        /// Most rooms sit at base y 0.8, the height of most feature points. Upper is raised to 5.6
        /// and lake is lowered to -2.2.
        /// </summary>
        public static readonly Room[] Rooms =
        {
            new Room("hall", 0f, 0.8f, 18f, 12f, 10f, 14f),
            new Room("upper", -8f, 5.6f, 25.5f, 4.2f, 3.2f, 4.5f),
            new Room("spring", 9.5f, 0.8f, 27f, 7f, 5.5f, 12f),
            new Room("roots", -19.2f, 0.8f, 24.5f, 4.4f, 4f, 7f),
            new Room("kinoko", 17.8f, 0.8f, 10f, 5.8f, 5.2f, 9f),
            new Room("lake", -3f, -2.2f, 38.5f, 8.8f, 6.6f, 10f),
        };

        /// <summary>
        /// Entrance starts at z -0.5, just inside ShellTop's z &lt; -0.6 cut-off, and climbs from 0
        /// to the hall's 0.8. To_lake descends to -2.2 to meet the lake room.
        /// </summary>
        public static readonly Tunnel[] Tunnels =
        {
            new Tunnel("entrance", 4.6f, 4.5f,
                new Vector3(0f, 0f, -0.5f), new Vector3(0f, 0f, 3.5f), new Vector3(0f, 0.8f, 8.5f)),
            new Tunnel("tainai", 2.5f, 3f,
                new Vector3(-10.8f, 0.8f, 15f), new Vector3(-14.5f, 0.8f, 13f), new Vector3(-17.5f, 0.8f, 15f),
                new Vector3(-18.6f, 0.8f, 18.5f), new Vector3(-18.8f, 0.8f, 21f)),
            new Tunnel("to_kinoko", 3.2f, 4f,
                new Vector3(11.2f, 0.8f, 13.2f), new Vector3(12.8f, 0.8f, 11.8f), new Vector3(13.6f, 0.8f, 11.2f)),
            new Tunnel("to_lake", 3.4f, 4.2f,
                new Vector3(-1.5f, 0.8f, 27.2f), new Vector3(-2f, 0.6f, 30f), new Vector3(-2.5f, -0.8f, 32.5f), new Vector3(-3f, -2.2f, 34.5f)),
        };

        /// <summary>
        /// The torii and lanterns lie at z &lt; -0.6 with y 0, outside the shell in front of the
        /// entrance.
        /// </summary>
        public static readonly Vector3 Torii = new Vector3(0f, 0f, -3.2f);
        public static readonly Vector3[] Lanterns =
        {
            new Vector3(-2.6f, 0f, -2.2f),
            new Vector3(2.6f, 0f, -2.2f),
        };
        public static readonly Vector3 Spring = new Vector3(7.5f, 0.8f, 28f);
        public static readonly float SpringRadius = 2.8f;
        public static readonly Vector3 SpringDrink = new Vector3(5.3f, 0.8f, 25.6f);
        public static readonly Vector3 Shrine = new Vector3(14f, 0.8f, 26.5f);
        public static readonly Vector3 WaterfallTop = new Vector3(7.5f, 10.5f, 31.6f);
        public static readonly Vector3 TainaiReward = new Vector3(-19.6f, 0.8f, 26f);
        /// <summary>
        /// Offset 0.5 along z from the lake room centre. Treasure is 0.7 from it, inside
        /// IslandRadius 2.2, and LakeShore is 5.5 away, inside LakeOuter 6.0.
        /// </summary>
        public static readonly Vector3 Lake = new Vector3(-3f, -2.2f, 39f);
        public static readonly Vector3 Treasure = new Vector3(-3f, -2.2f, 39.7f);
        public static readonly Vector3 LakeShore = new Vector3(-3f, -2.2f, 33.5f);

        /// <summary>
        /// The radius is the second tuple element; all seven sit at y 0.8 around the kinoko room.
        /// </summary>
        public static readonly (Vector3 pos, float r)[] GlowShrooms =
        {
            (new Vector3(16.6f, 0.8f, 7.6f), 4.2f),
            (new Vector3(20.6f, 0.8f, 9.2f), 5.5f),
            (new Vector3(18.8f, 0.8f, 13.2f), 3.4f),
            (new Vector3(15.6f, 0.8f, 12.4f), 2.6f),
            (new Vector3(21.6f, 0.8f, 12.6f), 2.2f),
            (new Vector3(18.2f, 0.8f, 6f), 1.8f),
            (new Vector3(14.9f, 0.8f, 9.2f), 1.5f),
        };

        public static readonly Vector3 UpperLoot = new Vector3(-9f, 5.6f, 26.8f);
        public static readonly Vector3 StatueAt = new Vector3(3.2f, 0.8f, 11.6f);
        public static readonly Vector3 Meanie = new Vector3(10.6f, 0.8f, 30.8f);
        /// <summary>
        /// Same position as the second entry of GlowShrooms.
        /// </summary>
        public static readonly Vector3 Chimney = new Vector3(20.6f, 0.8f, 9.2f);
        public static readonly Vector3 VineWall = new Vector3(-8f, 0.8f, 21.6f);
        public static readonly Vector3 SporeMushroom = new Vector3(5.2f, 0.8f, 15f);
        public static readonly Vector3[] Shiitake =
        {
            new Vector3(-6f, 0.8f, 11.5f),
            new Vector3(4.4f, 0.8f, 24.4f),
        };

        /// <summary>
        /// The perch and flee points all use y 5.6, the upper room's base height.
        /// </summary>
        public static readonly Vector3 TsuchinokoPerch = new Vector3(-7f, 5.6f, 27f);

        public static readonly (Vector3 pos, float radius)[] MushroomTrees =
        {
            (new Vector3(-7.5f, 0.8f, 13.5f), 4.6f),
            (new Vector3(7f, 0.8f, 11.5f), 2.2f),
            (new Vector3(-3.5f, 0.8f, 20.5f), 5.2f),
            (new Vector3(11.5f, 0.8f, 19.5f), 3f),
            (new Vector3(-10.2f, 0.8f, 18.8f), 2f),
        };

        public static readonly (Vector3 pos, float r)[] RootsShrooms =
        {
            (new Vector3(-3.5f, 0.8f, 10.5f), 1.8f),
            (new Vector3(2.5f, 0.8f, 20f), 2.4f),
        };

        public static readonly Vector3[] GlowMushrooms =
        {
            new Vector3(-9.5f, 0.8f, 14.5f),
            new Vector3(9.8f, 0.8f, 15f),
            new Vector3(3.6f, 0.8f, 27.6f),
        };

        public static readonly Vector3[] TsuchinokoFlee =
        {
            new Vector3(-10.5f, 5.6f, 25f),
            new Vector3(-6.5f, 5.6f, 24.2f),
            new Vector3(-9.5f, 5.6f, 27.8f),
        };

        public static readonly Vector3 LightShaft = new Vector3(5.5f, 0.8f, 22.5f);
        /// <summary>
        /// Close to unit length: the squared components sum to about 0.999.
        /// </summary>
        public static readonly Vector3 BeamDir = new Vector3(0.139f, 0.968f, 0.206f);
        /// <summary>
        /// Directly above the hall room's x/z centre, at height 4.
        /// </summary>
        public static readonly Vector3 HallMid = new Vector3(0, 4f, 18f);
    }
}

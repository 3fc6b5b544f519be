/*
 * Crops two-triangle face cards down to the opaque part of their atlas cell. Cells decodes an
 * embedded atlas once, measures a padded opaque box in each quarter and caches the result per
 * atlas name. Crop walks a mesh's index list six indices at a time and keeps only quads whose UVs
 * span exactly one quarter of the 2x2 grid and lie on one flat affine mapping. It then moves their
 * UVs and positions together onto that box. AtlasFor turns a slot name into the atlas name these
 * expect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SakuraSanctuary.Core;

// Each atlas holds four cells in a 2x2 grid. Face cards whose UVs cover exactly one cell are
// shrunk, in both position and UV, to the opaque area of that cell so less transparency is drawn.
public static class CardCrop
{
    /// <summary>
    /// Per atlas, four opaque boxes as fractions of a cell, indexed x + 2*y from the bottom-left,
    /// or null once loading has failed.
    /// </summary>
    static readonly Dictionary<string, Rect[]> _cells = new Dictionary<string, Rect[]>();
    /// <summary>
    /// Cards counts every six-index group examined, cropped or not; Cropped counts only the groups
    /// that were remapped.
    /// </summary>
    public static int Cards, Cropped;

    public static string AtlasFor(string slot) => slot switch
    {
        "blossom" => "blossom_atlas",
        "leaf_bamboo" => "bamboo_leaves",
        "leaf_fern" => "fern_fronds",
        "leaf_susuki" => "susuki_grass",
        _ => null,
    };

    static Rect[] Cells(string atlas)
    {
        if (_cells.TryGetValue(atlas, out var cached)) return cached;
        // Caching null first means a failed load is never retried: later calls get that null
        // straight from TryGetValue.
        _cells[atlas] = null;
        var bytes = Embedded.Bytes("tex." + atlas);
        if (bytes == null) return null;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(tex, bytes, false)) return null;
            int W = tex.width, H = tex.height;
            // Integer halves, so an odd-sized atlas leaves its last column or row out of every
            // cell.
            int cw = W / 2, ch = H / 2;
            var px = tex.GetPixels32();
            var result = new Rect[4];
            for (int c = 0; c < 4; c++)
            {
                // Cell 0 is bottom-left and cell 3 top-right, since GetPixels32 starts at the
                // bottom row; this matches UV space and the gx + 2*gy lookup in Crop.
                int x0 = (c % 2) * cw, y0 = (c / 2) * ch;
                int minx = cw, maxx = -1, miny = ch, maxy = -1;
                for (int yy = 0; yy < ch; yy++)
                for (int xx = 0; xx < cw; xx++)
                    if (px[(y0 + yy) * W + x0 + xx].a > 40)
                    {
                        if (xx < minx) minx = xx;
                        if (xx > maxx) maxx = xx;
                        if (yy < miny) miny = yy;
                        if (yy > maxy) maxy = yy;
                    }
                // A single fully transparent cell, with no alpha above 40, rejects the whole
                // atlas.
                if (maxx < 0) return null;
                // Box edges become fractions of the cell, widened by 0.02 and clamped to 0..1:
                // with cw 256, opaque columns 64..191 give 0.23..0.77.
                float px0 = Mathf.Max(0f, (float)minx / cw - 0.02f), px1 = Mathf.Min(1f, (float)(maxx + 1) / cw + 0.02f);
                float py0 = Mathf.Max(0f, (float)miny / ch - 0.02f), py1 = Mathf.Min(1f, (float)(maxy + 1) / ch + 0.02f);
                result[c] = Rect.MinMaxRect(px0, py0, px1, py1);
            }
            _cells[atlas] = result;
            Plugin.Log.LogInfo($"card crop: {atlas} cells " + string.Join(" ", Array.ConvertAll(result,
                r => $"[{r.xMin:F2}-{r.xMax:F2} x {r.yMin:F2}-{r.yMax:F2}]")));
        }
        finally { UnityEngine.Object.Destroy(tex); }
        return _cells[atlas];
    }

    // Remaps one mesh whose triangle list may contain face cards. pos are local space.
    public static void Crop(string atlas, List<Vector3> pos, List<Vector2> uv, int[] idx)
    {
        var cells = Cells(atlas);
        if (cells == null) return;
        var quad = new List<int>(4);
        // Each card is taken to be two triangles in six consecutive indices; a tail shorter than
        // six is ignored.
        for (int t = 0; t + 5 < idx.Length; t += 6)
        {
            Cards++;
            quad.Clear();
            for (int k = 0; k < 6; k++) if (!quad.Contains(idx[t + k])) quad.Add(idx[t + k]);
            // Two triangles sharing one edge give exactly four distinct vertices; any other count
            // is not treated as a card.
            if (quad.Count != 4) continue;
            var min = uv[quad[0]]; var max = uv[quad[0]]; var cen = Vector2.zero;
            foreach (var i in quad) { min = Vector2.Min(min, uv[i]); max = Vector2.Max(max, uv[i]); cen += uv[i]; }
            cen /= 4f;
            // The UV box must be half the atlas wide and tall, within 0.01, which means it covers
            // exactly one cell.
            if (Mathf.Abs(max.x - min.x - 0.5f) > 0.01f || Mathf.Abs(max.y - min.y - 0.5f) > 0.01f) continue;
            int gx = Mathf.RoundToInt(min.x * 2), gy = Mathf.RoundToInt(min.y * 2);
            // Its min corner must also sit on the grid: min.x 0.5 gives gx 1, while min.x 0.3 is
            // rejected.
            if (gx < 0 || gx > 1 || gy < 0 || gy > 1 || Mathf.Abs(min.x - gx * 0.5f) > 0.01f || Mathf.Abs(min.y - gy * 0.5f) > 0.01f) continue;
            int a = quad[0], b = quad[1], c = quad[2];
            var o = pos[a];
            var eb = pos[b] - o; var ec = pos[c] - o;
            var uvA = uv[a]; var ub = uv[b] - uvA; var uc = uv[c] - uvA;
            float det = ub.x * uc.y - uc.x * ub.y;
            if (Mathf.Abs(det) < 1e-6f) continue;
            // pe and pf are the change in position per unit of u and v, solved from the two
            // triangle edges by Cramer's rule, so any UV maps back to a local position.
            var pe = (eb * uc.y - ec * ub.y) / det;
            var pf = (ec * ub.x - eb * uc.x) / det;
            var ud = uv[quad[3]] - uvA;
            // The fourth vertex must fit the same mapping within 0.01 units; otherwise the card is
            // not a flat parallelogram, and moving its corners would distort it.
            if ((o + pe * ud.x + pf * ud.y - pos[quad[3]]).sqrMagnitude > 1e-4f) continue;
            var cell = cells[gx + 2 * gy];
            // A cell spans 0.5 in UV, so the cell fractions are halved and offset from the cell's
            // corner: gx 1 with xMin 0.23 gives u0 0.615.
            float u0 = min.x + cell.xMin * 0.5f, u1 = min.x + cell.xMax * 0.5f;
            float v0 = min.y + cell.yMin * 0.5f, v1 = min.y + cell.yMax * 0.5f;
            foreach (var i in quad)
            {
                // Each corner keeps its side of the centroid, so flipped or rotated UVs stay
                // flipped or rotated.
                var target = new Vector2(uv[i].x < cen.x ? u0 : u1, uv[i].y < cen.y ? v0 : v1);
                // Positions follow the new UVs through the same mapping, so the texel size on the
                // card is unchanged.
                pos[i] = o + pe * (target.x - uvA.x) + pf * (target.y - uvA.y);
                uv[i] = target;
            }
            Cropped++;
        }
    }
}

using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Lists the loaded foliage, leaf, blossom and flower materials (name, shader, a few properties) to a file,
/// to pick one that matches the game's own foliage.
/// </summary>
public static class ShaderDump
{
    public static IEnumerator Run(AutoDriver d)
    {
        // Waits 3 s first so that materials still being loaded are included in the list.
        yield return new WaitForSecondsRealtime(3f);
        var sb = new StringBuilder();
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>().Where(m => m != null && m.shader != null)
                     .Where(m => m.shader.name.Contains("Foliage") || m.name.Contains("Leaf") || m.name.Contains("Leaves") ||
                                 m.name.Contains("Sakura_blossom") || m.name.Contains("Flower"))
                     .OrderBy(m => m.shader.name))
        {
            var sh = m.shader;
            sb.AppendLine($"{m.name,-40} shader {sh.name} passes {m.passCount} queue {m.renderQueue} keywords [{string.Join(" ", m.shaderKeywords)}]");
            foreach (var p in new[] { "_AlphaClip", "_Cutoff", "_VertexWindAmount", "_VertexAOAmount", "_Shape", "_Translucency", "_SSS", "_Shadow" })
            {
                // _Shape is a texture, so its name and width are printed; every other listed
                // property is read as a float.
                if (m.HasProperty(p)) sb.Append($"    {p}=" + (p == "_Shape" ? (m.GetTexture(p) != null ? $"{m.GetTexture(p).name} {m.GetTexture(p).width}" : "null") : m.GetFloat(p).ToString("F2")));
            }
            sb.AppendLine();
        }
        // The file is overwritten on each run.
        File.WriteAllText(Path.Combine(Shots.Folder, "shaderdump.txt"), sb.ToString());
        d.Note("shader dump written");
    }
}

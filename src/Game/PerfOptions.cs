/*
 * Reads named performance switches from a text file in the BepInEx config folder and caches them
 * until Reset. Names in DefaultOff are off unless an `on` line names them; every other name is on
 * unless an `off` line names it. Batch and Instancing check their switch before acting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// Test levers. `BepInEx/config/SakuraSanctuary.perf.txt`
    /// holds lines like `off instancing` or `on batching`.
    public static class PerfOptions
    {
        static HashSet<string> _off;
        static HashSet<string> _on;
        /// <summary>
        /// Each set loads on first use, and any read error leaves it empty. A line counts only if
        /// it is exactly two single-space-separated words, matched case-sensitively, so `off
        /// batching` with two spaces is ignored. A default-off name with both `on` and `off` lines
        /// ends up false.
        /// </summary>
        public static bool On(string name)
        {
            if (_on == null)
            {
                _on = new HashSet<string>();
                try
                {
                    var p = Path.Combine(Paths.ConfigPath, "SakuraSanctuary.perf.txt");
                    if (File.Exists(p))
                        foreach (var l in File.ReadAllLines(p))
                        {
                            var w = l.Trim().Split(' ');
                            if (w.Length == 2 && w[0] == "on") _on.Add(w[1]);
                        }
                }
                catch { }
            }
            // A default-off name without an `on` line returns before the off list is read.
            if (DefaultOff.Contains(name) && !_on.Contains(name)) return false;
            if (_off == null)
            {
                _off = new HashSet<string>();
                try
                {
                    var p = Path.Combine(Paths.ConfigPath, "SakuraSanctuary.perf.txt");
                    if (File.Exists(p))
                        foreach (var l in File.ReadAllLines(p))
                        {
                            var w = l.Trim().Split(' ');
                            if (w.Length == 2 && w[0] == "off") _off.Add(w[1]);
                        }
                }
                catch { }
            }
            return !_off.Contains(name);
        }

        /// <summary>
        /// The next query reads the file again.
        /// </summary>
        public static void Reset() { _off = null; _on = null; }

        static readonly HashSet<string> DefaultOff = new HashSet<string>
        {
            // Off unless switched on with an `on` line.
            "instancing", "batching", "particles",
        };

        // ------------------------------------------------------------- levers

        /// One draw for the static kit. Returns how many children were
        /// combined (0 if the switch is off).
        public static int Batch(GameObject root)
        {
            if (!On("batching")) return 0;
            var used = new List<GameObject>();
            foreach (Transform k in root.transform)
            {
                if (!k.gameObject.activeSelf) continue;
                if (k.GetComponentInChildren<KoiSwim>(true) != null) continue;
                if (k.GetComponentInChildren<ParticleSystem>(true) != null) continue;
                used.Add(k.gameObject);
            }
            if (used.Count == 0) return 0;
            // The kept children are combined with root as the static batch root.
            UnityEngine.StaticBatchingUtility.Combine(used.ToArray(), root);
            return used.Count;
        }

        /// <summary>
        /// Turns on GPU instancing for each non-null material; with the switch off, the materials
        /// are left as they are.
        /// </summary>
        public static void Instancing(IEnumerable<Material> mats)
        {
            if (!On("instancing")) return;
            foreach (var m in mats)
                if (m != null) m.enableInstancing = true;
        }
    }
}

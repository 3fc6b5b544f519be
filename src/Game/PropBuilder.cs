/*
 * Builds the furnishing props for a mountain layout. Template builds each model once into an
 * inactive object with its LOD renderers, an optional LODGroup and its colliders, and caches it by
 * model name. A model that cannot be found is stored as null and looked up again on the next call.
 * Build walks the layout's placements, drops some through Keep according to graphics quality,
 * instantiates the templates and attaches interactive behaviour. It then batches and merges the
 * placed props and appends summary lines to the report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Places the mountain's furnishings: build each model's template once, then instantiate it wherever the layout says, with its colliders and interactives, and batch the result.
    /// </summary>
    public static class PropBuilder
    {
        /// <summary>
        /// Keyed by model name. A template that has been destroyed compares equal to null in Unity,
        /// so Template rebuilds it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();

        /// <summary>
        /// Destroys every cached template and empties the cache, so the next Template call rebuilds
        /// each model from scratch.
        /// </summary>
        public static void ResetTemplates()
        {
            foreach (GameObject g in Templates.Values)
            {
                if (g != null) { UnityEngine.Object.Destroy(g); }
            }
            Templates.Clear();
        }

        /// <summary>Build (once, then cached) a model's inactive template — its LOD renderers, a LODGroup when needed, and its colliders — parented under <paramref name="holder"/>.</summary>
        public static GameObject Template(string model, MaterialLibrary mats, int layer, Transform holder)
        {
            GameObject t;
            if (Templates.TryGetValue(model, out t) && t != null)
            {
                return t;
            }
            SsmModel m = SsmModel.Get(model);
            if (m == null)
            {
                Templates[model] = null;
                return null;
            }
            // The template stays inactive, so it never renders. Instances copy that state, and
            // Build activates each one after setup.
            t = new GameObject("T_" + model) { layer = layer };
            t.SetActive(false);
            t.transform.SetParent(holder, false);
            List<LOD> lods = new List<LOD>();
            // View distance is clamped to 0.5..2 and then multiplied by the quality scale. At view
            // 1 on Medium the scale is 0.8, so a level switching at 0.1 screen height switches at
            // 0.125, and lower settings drop detail sooner.
            float viewScale = Mathf.Clamp(Plugin.ViewDistance.Value, 0.5f, 2f) * QualityLodScale();
            for (int q = 0; q < m.Lods.Count; q++)
            {
                SsmModel.Lod level = m.Lods[q];
                GameObject lg = new GameObject("LOD" + q) { layer = layer };
                lg.transform.SetParent(t.transform, false);
                MeshFilter mf = lg.AddComponent<MeshFilter>();
                mf.sharedMesh = level.Mesh;
                MeshRenderer mr = lg.AddComponent<MeshRenderer>();
                Material[] slotMats = new Material[level.Slots.Length];
                for (int s = 0; s < slotMats.Length; s++)
                {
                    slotMats[s] = mats.Get(level.Slots[s]);
                }
                mr.sharedMaterials = slotMats;
                // The last level of a model with more than two levels casts no shadow
                mr.shadowCastingMode = q == m.Lods.Count - 1 && m.Lods.Count > 2
                    ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                // On Low quality, blossom beyond LOD0 casts no shadow
                if (q >= 1 && Plugin.Graphics.Value == Plugin.Quality.Low && Array.IndexOf(level.Slots, "blossom") >= 0)
                {
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Switch heights scale with view distance and quality; the last level keeps a small floor
                float frac = q == m.Lods.Count - 1 ? Mathf.Max(0.002f, level.ScreenHeight / viewScale) : level.ScreenHeight / viewScale;
                lods.Add(new LOD(frac, new Renderer[] { mr }));
            }
            // A model with a single level at zero height gets no LODGroup and is always drawn.
            if (lods.Count > 1 || lods[0].screenRelativeTransitionHeight > 0f)
            {
                LODGroup group = t.AddComponent<LODGroup>();
                group.SetLODs(lods.ToArray());
                group.RecalculateBounds();
            }
            // Colliders
            int colIndex = 0;
            foreach (SsmModel.Shape sh in m.Colliders)
            {
                GameObject col = new GameObject("Col" + colIndex++) { layer = layer };
                col.transform.SetParent(t.transform, false);
                // An unknown shape kind leaves an empty child with no collider.
                switch (sh.Kind)
                {
                    case "mesh":
                        MeshCollider mc = col.AddComponent<MeshCollider>();
                        mc.sharedMesh = sh.Mesh;
                        break;
                    case "box":
                        col.transform.localRotation = sh.Rotation;
                        col.transform.localPosition = sh.Center;
                        BoxCollider bc = col.AddComponent<BoxCollider>();
                        bc.size = sh.Size;
                        break;
                    case "capsule":
                        CapsuleCollider cc = col.AddComponent<CapsuleCollider>();
                        // The capsule is centred between A and B, with its Y axis turned onto A→B,
                        // and its height is the segment plus both caps. A=(0,0,0), B=(0,2,0) and
                        // radius 0.5 give height 3 at local (0,1,0).
                        Vector3 axis = sh.B - sh.A;
                        col.transform.localPosition = (sh.A + sh.B) * 0.5f;
                        col.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);
                        cc.direction = 1;   // local Y
                        cc.radius = sh.Radius;
                        cc.height = axis.magnitude + 2f * sh.Radius;
                        break;
                }
            }
            Templates[model] = t;
            return t;
        }

        public static float QualityLodScale()
        {
            switch (Plugin.Graphics.Value)
            {
                case Plugin.Quality.Low: return 0.6f;
                case Plugin.Quality.Medium: return 0.8f;
                case Plugin.Quality.High: return 1f;
                default: return 1.3f;
            }
        }

        /// <summary>
        /// Thins optional props by quality using the placement index. Group 2 is kept whole on High
        /// and above, every second one is kept on Medium and none on Low. Other groups lose every
        /// third one on Low only; for example, index 9 in group 1 is dropped on Low.
        /// </summary>
        public static bool Keep(Placement p, int index)
        {
            if (p.Group == 0 || p.Collide)
            {
                return true;   // the silhouette is never thinned, nor is anything with collision (it would leave an invisible wall)
            }
            Plugin.Quality q = Plugin.Graphics.Value;
            if (p.Group == 2)
            {
                // Relies on the quality enum being ordered from low to high.
                return q >= Plugin.Quality.High || (q == Plugin.Quality.Medium && index % 2 == 0);
            }
            return q != Plugin.Quality.Low || index % 3 != 0;
        }

        /// <summary>Instantiate and batch the furnishings; returns how many were drawn. Also attaches the interactive behaviour to each.</summary>
        public static int Build(MountainLayout L, Transform parent, MaterialLibrary mats, int layer, List<string> report, List<GameObject> outLandmarks)
        {
            GameObject holder = new GameObject("Props") { layer = layer };
            holder.transform.SetParent(parent, false);
            // Templates sit under their own holder, apart from the placed props
            GameObject tholder = new GameObject("Templates");
            tholder.transform.SetParent(parent, false);
            // Counts unbuilt models by name, for the report.
            Dictionary<string, int> missing = new Dictionary<string, int>();
            int drawn = 0;
            int thinned = 0;
            int lodTris = 0;
            for (int q = 0; q < L.Props.Count; q++)
            {
                Placement p = L.Props[q];
                if (!Keep(p, q))
                {
                    thinned++;
                    continue;
                }
                GameObject t = Template(p.Model, mats, layer, tholder.transform);
                if (t == null)
                {
                    int c;
                    missing.TryGetValue(p.Model, out c);
                    missing[p.Model] = c + 1;
                    continue;
                }
                // The instance copies the inactive template, so its transform and colliders are
                // set before it is activated.
                GameObject g = UnityEngine.Object.Instantiate(t, holder.transform);
                g.name = p.Model;
                g.transform.localPosition = p.Pos;
                g.transform.localRotation = Quaternion.Euler(p.Tilt, p.Yaw, 0f);
                g.transform.localScale = Vector3.one * p.Scale;
                // Placements without collision lose every collider copied from the template.
                if (!p.Collide)
                {
                    foreach (Collider cl in g.GetComponentsInChildren<Collider>(true))
                    {
                        UnityEngine.Object.Destroy(cl);
                    }
                }
                g.SetActive(true);
                Interactives.Attach(g, p.Model, q);
                if (p.Group == 0)
                {
                    // Group 0 props are handed back as landmarks when a list is passed; a null
                    // list is allowed.
                    outLandmarks?.Add(g);
                }
                lodTris += SsmModel.Get(p.Model).Triangles;
                drawn++;
            }
            // Batch, then merge what static batching could not
            int sbCombined = PerfOptions.Batch(holder);
            ValueTuple<int, int, int> merged = PropMerger.Merge(holder.transform, layer);
            report.Add(string.Format("props: {0} placed ({1} thinned for {2}), lod0 tris {3:N0}, {4} static-batched, {5} merged ({6} renderers -> {7})", drawn, thinned, Plugin.Graphics.Value, lodTris, sbCombined, merged.Item1, merged.Item2, merged.Item3));
            // Lists each missing model with how many placements asked for it.
            if (missing.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("models not yet made: ");
                foreach (KeyValuePair<string, int> kv in missing)
                {
                    sb.Append(kv.Key).Append(" x").Append(kv.Value).Append(", ");
                }
                report.Add(sb.ToString());
            }
            // The count excludes both thinned placements and placements whose model was missing.
            return drawn;
        }
    }
}

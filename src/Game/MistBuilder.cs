/*
 * Builds particle mist around the layout: three large cloud volumes placed relative to the end
 * point, ground mist patches along the main and alternate routes, and strata at fixed fractions of
 * the end point's height where the terrain rises around them. Every volume uses WaterBuilder's
 * spray material, and nothing is built without it. Placement draws from an Rng keyed on the layout
 * seed and "mist". The draws depend on their order, so reordering the loops changes the mist for
 * the same seed. Volume turns each patch into one looping, prewarmed box emitter, and a summary
 * line is added to the report.
 */
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Mist for the mountain: a cloud band under the summit, ground mist in pockets along
    /// the routes, and mist strata hanging between the towers.
    /// </summary>
    public static class MistBuilder
    {
        /// <summary>Turns the mist strata off, for comparing.</summary>
        public static bool NoStrata;

        public static void Build(SakuraSanctuary.Gen.MountainLayout L, Transform root, int layer,
            System.Collections.Generic.List<string> report)
        {
            Material puff = WaterBuilder.SprayMaterial();
            // Without the material, only a report line is added and no Mist object is created.
            if (puff == null) { report.Add("mist: no particle material"); return; }
            GameObject mist = new GameObject("Mist") { layer = layer };
            mist.transform.SetParent(root, false);
            Vector3 ep = L.EndPoint;

            // 1. The cloud band: three big flat volumes below and around the summit.
            Volume(mist.transform, puff, layer, new Vector3(ep.x, ep.y - 42f, ep.z - 60f),
                new Vector3(190f, 14f, 90f), 230, new Vector2(14f, 26f), new Vector2(55f, 85f),
                new Color(0.98f, 0.95f, 0.97f, 0.7f), "cloud_band");
            // The ring sits 34 below the end point and 10 beyond it in z, wider but thinner than
            // the band below it.
            Volume(mist.transform, puff, layer, new Vector3(ep.x, ep.y - 34f, ep.z + 10f),
                new Vector3(220f, 12f, 80f), 90, new Vector2(14f, 24f), new Vector2(50f, 80f),
                new Color(0.98f, 0.96f, 0.98f, 0.6f), "cloud_ring");
            // The veil is the closest layer under the summit, only 5 tall and the most opaque at
            // 0.8 alpha.
            Volume(mist.transform, puff, layer, new Vector3(ep.x, ep.y - 9f, ep.z - 30f),
                new Vector3(110f, 5f, 40f), 70, new Vector2(14f, 24f), new Vector2(50f, 80f),
                new Color(0.98f, 0.96f, 0.98f, 0.8f), "cloud_veil");

            // 2. Ground mist along the routes; the misty theme gets more and denser patches.
            SakuraSanctuary.Core.Rng rng = SakuraSanctuary.Core.Rng.For(L.Seed, "mist");
            // The main route comes first, then the alternates, so main route points win the
            // spacing test and the patch cap.
            System.Collections.Generic.List<System.Collections.Generic.List<Vector3>> routeList =
                new System.Collections.Generic.List<System.Collections.Generic.List<Vector3>>();
            routeList.Add(L.RoutePath);
            routeList.AddRange(L.AltRoutes);
            System.Collections.Generic.List<Vector3> placed = new System.Collections.Generic.List<Vector3>();
            foreach (System.Collections.Generic.List<Vector3> path in routeList)
            {
                // Starts at index 8 and steps 7 on the misty theme, else 14; a 40 point path on
                // misty gives indices 8, 15, 22, 29 and 36.
                for (int i = 8; i < path.Count; i += L.Theme == "misty" ? 7 : 14)
                {
                    Vector3 p = path[i];
                    // Skips points near the start (z below 50) and within 45 of the end point's z.
                    if (p.z < 50f || p.z > ep.z - 45f) continue;
                    bool near = false;
                    // A point within 16 m (misty) or 30 m (otherwise) of an earlier pick is
                    // dropped; the thresholds are those distances squared.
                    foreach (Vector3 q in placed)
                        if ((q - p).sqrMagnitude < (L.Theme == "misty" ? 256f : 900f)) { near = true; break; }
                    if (near) continue;
                    // mostly where there is a pocket around the point
                    SakuraSanctuary.Gen.HeightGrid g = L.Terrain;
                    int pocket = 0;
                    // Samples 8 points on a 9 m circle and counts those whose ground is more than
                    // 1.5 above the route point.
                    for (int k = 0; k < 8; k++)
                    {
                        float ang = k * Mathf.PI / 4f;
                        float ox = p.x + Mathf.Cos(ang) * 9f, oz = p.z + Mathf.Sin(ang) * 9f;
                        if (g.Contains(ox, oz) && g.Sample(ox, oz) > p.y + 1.5f) pocket++;
                    }
                    // Three or more higher neighbours always place a patch; otherwise a random
                    // draw at 0.8 (misty) or 0.25 decides, and the draw is only made in that case.
                    if (pocket >= 3 || rng.Chance(L.Theme == "misty" ? 0.8f : 0.25f)) placed.Add(p);
                }
            }
            int n = 0;
            bool misty = L.Theme == "misty";
            foreach (Vector3 p in placed)
            {
                // Only the first 40 (misty) or 16 picks, in route order, become volumes.
                if (n >= (misty ? 40 : 16)) break;
                // misty: more, bigger and denser patches
                Volume(mist.transform, puff, layer, p + Vector3.up * 1.4f, new Vector3(26f, 2.5f, 26f),
                    misty ? 22 : 14, misty ? new Vector2(8f, 14f) : new Vector2(5f, 9f), new Vector2(30f, 45f),
                    new Color(0.95f, 0.95f, 0.98f, misty ? 0.75f : 0.45f), "ground_mist");
                n++;
            }

            // 3. Mist strata hanging between the towers, at fractions of the summit height.
            int strata = 0;
            foreach (float frac in NoStrata ? new float[0] : new float[] { 0.28f, 0.50f, 0.72f })
            {
                // Example: an end point height of 300 gives strata at 84, 150 and 216.
                float strataY = ep.y * frac;
                int count = 0;
                // Walks a 22 m grid over z from 60 to 70 short of the end point and x from -140 to
                // 170, stopping at 10 volumes per stratum.
                for (float z = 60f; z < ep.z - 70f && count < 10; z += 22f)
                    for (float x = -140f; x <= 170f && count < 10; x += 22f)
                    {
                        // jittered grid positions
                        float px = x + rng.Range(-8f, 8f), pz = z + rng.Range(-8f, 8f);
                        SakuraSanctuary.Gen.HeightGrid g = L.Terrain;
                        // The grid point must lie inside the terrain and at least 14 below the
                        // stratum, so the mist hangs clear of the ground.
                        if (!g.Contains(px, pz) || g.Sample(px, pz) > strataY - 14f) continue; // ground must sit well below this stratum
                        // towers around it rise above the stratum
                        int towers = 0;
                        // Samples 8 points on a 30 m circle, counting those whose ground rises
                        // more than 4 above the stratum.
                        for (int k = 0; k < 8; k++)
                        {
                            float ang = k * Mathf.PI / 4f;
                            float ox = px + Mathf.Cos(ang) * 30f, oz = pz + Mathf.Sin(ang) * 30f;
                            if (g.Contains(ox, oz) && g.Sample(ox, oz) > strataY + 4f) towers++;
                        }
                        // Needs at least two rising neighbours, then a 0.55 draw, which is made
                        // only when that test passes.
                        if (towers < 2 || !rng.Chance(0.55f)) continue;
                        Volume(mist.transform, puff, layer, new Vector3(px, strataY, pz), new Vector3(38f, 3.5f, 38f),
                            misty ? 22 : 16, new Vector2(13f, 22f), new Vector2(45f, 70f),
                            new Color(1f, 0.93f, 0.96f, misty ? 0.7f : 0.5f), "mist_stratum");
                        count++;
                        strata++;
                    }
            }
            report.Add($"mist: cloud band under the summit, {n} ground mist patches, {strata} mist strata between the towers");
        }

        /// <summary>A box of slow drifting vapor.</summary>
        private static void Volume(Transform parent, Material mat, int layer, Vector3 at, Vector3 size,
            int max, Vector2 sizeRange, Vector2 life, Color color, string name)
        {
            // The object is placed at the given point under the Mist parent, so all positions are
            // local to the root.
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so no particles come out before the modules are configured; Play
            // at the end starts it with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // Prewarm makes the volume start already filled instead of building up over a full
            // lifetime.
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeRange.x, sizeRange.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = color;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule em = ps.emission;
            // Rate is max divided by the mean lifetime, so the steady count is about max; for the
            // cloud band that is 230 / 70, about 3.3 per second.
            em.rateOverTime = max / ((life.x + life.y) * 0.5f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = size;
            // slow drift sideways
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            // Local-space drift with a slight bias toward positive x, nearly none vertically.
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.25f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha fades in over the first quarter of each life and out over the last, multiplied
            // with the start color's alpha so puffs never pop.
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
                { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Raises the on-screen size limit so large puffs near the camera are not shrunk.
            r.maxParticleSize = 3f;
            ps.Play();
        }
    }
}

/*
 * Builds the night atmosphere for a generated mountain layout under one "Atmosphere" object:
 * firefly swarms spaced along the route paths, steam emitters with warmth fields over the onsen
 * pool and vents, and spirit lights above the sacred tree, then adds a summary line to the report.
 * GlowMaterial finds one loaded source material, clones it and caches the clone statically.
 * Fireflies, spirit lights and FireflyMaterial all share that clone. Breeze turns network or local
 * time into a shared wind Level with one gust per 35-second window, and during a gust it emits
 * petals upwind of the main camera.
 */
using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SakuraSanctuary.Game;

/// <summary>
/// The night-time ideas: luminous fireflies over the lantern paths (vanilla's lunchbox-glow material), steam
/// over the rings and vents, and an invisible heat field so swimming in the onsen warms the hiker.
/// </summary>
public static class Atmosphere
{
    /// <summary>
    /// Cached clone from the first successful GlowMaterial lookup; while no matching source
    /// material is loaded it stays null, so every call searches again.
    /// </summary>
    private static Material? _glow;

    public static void Build(MountainLayout L, Transform root, int layer, List<string> report)
    {
        // Every effect is parented under this object with worldPositionStays false, so the
        // positions passed below are local to root.
        var go = new GameObject("Atmosphere") { layer = layer };
        go.transform.SetParent(root, false);
        var rng = Rng.For(L.Seed, "atmosphere");
        var flies = 0;
        var steam = 0;

        // Only these two themes get fireflies, and only if the glow material was found; otherwise
        // flies stays 0.
        if (L.Theme is "lanterns" or "misty")
        {
            var mat = GlowMaterial();
            if (mat != null)
            {
                var paths = new List<List<Vector3>> { L.RoutePath };
                paths.AddRange(L.AltRoutes);
                var spots = new List<Vector3>();
                // Samples path indices 5, 14, 23 and so on; a path with fewer than 6 points gives
                // no candidates.
                foreach (var path in paths)
                    for (var i = 5; i < path.Count; i += 9)
                    {
                        var p = path[i];
                        // Skips points near the start and the summit; with EndPoint.z of 300, only
                        // points with z from 40 through 270 are kept.
                        if (p.z < 40 || p.z > L.EndPoint.z - 30) continue;
                        var tooClose = false;
                        // Rejects a candidate within 20 units of an accepted spot by comparing
                        // squared distances against 400. A candidate that passes still has only a
                        // 70% chance, drawn from the seeded stream.
                        foreach (var s in spots)
                            if ((s - p).sqrMagnitude < 20f * 20f) { tooClose = true; break; }
                        if (!tooClose && rng.Chance(.7f)) spots.Add(p);
                    }
                foreach (var p in spots)
                {
                    // Caps the count at 30 swarms; the main route's spots come first, so alternate
                    // routes lose out once the cap is reached.
                    if (flies >= 30) break;
                    Fireflies(go.transform, mat, layer, p + Vector3.up * 1.5f);
                    flies++;
                }
            }
        }

        if (L.Onsen)
        {
            // Without the spray material, neither steam nor warmth is built, because Warmth is
            // only called inside this check.
            var spray = WaterBuilder.SprayMaterial();
            if (spray != null)
            {
                if (L.Pool != null)
                {
                    // The steam box is 1.6 times the half extents. A half width of 5 gives a box 8
                    // wide over a pool that is 10 wide, so the steam stays inside the rim.
                    Steam(go.transform, spray, layer, new Vector3(L.Pool.Center.x, L.Pool.Water + 0.3f, L.Pool.Center.z),
                        new Vector3(L.Pool.HalfWidth * 1.6f, 0.2f, L.Pool.HalfLength * 1.6f), 60);
                    // The warmth radius is the larger half extent, so it covers the pool's long
                    // axis.
                    Warmth(go.transform, new Vector3(L.Pool.Center.x, L.Pool.Water, L.Pool.Center.z), Mathf.Max(L.Pool.HalfWidth, L.Pool.HalfLength));
                    steam++;
                }
                foreach (var v in L.Vents)
                {
                    // Each vent gets a small steam box capped at 18 particles and a warmth field
                    // of radius 2.6, and each one adds to the steam count.
                    Steam(go.transform, spray, layer, v + Vector3.up * 0.2f,
                        new Vector3(.8f, 0.1f, .8f), 18);
                    Warmth(go.transform, v, 2.6f);
                    steam++;
                }
            }
        }

        // Placed 3 units above the tree for any theme; SpiritLights itself returns early when no
        // glow material exists.
        if (L.Goshinboku.HasValue) SpiritLights(go.transform, layer, L.Goshinboku.Value + Vector3.up * 3f);
        report.Add($"atmosphere: {flies} firefly swarms, {steam} steam sources{(L.Goshinboku.HasValue ? ", spirit lights at the sacred tree" : "")}");
    }

    private static void Warmth(Transform parent, Vector3 at, float radius)
    {
        var host = new GameObject("onsen_warmth");
        host.transform.SetParent(parent, false);
        host.transform.localPosition = at;
        // The host has no renderer; the only thing it carries is the OnsenWarmth component with
        // its radius.
        host.AddComponent<OnsenWarmth>().Radius = radius;
    }

    /// <summary>Hitodama — blue-green spirit flames drifting slowly around the sacred tree.</summary>
    public static void SpiritLights(Transform parent, int layer, Vector3 at)
    {
        var mat = GlowMaterial();
        if (mat == null) return;
        // The shared glow material is copied so that this blue tint leaves the fireflies' colour
        // unchanged; channels above 1 are HDR brightness.
        var colored = new Material(mat) { name = "Sakura_hitodama" };
        if (colored.HasProperty("_Color")) colored.SetColor("_Color", new Color(1.2f, 1.8f, 2.6f, 1f));
        var go = new GameObject("spirit_lights") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its modules are set, and Play at the end starts
        // it with the final settings.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.prewarm = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.05f, .15f);
        main.startSize = new ParticleSystem.MinMaxCurve(.18f, .32f);
        // At 2.4 per second and 5 to 9 seconds of life, about 12 to 22 would be alive; the cap
        // holds it at 18.
        main.maxParticles = 18;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var em = ps.emission;
        em.rateOverTime = 2.4f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 4.5f;
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(.08f, .22f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = .25f;
        noise.frequency = .3f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // Each light fades in to full at 30% of its life, dims to 0.7 by 70%, and is gone at the
        // end.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .3f), new GradientAlphaKey(.7f, .7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = colored;
        r.shadowCastingMode = ShadowCastingMode.Off;
        ps.Play();
    }

    /// <summary>The mod's own soft-dot material — public so the cloud layer can borrow it.</summary>
    public static Material? FireflyMaterial() => GlowMaterial();

    private static Material? GlowMaterial()
    {
        if (_glow != null) return _glow;
        // FindObjectsOfTypeAll also returns assets that are loaded but not in a scene. The first
        // named match that has a shader is cloned, so the source material is never edited.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null || m.name != "M_LunchboxGlow" || m.shader == null) continue;
            _glow = new Material(m) { name = "Sakura_firefly" };
            var dot = Embedded.Texture("soft", false, TextureWrapMode.Clamp);
            if (_glow.HasProperty("_Texture")) _glow.SetTexture("_Texture", dot);
            if (_glow.HasProperty("_Color")) _glow.SetColor("_Color", new Color(3.4f, 3.1f, 1.1f, 1f));
            return _glow;
        }
        // Null means the source isn't loaded yet; callers then build nothing, and the next call
        // tries again.
        return null;
    }

    private static void Fireflies(Transform parent, Material mat, int layer, Vector3 at)
    {
        var go = new GameObject("fireflies") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.prewarm = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 11f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.05f, .2f);
        main.startSize = new ParticleSystem.MinMaxCurve(.06f, .11f);
        main.startColor = new Color(1f, .95f, .6f, 1f);
        // At 2.6 per second with 6 to 11 seconds of life, up to about 29 would be alive; the cap
        // is 22.
        main.maxParticles = 22;
        // Local space keeps the swarm attached to its spot over the path.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var em = ps.emission;
        em.rateOverTime = 2.6f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(12f, 2.5f, 12f);
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = .35f;
        noise.frequency = .25f;
        noise.scrollSpeed = .2f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // The alpha keys blink each firefly three times, peaking at 15%, 50% and 85% of its life
        // with dips to 0.1 between.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(.1f, .35f),
                          new GradientAlphaKey(1f, .5f), new GradientAlphaKey(.1f, .7f), new GradientAlphaKey(1f, .85f),
                          new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
    }

    private static void Steam(Transform parent, Material mat, int layer, Vector3 at, Vector3 area, int max)
    {
        var go = new GameObject("steam") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.prewarm = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.3f, .8f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 4f);
        main.startColor = new Color(1f, 1f, 1f, .7f);
        main.maxParticles = max;
        // A small negative gravity makes the steam rise slowly, and world space leaves released
        // puffs where they were emitted.
        main.gravityModifier = -0.03f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        // The rate scales with max. For the pool, 60/7 is about 8.6 per second, which over 5 to 9
        // seconds of life would reach 43 to 77 particles, so the cap of 60 binds.
        em.rateOverTime = max / 7f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = area;
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Each puff grows from 0.6 to 1.8 times its start size over its life.
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, .6f, 1f, 1.8f));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .2f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = ShadowCastingMode.Off;
        ps.Play();
    }
}

/// <summary>
/// One scripted wind shared by the whole mountain: a gentle calm level with a periodic gust, and during a
/// gust a stream of sakura petals blown past the camera.
/// </summary>
public sealed class Breeze : MonoBehaviour
{
    /// <summary>Horizontal wind direction, mostly east.</summary>
    public static readonly Vector3 Direction = new(.94f, 0f, .34f);

    /// <summary>Wind rides off the room's network time in multiplayer, local time otherwise.</summary>
    private static double Now => Photon.Pun.PhotonNetwork.InRoom
        ? Photon.Pun.PhotonNetwork.Time
        : Time.timeAsDouble;

    /// <summary>
    /// One 7s gust in every 35s window, starting at an offset seeded by the window number so every machine
    /// agrees. Returns the progress through the gust (0 … 1), or -1 outside it.
    /// </summary>
    private static float Gust(double t, out int id)
    {
        // The index of the 35-second window; at t = 80, id is 2 and the window began at 70.
        id = (int)(t / 35.0);
        // The offset ranges from 0 to 22, so the 7-second gust always ends by second 29 of its
        // window.
        var start = new Rng((ulong)id * 2654435761UL + 17).Range(0f, 22f);
        // At t = 80 with a start of 5, u is 5 and the progress is 5/7, about 0.71.
        var u = (float)(t - id * 35.0) - start;
        return u is >= 0f and < 7f ? u / 7f : -1f;
    }

    /// <summary>
    /// The wind's strength right now: a slowly wavering calm, raised during a gust.
    /// </summary>
    public static float Level { get; private set; } = .3f;

    /// <summary>
    /// Set only when Start succeeds; Update and Blow check it for null.
    /// </summary>
    private ParticleSystem _stream = null!;

    private void Start()
    {
        var petals = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
        var mat    = WaterBuilder.SpriteMaterial("Sakura_breeze_petals", petals);
        // Returns before anything is created if either asset is missing, which leaves _stream
        // null.
        if (petals == null || mat == null) return;
        var go = new GameObject("breeze_petals");
        go.transform.SetParent(transform, false);
        _stream = go.AddComponent<ParticleSystem>();
        _stream.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _stream.main;
        main.loop = false;
        main.playOnAwake = false;
        main.maxParticles = 900;
        main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 7f);
        // Start speed is zero and emission is off; petals appear only through Emit in Blow and
        // move at 4 to 6.5 units per second along Direction from the velocity module.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(.08f, .14f);
        main.startRotation3D = true;
        main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .93f, .96f), new Color(1f, .76f, .86f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = .01f;
        var em = _stream.emission; em.enabled = false;
        var wind = _stream.velocityOverLifetime;
        wind.enabled = true;
        wind.space = ParticleSystemSimulationSpace.World;
        wind.x = new ParticleSystem.MinMaxCurve(Direction.x * 4f, Direction.x * 6.5f);
        wind.y = new ParticleSystem.MinMaxCurve(-.3f, .5f);
        wind.z = new ParticleSystem.MinMaxCurve(Direction.z * 4f, Direction.z * 6.5f);
        var noise = _stream.noise;
        noise.enabled = true; noise.strength = 1.1f; noise.frequency = .25f; noise.scrollSpeed = .4f;
        noise.quality = ParticleSystemNoiseQuality.Low;
        var rot = _stream.rotationOverLifetime;
        rot.enabled = true; rot.separateAxes = true;
        rot.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
        rot.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
        rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
        var col = _stream.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .1f), new GradientAlphaKey(1f, .8f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.mesh = PetalFall.PetalMesh();
        r.alignment = ParticleSystemRenderSpace.Local;
        r.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// The id of the last gust that got its opening burst; -1 until the first one.
    /// </summary>
    private int _lastGust = -1;

    private void Update()
    {
        var t   = Now;
        // Two slow sines keep the calm level within 0.17 to 0.43. A gust adds up to 0.45 at its
        // midpoint, where s is 0.5.
        var calm = .3f + .08f * Mathf.Sin((float)(t * .21)) + .05f * Mathf.Sin((float)(t * .077) + 1.3f);
        var s   = Gust(t, out var id);
        var gust = s < 0 ? 0f : Mathf.Sin(s * Mathf.PI);
        Level = calm + gust * .45f;
        // Level updates on every machine, but petals are only blown when this segment check
        // passes.
        if (!PetalStorm.OnOurSegment()) return;
        // One burst of 160 fires on the first frame inside each new gust.
        if (s >= 0 && id != _lastGust) { _lastGust = id; Blow(160); }
        // Through the first 70% of a gust (about 4.9 seconds), a 40-petal trickle fires with a
        // per-frame chance of deltaTime times 12. That is about 12 a second on average, or a 0.2
        // chance per frame at 60 fps.
        if (s >= 0 && s < .7f && _stream != null && Random.value < Time.deltaTime * 12f) Blow(40);
    }

    private void Blow(int n = 160)
    {
        var cam = Camera.main;
        // Nothing is emitted with no stream, no main camera, a density of zero, or the camera
        // inside the grotto.
        if (_stream == null || cam == null || Plugin.PetalDensity.Value <= 0 || GrottoBuilder.CameraInside()) return;
        // Up crossed with the wind gives a horizontal axis perpendicular to it, used to spread the
        // petals sideways.
        var across = Vector3.Cross(Vector3.up, Direction);
        var emit   = new ParticleSystem.EmitParams();
        // Density is clamped to 0 through 2; a density of 1.5 turns 160 into 240 petals.
        var count  = Mathf.RoundToInt(n * Mathf.Clamp(Plugin.PetalDensity.Value, 0f, 2f));
        for (var i = 0; i < count; i++)
        {
            // Petals spawn 10 to 18 units upwind of the camera, up to 14 to either side and from
            // 1.5 below to 5 above, so the wind carries them past the view.
            emit.position = cam.transform.position - Direction * Random.Range(10f, 18f)
                            + across * Random.Range(-14f, 14f)
                            + Vector3.up * Random.Range(-1.5f, 5f);
            _stream.Emit(emit, 1);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using SakuraSanctuary.Core;

namespace SakuraSanctuary.Game;

/// <summary>
/// Wind bells hung from a dimension's structures.
///
/// It reads <see cref="PetalStorm.Current"/> and does nothing of its own: the storm's
/// wind sets how far and how fast a bell swings and how often it rings.
///
/// Hang points are measured from the model's own vertex positions: for each lane near
/// the corners of the model's footprint, the lowest vertex above 1.9 m is the underside
/// a bell hangs from.
/// </summary>
public sealed class Furin : MonoBehaviour
{
    /// <summary>The structures that chimes hang under.</summary>
    public static readonly HashSet<string> Hosts =
        new HashSet<string> { "chaya", "shrine_small", "temple_gate", "senbon_torii" };
    /// <summary>
    /// Clears both the sixteen-bell count and the per-model cache, so bells and hang points are
    /// worked out afresh for each run.
    /// </summary>
    public static void NewRun(){_hung=0;HangPoints.Clear();}

    // Hang points are measured once per model and reused for every copy of it.
    private static readonly Dictionary<string, List<UnityEngine.Vector3>> HangPoints =
        new Dictionary<string, List<UnityEngine.Vector3>>();

    private static List<UnityEngine.Vector3> Points(GameObject go, string model)
    {
        if (HangPoints.TryGetValue(model, out List<UnityEngine.Vector3> cached)) return cached;
        List<UnityEngine.Vector3> result = new List<UnityEngine.Vector3>();
        // The list is cached before measuring, so a model with no positions stays cached as empty
        // and is never measured again.
        HangPoints[model] = result;
        UnityEngine.Vector3[] v = SsmModel.Get(model)?.Positions;
        if (v == null || v.Length == 0) return result;

        UnityEngine.Bounds b = new UnityEngine.Bounds(v[0], UnityEngine.Vector3.zero);
        foreach (UnityEngine.Vector3 p in v) b.Encapsulate(p);

        // The four corners of the footprint.
        (float, float)[] lanes =
        {
            (-1f,-1f),(1f,-1f),(-1f,1f),(1f,1f),
        };
        // Tried from the outside in; the first that finds an underside wins.
        float[] spread = { 0.8f, 0.6f };
        // The lanes are placed in the model's local space, so the results are local positions used
        // directly as the bell's localPosition.
        float centerZ = b.center.z;

        foreach ((float, float) corner in lanes)
        {
            float s = corner.Item1;
            float f = corner.Item2;
            foreach (float delta in spread)
            {
                UnityEngine.Vector2 lane = new UnityEngine.Vector2(
                    b.center.x + s * b.extents.x * delta,
                    centerZ + f * b.extents.z * delta);
                float top = float.MaxValue;
                for (int i = 0; i < v.Length; i++)
                {
                    // Vertices below 1.9 m are ignored, so walls and floors near the ground never
                    // count as an underside.
                    if (v[i].y < 1.9f) continue;
                    float dx = v[i].x - lane.x;
                    float dz = v[i].z - lane.y;
                    // Only vertices within 0.3 m horizontally of the lane count, and the lowest
                    // one wins. With extents.x 2 and delta 0.8, the lane sits 1.6 m from the
                    // centre.
                    if (dx * dx + dz * dz < 0.30f * 0.30f && v[i].y < top) top = v[i].y;
                }
                if (top < float.MaxValue)
                {
                    // The 0.02 m drop sets the point just under the surface; HangUnder lowers the
                    // bell another 0.12 m.
                    result.Add(new UnityEngine.Vector3(lane.x, top - 0.02f, lane.y));
                    // The outer spread wins when it finds an underside, so each corner gives at
                    // most one point and at most four per model.
                    break;
                }
            }
        }
        return result;
    }

    private static int _hung;

    /// <summary>A handful under one structure's underside, hanging in its lanes.</summary>
    public static void HangUnder(GameObject go, string model, int index,
        MaterialLibrary mats, int layer, Transform templates)
    {
        // At most sixteen bells in a run.
        if (_hung >= 16) return;
        // Only every third corridor piece and every second torii gets bells.
        bool corridor = model.StartsWith("temple_corridor");
        // The index filter applies before any lanes are measured, so skipped pieces still cost
        // nothing.
        if (corridor && (index % 3) != 0) return;
        if (model == "senbon_torii" && (index % 2) != 0) return;
        UnityEngine.GameObject template = PropBuilder.Template("furin", mats, layer, templates);
        if (template == null) return;
        List<UnityEngine.Vector3> lanes = Points(go, model);

        for (int i = 0; i < lanes.Count && _hung < 16; i++)
        {
            // Corridors and torii rows only hang bells in their lanes at z <= 0.
            if ((corridor || model == "senbon_torii") && lanes[i].z > 0f) continue;
            UnityEngine.GameObject hung = UnityEngine.Object.Instantiate(template, go.transform, false);
            // Colliders are removed so the hanging bells never block or catch players.
            foreach (Collider c in hung.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            hung.transform.localPosition = lanes[i] - new UnityEngine.Vector3(0f, 0.12f, 0f);
            // Each bell is turned 47° more than the one before, so neighbours do not face the same
            // way. Update keeps this yaw and changes only x and z.
            hung.transform.localRotation = UnityEngine.Quaternion.Euler(0f, i * 47f, 0f);
            hung.SetActive(true);
            Furin f = hung.AddComponent<Furin>();
            // Phase mixes the structure index with the lane index, so bells on the same or nearby
            // structures swing out of step.
            f._phase = index * 1.7f + i * 2.3f;
            _hung++;
        }
    }

    private AudioSource _audio;
    private float _phase;
    private float _nextRing;
    private bool _warned;

    private void Start()
    {
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.spatialBlend = 1f;
        _audio.maxDistance = 26f; _audio.minDistance = 2f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        GameSounds.Route(_audio, false);
        // % binds tighter than +, so this is 8 + (phase*3.1 % 30). The first ring comes between 8
        // and 38 s after start.
        _nextRing = Time.time + 8f + _phase * 3.1f % 30f;
    }

    private void Update()
    {
        PetalStorm p = PetalStorm.Current;
        float gust = p != null ? p.Wind : 0f;
        bool warning = p != null && p.Coming;
        // The bell swings wider and faster with the wind, and more so when a storm is coming.
        float amp = 4f + gust * 6f + (warning ? 14f : 0f);
        float freq = 1.3f + gust * 0.6f + (warning ? 2.2f : 0f);
        float ax = Mathf.Sin(Time.time * freq + _phase) * amp;
        float az = Mathf.Sin(Time.time * freq * 0.71f + _phase * 1.3f) * amp * 0.6f;
        transform.localRotation = Quaternion.Euler(ax, transform.localEulerAngles.y, az);

        // When a storm is first announced, ring soon, staggered by phase so the bells
        // do not all sound at the same moment.
        if (warning && !_warned)
        {
            _warned = true;
            // % binds before *, so the delay is the fractional part of phase times 0.6, which
            // comes to under 0.6 s.
            _nextRing = Time.time + _phase % 1f * 0.6f;
        }
        else if (!warning) _warned = false;

        if (Time.time < _nextRing || SanctuaryAudio.Furin == null) return;
        // The pitch is 0.94 plus up to 0.12, taken from the fraction of phase*7.3, so each bell
        // keeps a pitch of its own.
        _audio.pitch = 0.94f + _phase * 7.3f % 1f * 0.12f;
        GameSounds.OneShot(_audio, SanctuaryAudio.Furin,
            Plugin.AmbientVolume.Value * Plugin.TempleVolume.Value * (warning ? 0.45f : 0.22f));
        _nextRing = Time.time + (warning ? Random.Range(1.6f, 3f)
            : Random.Range(22f, 50f) / (1f + gust));
    }
}

using System.Collections;
using System.Collections.Generic;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// WORN bridges: each log takes only so many different climbers. Every climber who walks it reports once to
/// the host; when more have crossed than its capacity, the host tells everyone and the log gives way,
/// creaking first as a warning.
/// </summary>
public sealed class BridgeWear : MonoBehaviour
{
    private static readonly List<BridgeWear> All = new();
    private static readonly Dictionary<int, HashSet<int>> HostCounts = new();
    private static bool _registered;

    public int Id;
    public int Capacity;
    private Vector3 _a;
    private Vector3 _b;
    private bool _reported;
    private bool _broken;
    private float _nextCheck;
    private AudioSource? _creak;

    public void Init(int capacity, Vector3 fromLocal, Vector3 toLocal)
    {
        Capacity = capacity;
        _a = fromLocal;
        _b = toLocal;
        // The id is the list index, so every client must create bridges in the same order for ids
        // to match across machines.
        Id = All.Count;
        All.Add(this);
        Register();
    }

    public static void NewRun()
    {
        // Redundant with the Clear that follows, which empties the list either way.
        All.RemoveAll(b => b == null);
        All.Clear();
        HostCounts.Clear();
    }

    private static void Register()
    {
        // Handlers are registered once for the process; NewRun clears the state they read but not
        // the handlers.
        if (_registered) return;
        _registered = true;
        Net.On(Net.Msg.Stepped, (d, sender) =>
        {
            var id = (int)d[1];
            if (!HostCounts.TryGetValue(id, out var crossed)) HostCounts[id] = crossed = new HashSet<int>();
            // The set counts distinct senders, so repeated reports from one climber never add
            // wear.
            if (!crossed.Add(sender)) return;
            var bridge = id >= 0 && id < All.Count ? All[id] : null;
            if (bridge == null) return;
            // Breaks once distinct crossers exceed capacity; later crossers resend the break,
            // which Break ignores.
            if (crossed.Count > bridge.Capacity) Net.ToAll(new object[] { (byte)Net.Msg.Break, id });
        });
        Net.On(Net.Msg.Break, (d, sender) =>
        {
            var id = (int)d[1];
            if (id >= 0 && id < All.Count && All[id] != null) All[id].Break();
        });
    }

    private void Update()
    {
        // Checks at most four times a second and stops after this bridge has been reported or
        // broken; with the host's BridgeHazards off the bridge never wears.
        if (_broken || _reported || Time.time < _nextCheck || SanctuaryRuntime.Current?.Rules?.BridgeHazards == false) return;
        _nextCheck = Time.time + .25f;
        var me = Character.localCharacter;
        if (me == null || !me.data.isGrounded) return;
        var local = transform.InverseTransformPoint(me.Center);
        var axis  = _b - _a;
        // Projects the climber onto the log axis, clamped to its ends, to find the nearest point
        // on it.
        var t     = Mathf.Clamp01(Vector3.Dot(local - _a, axis) / axis.sqrMagnitude);
        var on    = _a + axis * t;
        // Within 1.2 units sideways, 3 vertically, and away from the last tenth at each end, so
        // stepping onto an end isn't counted.
        if (new Vector2(local.x - on.x, local.z - on.z).magnitude < 1.2f && Mathf.Abs(local.y - on.y) < 3f
            && t is > .1f and < .9f)
        {
            _reported = true;                 // reported once per bridge
            Creak(.6f);                       // the warning BEFORE the plank goes: hear it, turn back
            Net.ToHost(new object[] { (byte)Net.Msg.Stepped, Id });
        }
    }

    /// <summary>The wood under your feet — a loud-family clip in spatial 3D.</summary>
    private void Creak(float vol)
    {
        var clip = SanctuaryAudio.Creak;
        if (clip == null) return;
        if (_creak == null)
        {
            var host = new GameObject("creak_audio");
            host.transform.SetParent(transform, false);
            _creak = host.AddComponent<AudioSource>();
            _creak.spatialBlend = 1f;
            _creak.maxDistance = 40f;
            _creak.rolloffMode = AudioRolloffMode.Linear;
            GameSounds.Route(_creak, false);
        }
        _creak.transform.position = transform.TransformPoint((_a + _b) * .5f);
        if (Plugin.AmbientVolume.Value > .01f &&
            GameSounds.Play("SFXI Climb Rope Move 2", _creak.transform.position)) return;
        GameSounds.OneShot(_creak, clip, vol * .6f * Plugin.AmbientVolume.Value);
    }

    public void Break()
    {
        if (_broken) return;
        _broken = true;
        Creak(1f);
        StartCoroutine(Collapse());
    }

    private IEnumerator Collapse()
    {
        // Colliders go first so climbers drop through at once, while the mesh falls as a visual.
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;   // the plank is gone
        var mesh = transform.Find("mesh");
        float t  = 0;
        var start = mesh != null ? mesh.localPosition : Vector3.zero;
        while (t < 3f && mesh != null)
        {
            t += Time.deltaTime;
            // Half of 9.8 times t squared gives free-fall distance, about 44 units after 3
            // seconds.
            mesh.localPosition = start + Vector3.down * (4.9f * t * t);             // falling under gravity
            mesh.localRotation = Quaternion.Euler(t * 25f, 0f, t * 12f);
            yield return null;
        }
        if (mesh != null) mesh.gameObject.SetActive(false);                         // hidden, not destroyed
        Plugin.Log.LogInfo($"worn bridge {Id} broke");
    }
}

using System;
using System.Collections.Generic;
using Photon.Pun;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// Ambient critters: animals that wander their summit slice and run from anyone who walks
/// too close.
///
/// A critter's home is recorded as an offset from the summit anchor and re-projected through
/// the live Frame, so drift correction and the few metres of floating-origin settling move
/// them along with everything else. Position is not synced frame to frame - every client
/// derives it locally from the synced clock, and only startle events cross the wire.
/// </summary>
public sealed class Critter : MonoBehaviour
{
    public enum Kind
    {
        Takenoko,
    }

    public int Id;
    public Kind Type;

    SanctuaryState _s;
    Vector3 _home;
    Transform _body;
    readonly List<(Transform J, float Phase)> _legs = new();

    Vector3 _fleeDir;
    double _fleeStart = -1;
    float _alarmCooldown;
    bool _visible = true;
    AudioSource _audio;

    static readonly Dictionary<int, Critter> All = new();
    static bool _hooked;

    float FleeSpeed => 4.6f;
    float FleeTime => 2.4f;
    float HideTime => 30f;

    public static void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;
        Net.On(Net.Msg.Critter, (d, _) =>
        {
            // Message layout is [kind, id, x, z, start time]; unknown ids are ignored, so a
            // message for a critter that was never built does nothing.
            if (All.TryGetValue((int)d[1], out var c))
                c.Startle(new Vector3((float)d[2], 0f, (float)d[3]), (double)d[4]);
        });
    }

    /// <summary>
    /// Must run before a new run's critters are built, so ids from the last run don't point at
    /// destroyed objects.
    /// </summary>
    public static void NewRun() => All.Clear();

    /// <summary>Built once per run; ids are the critter's index in
    /// MountainLayout.Critters, which is deterministic per seed.</summary>
    public void Init(SanctuaryState s, int id, Kind kind, Vector3 home, Transform body,
        List<Transform> legs)
    {
        Hook();
        _s = s;
        Id = id;
        Type = kind;
        _home = home;
        _body = body;
        for (var i = 0; i < legs.Count; i++)
            _legs.Add((legs[i], i * Mathf.PI));
        All[id] = this;
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.spatialBlend = 1f;
        _audio.maxDistance = 30f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        GameSounds.Route(_audio, false);
    }

    /// <summary>
    /// The shared Photon clock lets every client play the same flight from the same start time;
    /// offline, local time is used.
    /// </summary>
    static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

    void Startle(Vector3 dir, double at)
    {
        _fleeDir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        _fleeStart = at;
        if (SanctuaryAudio.Squeak != null)
            GameSounds.OneShot(_audio, SanctuaryAudio.Squeak, 0.4f * Plugin.AmbientVolume.Value);
    }

    /// <summary>Position a time along the wander cycle. The creature alternates between a
    /// hop to its next spot and a pause in place.</summary>
    Vector3 IdleAt(double t, out float moving)
    {
        const float stride = 1.7f;
        // One wander cycle lasts 20 s (0.05 per second); Id * 13.7 staggers critters so they don't
        // move in step.
        var p = (float)(t * 0.05 + Id * 13.7);
        // In the first half of each cycle tt eases from n to n+1 (the hop); in the second half it
        // holds at n+1 (the pause).
        var tt = Mathf.Floor(p) + Mathf.SmoothStep(0f, 1f,
            Mathf.Clamp01((p - Mathf.Floor(p)) * 2f));
        moving = p - Mathf.Floor(p) < 0.5f ? 1f : 0f;
        var j = tt * stride;
        return _home + new Vector3(Mathf.Sin(j) * 2.6f + Mathf.Sin(j * 0.37f) * 1.2f, 0f,
            Mathf.Cos(j * 0.83f) * 2.2f);
    }

    void Update()
    {
        if (_s == null)
            return;
        var now = Now;
        Vector3 off;
        float moving;
        var hop = 0f;
        var sink = 0f;
        var squash = 0f;
        // With no startle, e is huge and falls through to idle; the stages run as startle 0.45 s,
        // flight 2.4 s, sink 0.7 s, hidden 30 s and rise 0.8 s.
        var e = (float)(_fleeStart < 0 ? double.MaxValue : now - _fleeStart);
        if (e < 0.45f)
        {
            var k = e / 0.45f;
            // The startle jump stays at the last drawn spot, falling back to the idle spot at the
            // flight start before any spot has been drawn.
            off = _lastPos != Vector3.zero ? _s.ToLocal(_lastPos) : IdleAt(_fleeStart, out _);
            hop = Mathf.Sin(k * Mathf.PI) * 0.45f;
            squash = -Mathf.Sin(k * Mathf.PI) * 0.25f;
            moving = 0f;
        }
        else if (e < 0.45f + FleeTime)
        {
            var k = e - 0.45f;
            off = IdleAt(_fleeStart, out _) + _fleeDir * (FleeSpeed * k);
            hop = Mathf.Abs(Mathf.Sin(k * 11f)) * 0.18f;
            moving = 2f;
        }
        else if (e < 0.45f + FleeTime + 0.7f)
        {
            // sinks into the ground before it vanishes
            var k = (e - 0.45f - FleeTime) / 0.7f;
            off = IdleAt(_fleeStart, out _) + _fleeDir * (FleeSpeed * FleeTime);
            sink = k * 0.9f;
            moving = 0f;
        }
        else if (e >= 0.45f + FleeTime + 0.7f && e < 0.45f + FleeTime + 0.7f + HideTime)
        {
            SetVisible(false);
            return;
        }
        else
        {
            if (e < float.MaxValue && e < 0.45f + FleeTime + 0.7f + HideTime + 0.8f)
            {
                var k = (e - 0.45f - FleeTime - 0.7f - HideTime) / 0.8f;
                sink = (1f - k) * 0.9f;
            }
            else
            {
                // Clearing the start time ends the flight and lets this critter be startled again.
                _fleeStart = -1;
                sink = 0f;
            }
            off = IdleAt(now, out moving);
        }
        SetVisible(true);
        var at = _s.Frame.ToWorld(off);
        // rays start above the point so the critter settles onto the slope beneath it
        if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var hit, 8f,
            HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
            at.y = hit.point.y;
        var step = at - _lastPos;
        step.y = 0f;
        if (step.sqrMagnitude > 0.000001f && moving > 0f)
            _yaw = Mathf.MoveTowardsAngle(_yaw,
                Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg + 180f, Time.deltaTime * 540f);
        _lastPos = at;
        transform.position = at + Vector3.up * (hop - sink);
        transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        // the two feet swing in opposite phase
        var fast = moving > 1.5f ? 14f : 7f;
        var f = Time.time * fast;
        foreach (var (joint, phase) in _legs)
            joint.localRotation = Quaternion.Euler(
                moving > 0f ? Mathf.Sin(f + phase) * (moving > 1.5f ? 45f : 28f) : 0f, 0f, 0f);
        if (_body != null)
        {
            var bob = moving > 0f ? Mathf.Abs(Mathf.Sin(f)) * 0.03f
                : Mathf.Sin(Time.time * 2f + Id) * 0.006f;
            _body.localPosition = new Vector3(0f, 0.12f + bob, 0f);
            _body.localRotation = Quaternion.Euler(moving > 1.5f ? -12f : 0f, 0f,
                moving > 0f ? Mathf.Sin(f) * 7f : Mathf.Sin(Time.time * 0.7f + Id) * 3f);
            // stretches up during the startle jump
            _body.localScale = new Vector3(1f + squash * 0.5f, 1f - squash, 1f + squash * 0.5f);
        }
        // Only the master client (or an offline game) looks for nearby players, so each startle is
        // decided once and broadcast.
        if (!SessionRules.Online || PhotonNetwork.IsMasterClient)
        {
            // flee directly away from the first visitor within reach
            if (_fleeStart < 0 && Time.time > _alarmCooldown)
            {
                // The proximity scan runs at most four times a second.
                _alarmCooldown = Time.time + 0.25f;
                foreach (var c in Character.AllCharacters)
                {
                    if (c == null || c.data.dead)
                        continue;
                    var away = at - c.Center;
                    away.y = 0f;
                    if (away.magnitude > Shy)
                        continue;
                    var world = at + away.normalized;
                    // The flee direction is sent in summit-local space so every client's frame
                    // maps it the same way.
                    var local = _s.ToLocal(world) - _s.ToLocal(at);
                    local.y = 0f;
                    Net.ToAll(new object[] { (byte)Net.Msg.Critter, Id, local.x, local.z, Now });
                    break;
                }
            }
        }
    }

    Vector3 _lastPos;
    float _yaw;
    float Shy => 5.5f;

    void SetVisible(bool v)
    {
        if (_visible == v)
            return;
        _visible = v;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            r.enabled = v;
    }
}

/// <summary>Spawns the summit's critters as three-piece takenoko spirits, built from a body
/// template and two leg templates.</summary>
public static class CritterBuilder
{
    public static int Build(SanctuaryState s, MaterialLibrary mats, int layer,
        Transform parent, List<string> report)
    {
        Critter.NewRun();
        var layout = s.Layout;
        var placed = 0;
        var root = new GameObject("Critters") { layer = layer };
        root.transform.SetParent(parent, false);
        var holder = new GameObject("CritterTemplates");
        holder.transform.SetParent(root.transform, false);
        for (var i = 0; i < layout.Critters.Count; i++)
        {
            var (home, kind) = layout.Critters[i];
            if (kind != "takenoko")
                continue;
            var body = PropBuilder.Template("takenoko_body", mats, layer, holder.transform);
            var leg = PropBuilder.Template("takenoko_leg", mats, layer, holder.transform);
            if (body == null || leg == null)
                continue;
            var go = new GameObject("takenoko_" + i) { layer = layer };
            go.transform.SetParent(root.transform, false);
            var mesh = UnityEngine.Object.Instantiate(body, go.transform, false);
            mesh.SetActive(true);
            // the critter is only a visual, so the body carries no colliders
            foreach (var col in mesh.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
            var joints = new List<Transform>();
            foreach (var x in new[] { -0.11f, 0.11f })
            {
                var limb = UnityEngine.Object.Instantiate(leg, go.transform, false);
                limb.transform.localPosition = new Vector3(x, 0.14f, 0f);
                limb.SetActive(true);
                joints.Add(limb.transform);
            }
            go.transform.position = s.Frame.ToWorld(home);
            go.AddComponent<Critter>().Init(s, i, Critter.Kind.Takenoko, home, mesh.transform, joints);
            placed++;
        }
        report.Add($"critters: {placed} takenoko spirits");
        return placed;
    }
}

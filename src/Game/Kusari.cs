using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game;

/// <summary>
/// Kusari (鎖) - iron chains hung from the rim over the chasm. A chain only helps
/// where there's rock to go up, so the generated hang points are re-traced on the
/// spawned island: from the top, step down the face a metre at a time until the
/// rock stops. Chain segments are laid along the traced line, with grip boxes that
/// ease climbing below the rim, and each hung chain is listed in <see cref="Ropes"/>
/// so <see cref="Lianas"/> can back it with a climbable vine.
/// </summary>
public sealed class Kusari : MonoBehaviour
{
    public static readonly List<(Vector3 From, Vector3 To, Vector3 Out, Vector3 HoldAt)> Ropes = new();
    public static bool Hung;

    private SanctuaryState _s = null!;
    private MaterialLibrary _mats = null!;
    private int _layer;

    public static void Build(SanctuaryState s, MaterialLibrary mats, int layer,
        Transform parent, List<string> report)
    {
        Hung = false;
        Ropes.Clear();
        if (s.Layout.Kusari.Count == 0)
        {
            // Marked hung at once, so Lianas does not sit out its 10 s wait when there are no
            // chains.
            Hung = true; // nothing pending
            return;
        }
        var go = new GameObject("Kusari") { layer = layer };
        go.transform.SetParent(parent, false);
        var k = go.AddComponent<Kusari>();
        k._s = s; k._mats = mats; k._layer = layer;
        report.Add($"kusari: {s.Layout.Kusari.Count} pilgrim chains to hang");
    }

    private void Start()
    {
        Ropes.Clear();
        // Layout.Kusari is in the generator's frame; Frame lands it in this island's;
        // SyncTransforms before anything raycasts against the spawned island.
        Physics.SyncTransforms();
        var layout = _s.Layout;
        var templates = new GameObject("KusariTemplates");
        templates.transform.SetParent(transform, false);
        var seg = PropBuilder.Template("kusari_seg", _mats, _layer, templates.transform);
        var anchor = PropBuilder.Template("kusari_anchor", _mats, _layer, templates.transform);
        if (seg == null) return;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        int hung = 0, climb = 0;
        foreach (var (topLocal, outd, yLocal) in layout.Kusari)
        {
            var top = _s.Frame.ToWorld(topLocal);
            var outw = (_s.Frame.Rotation * new Vector3(outd.x, 0f, outd.y));
            outw.y = 0f; outw.Normalize(); // the down pull is straight down
            float bottomY = _s.Frame.ToWorld(new Vector3(topLocal.x, yLocal, topLocal.z)).y;
            var pts = Trace(top, outw, bottomY, mask, out var why);
            // Fewer than three points means the trace found at most one step of wall below the rim
            // before it stopped.
            if (pts.Count < 3 && why.StartsWith("ground"))
            {
                // The trace met ground right under the rim: step out along the
                // normal while there's rock near rim height, then trace again from
                // the last such spot.
                for (float s = 0.25f; s <= 2.5f; s += 0.25f)
                {
                    var from = top + outw * s + Vector3.up * 1.5f;
                    if (Physics.Raycast(from, Vector3.down, out var g, 3f, mask, QueryTriggerInteraction.Ignore) &&
                        g.point.y >= top.y - 1.2f) { top = new Vector3(from.x, g.point.y, from.z); continue; }
                    var again = Trace(top, outw, bottomY, mask, out var againWhy);
                    if (again.Count >= 3) { pts = again; why = againWhy; break; }
                    // The 0.25 is taken off because the rim kept is the one from the step before.
                    why += $"; at the rim {s - 0.25f:F2} m out: {againWhy}";
                    break;
                }
            }
            if (pts.Count < 3)
            {
                Plugin.Log.LogInfo($"kusari at {topLocal}: not hung, {why} " +
                    $"(height {topLocal.y - yLocal:F1} m)");
                continue;
            }
            var chain = new GameObject($"kusari_{hung}") { layer = _layer };
            chain.transform.SetParent(transform, true);
            if (anchor != null)
            {
                var a = Instantiate(anchor, chain.transform, true);
                a.transform.SetPositionAndRotation(top, Quaternion.LookRotation(outw));
                a.SetActive(true);
            }
            // Segments run between the traced points; below the rim each one also
            // gets a grip box that makes the climb cheaper and quicker.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                var d = a - b;
                float len = d.magnitude;
                if (len < 0.05f) continue;
                var s = Instantiate(seg, chain.transform, true);
                s.transform.SetPositionAndRotation(b, Quaternion.FromToRotation(Vector3.up, d / len));
                s.transform.localScale = new Vector3(1f, len, 1f);
                s.SetActive(true);
                // Segments whose upper end is within 0.5 m of the rim get no grip, so the top
                // stays ordinary ground. They still count towards the climb total.
                if (a.y > top.y - 0.5f)
                {
                    climb++;
                    continue;
                }
                var grip = new GameObject("grip") { layer = _layer };
                grip.transform.SetParent(chain.transform, true);
                // The grip sits 0.16 m towards the wall from the segment, lying flat against the
                // face and lined up along the chain.
                grip.transform.SetPositionAndRotation((a + b) * 0.5f - outw * 0.16f, Quaternion.LookRotation(outw, d / len));
                grip.AddComponent<BoxCollider>().size = new Vector3(0.7f, len + 0.05f, 0.12f);
                var surface = grip.AddComponent<ClimbModifierSurface>();
                surface.staminaUsageMultiplier = 0.35f;
                surface.speedMultiplier = 1.3f;
                climb++;
            }
            var foot = pts[pts.Count - 1];
            float reach = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                // u is this point's height as a share of the chain's drop, from 0 at the foot to 1
                // at the top; the floor of 0.1 keeps a near-flat chain from dividing by almost
                // zero.
                float u = (pts[i].y - foot.y) / Mathf.Max(0.1f, top.y - foot.y);
                var onLine = Vector3.Lerp(foot, top, u);
                // reach ends as the farthest any traced point stands out past the straight
                // foot-to-top line, and never below zero, so the vine clears every bulge of the
                // face.
                reach = Mathf.Max(reach, Vector3.Dot(pts[i] - onLine, outw));
            }
            // The vine runs just outside the chain: 0.45 m past the reach and 0.6 m up at the
            // foot, 0.35 m past it and 1.3 m up at the top. HoldAt keeps the rim point for the
            // top-out.
            Ropes.Add((foot + outw * (reach + 0.45f) + Vector3.up * 0.6f,
                top + outw * (reach + 0.35f) + Vector3.up * 1.3f, outw, top));
            hung++;
        }
        Plugin.Log.LogInfo($"kusari: {hung} chains hung, {climb} m to climb on");
        Hung = true;
    }

    /// <summary>
    /// Walks down the face from <paramref name="top"/> one metre at a time, casting
    /// back towards the wall; stops where there's no rock, where the hit is ground
    /// rather than wall, or where the face jumps sideways.
    /// </summary>
    private static List<Vector3> Trace(Vector3 top, Vector3 outw, float bottomY, int mask, out string why)
    {
        // The first point sits 0.15 m out from the rim and 0.05 m above it, so the top segment
        // starts clear of the rock.
        var pts = new List<Vector3> { top + outw * 0.15f + Vector3.up * 0.05f };
        var last = pts[0];
        why = "reached the foot";
        // Each step casts from 5 m out, back towards the wall, at the last point's x and z, so the
        // line follows the face as it leans. It stops 1 m above the foot.
        for (float y = top.y - 0.8f; y > bottomY + 1f; y--)
        {
            if (!Physics.Raycast(new Vector3(last.x, y, last.z) + outw * 5f, -outw, out var hit, 8f, mask,
                    QueryTriggerInteraction.Ignore))
            {
                why = $"no rock at {y - bottomY:F1} m above the foot";
                break;
            }
            // A normal steeper than 0.6 upward counts as ground, not wall.
            if (hit.normal.y > 0.6f)
            {
                why = $"ground (n.y {hit.normal.y:F2}, {hit.collider.name}) at {y - bottomY:F1} m";
                break;
            }
            // The point is pushed 0.1 m off the rock along the normal.
            var p = hit.point + hit.normal * 0.1f;
            var step = new Vector2(p.x - last.x, p.z - last.z);
            // A sideways move of more than 2.5 m in one metre of drop means the cast hit some
            // other surface.
            if (step.magnitude > 2.5f)
            {
                why = $"face jumps {step.magnitude:F1} m ({hit.collider.name}) at {y - bottomY:F1} m";
                break;
            }
            pts.Add(p);
            last = p;
        }
        return pts;
    }
}

/// <summary>
/// Lianas, placed the game's own way: networked vines spawned by the master client,
/// across the layout's gaps and behind every hung kusari. Chain-backed vines are
/// hidden and top out onto the rim; gap vines take on the jungle vine's look.
/// </summary>
public sealed class Lianas : MonoBehaviour
{
    private const string KusariTag = "sakura_kusari";
    private const string LianaTag = "sakura_liana";

    public static int Spawned;
    private static Material? _lianaMat;
    private static Mesh? _lianaMesh;
    private static float _lianaLength;
    private static bool _lianaSearched;

    private readonly Dictionary<int, (Vector3 Out, Vector3 Rim)> _chainOut = new();
    private readonly HashSet<int> _dressed = new();
    private SanctuaryState _s = null!;
    private float _nextScan;
    private Vector3 _mantleTo;
    private float _mantleUntil;

    public void Init(SanctuaryState s)
    {
        _s = s;
    }

    private IEnumerator Start()
    {
        Spawned = 0;
        float t0 = Time.time;
        // Waits for Kusari to fill Ropes, but for no more than 10 s. After that the chains still
        // missing get no vine.
        while (!Kusari.Hung && Time.time - t0 < 10f)
            yield return null;
        yield return null;
        // Only the master client spawns the vines. They are room objects, so the other clients
        // receive them over the network.
        if (!PhotonNetwork.IsMasterClient)
            yield break;
        var prefab = VinePrefab();
        if (prefab == null)
        {
            Plugin.Log.LogWarning("lianas: the game's vine prefab not found - no lianas");
            yield break;
        }
        int vines = 0, chains = 0;
        foreach (var (fromLocal, toLocal) in _s.Layout.Lianas)
        {
            var from = _s.Frame.ToWorld(fromLocal) + Vector3.up * 2.4f;
            var to = _s.Frame.ToWorld(toLocal) + Vector3.up * 2.4f;
            float dist = Vector3.Distance(from, to);
            // Gap vines sag by 12% of their span, kept between 1.2 and 4 m.
            if (Spawn(prefab, from, to, -Mathf.Clamp(dist * 0.12f, 1.2f, 4f), new object[] { LianaTag }))
                vines++;
        }
        foreach (var (from, to, outw, rim) in Kusari.Ropes)
        {
            // The instantiation data carries the out direction and the rim, so every client can
            // run the top-out for vines it did not spawn itself.
            if (Spawn(prefab, from, to, 0f, new object[] { KusariTag, outw.x, outw.z, rim.x, rim.y, rim.z }))
                chains++;
        }
        Spawned = vines + chains;
        Plugin.Log.LogInfo($"lianas: {vines} vines across chasms, {chains} chains to hold on to (prefab {prefab})");
    }

    private static string? VinePrefab()
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null) return null;
        foreach (var item in db.itemLookup.Values)
        {
            var shooter = item != null ? item.GetComponent<VineShooter>() : null;
            if (shooter != null && shooter.vinePrefab != null)
                return shooter.vinePrefab.name;
        }
        return null;
    }

    private static bool Spawn(string prefab, Vector3 from, Vector3 to, float hang, object[] data)
    {
        try
        {
            var mid = Vector3.Lerp(from, to, 0.5f);
            mid.y += hang;
            var go = PhotonNetwork.InstantiateRoomObject(prefab, from, Quaternion.identity, 0, data);
            if (go == null) return false;
            // The build is sent to everyone buffered, so players who join later still get it.
            go.GetComponent<JungleVine>().photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered,
                new object[] { from, to, hang, mid });
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("lianas: vine failed: " + e.Message);
            return false;
        }
    }

    private void Update()
    {
        var c = Character.localCharacter;
        // A top-out needs the climber to be at least 95% of the way up a chain vine and pushing
        // forward.
        if (c != null && c.data.isVineClimbing && c.data.heldVine != null && c.data.vinePercent > 0.95f &&
            c.input.movementInput.y > 0.5f &&
            _chainOut.TryGetValue(c.data.heldVine.photonView.ViewID, out var chain))
            TopOut(c, chain.Out, chain.Rim);

        if (Time.time < _nextScan) return;
        // The vines are scanned for dressing every 0.5 s rather than every frame. Each view ID is
        // dressed only once.
        _nextScan = Time.time + 0.5f;
        foreach (var vine in FindObjectsByType<JungleVine>(FindObjectsSortMode.None))
        {
            var view = vine.photonView != null ? vine.photonView : vine.GetComponent<PhotonView>();
            if (view == null || _dressed.Contains(view.ViewID)) continue;
            var data = view.InstantiationData;
            if (data == null || data.Length == 0) continue;
            if (data[0] is not string tag || vine.colliderRoot == null || vine.colliderRoot.childCount == 0) continue;
            if (tag == KusariTag)
            {
                // the chain itself is the visual; the vine only carries the climbing
                foreach (var r in vine.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
                foreach (var ps in vine.GetComponentsInChildren<ParticleSystem>(true))
                    ps.gameObject.SetActive(false);
                if (data.Length >= 6)
                    _chainOut[view.ViewID] = (new Vector3((float)data[1], 0f, (float)data[2]),
                        new Vector3((float)data[3], (float)data[4], (float)data[5]));
            }
            else if (tag == LianaTag)
            {
                JungleLook(vine);
            }
            _dressed.Add(view.ViewID);
        }
    }

    /// <summary>
    /// At the top of a chain: let go of the vine and pull the climber over the rim
    /// onto the ground behind it for a moment.
    /// </summary>
    private void TopOut(Character c, Vector3 outw, Vector3 rim)
    {
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Looks for ground 1 m behind the rim, casting down from 3 m above over a 6 m reach. With
        // no ground there, the climber stays on the vine.
        if (!Physics.Raycast(rim - outw * 1f + Vector3.up * 3f, Vector3.down, out var hit, 6f, mask,
                QueryTriggerInteraction.Ignore))
            return;
        c.refs.vineClimbing.Stop();
        _mantleTo = hit.point + Vector3.up * 1.2f;
        _mantleUntil = Time.time + 0.9f;
    }

    private void FixedUpdate()
    {
        // The pull lasts 0.9 s at most. It ends early on death, on grabbing a vine again, or on
        // landing within 0.8 m of the target.
        if (Time.time > _mantleUntil) return;
        var c = Character.localCharacter;
        if (c == null || c.data.dead || c.data.isVineClimbing)
        {
            _mantleUntil = 0f;
            return;
        }
        var d = _mantleTo - c.TorsoPos();
        if (c.data.isGrounded && d.magnitude < 0.8f)
        {
            _mantleUntil = 0f;
            return;
        }
        // While the target is still more than 0.3 m higher, the sideways part is cut to a quarter,
        // so the climber rises before moving in over the rim.
        if (d.y > 0.3f)
            d = new Vector3(d.x * 0.25f, d.y, d.z * 0.25f);
        c.AddForce(Vector3.ClampMagnitude(d, 1.5f) * c.refs.vineClimbing.climbForce, 1f, 1f);
    }

    /// <summary>
    /// Gives a gap vine the mesh and material of the game's jungle vine (found once,
    /// skipping anything chain-like), then rebuilds it along its own ends and sag.
    /// </summary>
    private static void JungleLook(JungleVine v)
    {
        // The search runs only once per game, even when it finds nothing.
        if (!_lianaSearched)
        {
            _lianaSearched = true;
            // Names starting with JungleVine are tried first, then SwampVine, then anything else.
            var candidates = Resources.FindObjectsOfTypeAll<JungleVine>().OrderBy(x =>
                x == null ? 9 : x.name.StartsWith("JungleVine") ? 0 : x.name.StartsWith("SwampVine") ? 1 : 2);
            foreach (var j in candidates)
            {
                if (j == null || j.name.IndexOf("chain", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var meshRoot = j.transform.Find("Mesh");
                var renderer = meshRoot != null ? meshRoot.GetComponentInChildren<MeshRenderer>(true) : null;
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                if (renderer == null || filter == null || filter.sharedMesh == null || renderer.sharedMaterial == null ||
                    renderer.sharedMaterial.name.IndexOf("chain", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                _lianaMat = renderer.sharedMaterial;
                _lianaMesh = filter.sharedMesh;
                _lianaLength = j.meshLength;
                Plugin.Log.LogInfo($"lianas: jungle look from '{j.name}' ({_lianaMat.name}, mesh length {j.meshLength})");
                break;
            }
            if (_lianaMat == null)
                Plugin.Log.LogInfo("lianas: no jungle vine on this island - the lianas stay chains");
        }
        if (_lianaMat == null) return;

        var root = v.transform.Find("Mesh");
        var mr = root != null ? root.GetComponentInChildren<MeshRenderer>(true) : null;
        var mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
        if (mr == null || mf == null) return;
        var colliders = v.colliderRoot;
        var from = colliders.GetChild(0).position;
        var to = colliders.GetChild(colliders.childCount - 1).position;
        var middle = v.GetPosition(0.5f, 0, 0);
        // The middle of a quadratic Bezier sits halfway between the chord midpoint and the control
        // point, so doubling it back gives the control. Example: ends at y 10 and 10 with the
        // middle at y 8 give a control at y 6 and a hang of -4.
        var control = 2f * middle - (from + to) * 0.5f;
        float hang = control.y - (from.y + to.y) * 0.5f;
        mf.sharedMesh = _lianaMesh;
        mr.sharedMaterial = _lianaMat;
        v.meshLength = _lianaLength;
        v.ForceBuildVine(from, to, hang, control);
        foreach (var ps in v.GetComponentsInChildren<ParticleSystem>(true))
            ps.gameObject.SetActive(false);
    }
}

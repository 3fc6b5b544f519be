/*
 * Two coroutines, run by an AutoDriver, exercise the grotto built on the current sanctuary. Play
 * only jumps to the slot segment, puts the local character in front of the torii and turns its
 * view inward; with no grotto it hands over to the campfire tour. Run does the same jump and then
 * works through a fixed sequence of probes: geometry and renderer scans, raycasts, anchor stands,
 * item counts, interactions, the petal storm, frame timing and screenshots. Every result goes out
 * through d.Note. All offsets are local to GrottoBuilder.Holder's transform, so they follow the
 * grotto's position and yaw. Later steps inherit the character's position and the afflictions left
 * by earlier ones.
 */
using Photon.Pun;
using SakuraSanctuary.Game;
using static SakuraSanctuary.Game.GrottoLife;
using SakuraSanctuary.Gen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// Proof runs for the grotto:
///   playgrotto    stand in front of the grotto, for playing around -
///   grotto        the numbers, anchor screenshots and frame times per place.
public static class GrottoTest
{
  /// <summary>
  /// One decimal per axis keeps the notes short and easy to compare between runs.
  /// </summary>
  private static string F(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

  public static IEnumerator Play(AutoDriver d)
  {
    var c = SanctuaryRuntime.Current;
    if (c == null) { d.Note("playgrotto: no sanctuary"); yield break; }
    // Both the planned grotto and the built holder must exist. If either is missing, control
    // passes to TourRun.Play and this coroutine ends there.
    if (c.Layout.Grotto == null || GrottoBuilder.Holder == null)
    { d.Note("playgrotto: no grotto on this mountain - the campfire instead"); yield return TourRun.Play(d); yield break; }
    MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
    // Waits up to 30 s for the jump to take effect, then gives the segment four unscaled seconds
    // before anything else happens.
    yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == SanctuaryRuntime.SlotSegment, 30f, "slot active");
    yield return new WaitForSecondsRealtime(4f);

    var H = GrottoBuilder.Holder.transform;
    /// Out in front of the torii, looking in.
    DevTools.WarpLocal(H.TransformPoint(new Vector3(0f, 1.2f, -5.6f)));
    // For 1.2 s of unscaled time, the look values are set again every frame to the holder's yaw
    // with a pitch value of 4. This faces the view along the grotto's forward axis, toward the
    // torii. Frames without a local character are skipped.
    for (float t = 0; t < 1.2f; t += Time.unscaledDeltaTime)
    {
      var k = Character.localCharacter;
      if (k != null) k.data.lookValues = new Vector2(H.eulerAngles.y, 4f);
      yield return null;
    }
    d.Note("playgrotto ready: you stand in front of the grotto's torii");
  }

  public static IEnumerator Run(AutoDriver d)
  {
    var c = SanctuaryRuntime.Current;
    // Unlike Play, this ends without a note when there is no sanctuary.
    if (c == null) yield break;
    var plan = c.Layout.Grotto;
    if (plan == null || GrottoBuilder.Holder == null)
    { d.Note("grotto: none on this mountain"); yield break; }

    MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
    yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == SanctuaryRuntime.SlotSegment, 30f, "slot active");
    yield return new WaitForSecondsRealtime(4f);

    var H = GrottoBuilder.Holder.transform;
    // The plan's slot-space position and yaw are logged beside the holder's world position, so the
    // two frames can be checked against each other.
    d.Note($"grotto at slot {F(plan.Pos)} yaw {plan.Yaw:F0}, world {F(H.position)}, " +
      $"{plan.HoleQuads} terrain quads replaced, platform {plan.Platform:F1} m");

    /// Who else puts renderers into the outcrop: everything that is not a
    /// child of the grotto and reaches inside it.
    var foreign = new Dictionary<string, int>();
    // Every renderer except the grotto's own children and particle renderers is sampled at five
    // points of its world bounds: the centre, min, max and two opposite corners at mid height.
    // Each point is converted by c.Frame.ToLocal before GrottoPlanner.Inside tests it, and one
    // inside point is enough. A large renderer whose five samples all fall outside is not counted.
    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
    {
      if (r == null || r.transform.IsChildOf(H) || r is ParticleSystemRenderer) continue;
      var b = r.bounds;
      bool inside = false;
      foreach (var p in new[] { b.center, b.min, b.max,
                                new Vector3(b.min.x, b.center.y, b.max.z), new Vector3(b.max.x, b.center.y, b.min.z) })
        if (GrottoPlanner.Inside(plan, c.Frame.ToLocal(p))) { inside = true; break; }
      if (!inside) continue;
      // The key joins the name with the parent's and grandparent's names, so identical props under
      // different groups are tallied separately. A missing parent prints as empty brackets.
      var key = $"{r.name} <{r.transform.parent?.name}> <{r.transform.parent?.parent?.name}>";
      foreign[key] = foreign.TryGetValue(key, out var k) ? k + 1 : 1;
    }
    d.Note($"foreign things reaching into the outcrop: {foreign.Count}: " +
      string.Join("; ", foreign.OrderByDescending(x => x.Value).Take(25).Select(x => $"{x.Key} x{x.Value}")));
    /// Mesh renderers with more materials than their mesh has sub-meshes.
    int extraMaterials = 0;
    var byExtra = new Dictionary<string, int>();
    // Counts mesh renderers whose material array is longer than their mesh's sub-mesh count. For
    // example, three materials on two sub-meshes counts, while two on two does not. Renderers
    // without a filter or mesh are skipped. The key marks renderers under the sanctuary root as
    // OURS and all others as game.
    foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
    {
      var f = mr.GetComponent<MeshFilter>();
      if (f == null || f.sharedMesh == null || mr.sharedMaterials.Length <= f.sharedMesh.subMeshCount) continue;
      extraMaterials++;
      var key = $"{(mr.transform.IsChildOf(c.Root.transform) ? "OURS " : "game ")}{mr.name} <{mr.transform.parent?.name}>";
      byExtra[key] = byExtra.TryGetValue(key, out var k) ? k + 1 : 1;
    }
    d.Note($"renderers with too many materials: {extraMaterials}: " +
      string.Join("; ", byExtra.OrderByDescending(x => x.Value).Take(12).Select(x => $"{x.Key} x{x.Value}")));
    /// The pieces we read from the game and can lose quietly.
    var missing = new List<string>();
    // Each name is looked up through GameSounds (Sfx for the first group, Clip for the second). A
    // null result puts that name on the missing list.
    foreach (var n in new[] { "SFXI Jingle", "SFXI BingBong 2", "SFXI BounceShroom Spawn 1",
                              "SFXI BounceShroom", "SFXI SporeShroom 1", "SFXI Drink 1", "SFX_Splash_Frog" })
      if (GameSounds.Sfx(n) == null) missing.Add(n);
    foreach (var n in new[] { "Au_Waterfall_End", "Au_Ambience_Cavern" })
      if (GameSounds.Clip(n) == null) missing.Add(n);
    // The audio child lookups use null-conditionals, so a missing child or AudioSource prints an
    // empty value instead of throwing.
    d.Note($"game sounds for the grotto: {(missing.Count == 0 ? "all found" : "MISSING " + string.Join(", ", missing))}, " +
      $"cave ambience playing {H.Find("grotto_cave_ambience")?.GetComponent<AudioSource>()?.isPlaying}, " +
      $"waterfall playing {H.Find("grotto_waterfall_audio")?.GetComponent<AudioSource>()?.isPlaying}");

    /// Things near the shrine that stand raised above it.
    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
    {
      // Each renderer's bounds centre is moved into holder space and measured horizontally (x and
      // z) from the shrine. It is reported when it is within 4.5 m, more than 1.4 m above the
      // shrine's height, below local y 6, and its bounds diagonal is under 6 m. A centre at shrine
      // plus (3, 2, 0) is reported; one at plus (3, 1, 0) is not.
      var p = H.InverseTransformPoint(r.bounds.center);
      var d2 = new Vector2(p.x - GrottoShape.Shrine.x, p.z - GrottoShape.Shrine.z);
      if (d2.magnitude < 4.5f && p.y > GrottoShape.Shrine.y + 1.4f && p.y < 6f && r.bounds.size.magnitude < 6f)
        d.Note($"near the shrine, raised: {r.name} <{r.transform.parent?.name}> <{r.transform.parent?.parent?.name}> at {F(p)} size {r.bounds.size.magnitude:F1}");
    }

    int trees = 0;
    // Iterating a Transform only visits its direct children, so mushroom trees nested deeper are
    // not counted. Only the x scale is reported.
    foreach (Transform t in H)
      if (t.name.StartsWith("grotto_Mushroom"))
      {
        trees++;
        d.Note($"mushroom tree {t.name} at {F(H.InverseTransformPoint(t.position))}, scale {t.localScale.x:F2}");
      }
    d.Note($"mushroom trees: {trees}");

    /// The climb to the upper chamber: the floor at the foot of the wall
    /// against the ledge just behind it.
    int land = HelperFunctions.terrainMapMask;
    Vector3 wall = H.TransformPoint(GrottoShape.VineWall);
    Vector3 step = H.TransformPoint(GrottoShape.VineWall + new Vector3(0f, 0, 1.6f));
    // Both rays hit the terrain mask only and ignore triggers. The floor ray starts 2 m above the
    // vine wall's foot and reaches 6 m. The ledge ray starts 8 m above a point 1.6 m further along
    // local z and reaches 12 m. A miss gives NaN, and the climb then prints as NaN too. For
    // example, floor 0.80 and ledge 4.30 give 3.50 m.
    float floor = Physics.Raycast(wall + Vector3.up * 2f, Vector3.down, out var hit, 6f, land, QueryTriggerInteraction.Ignore) ? hit.point.y : float.NaN;
    float lip = Physics.Raycast(step + Vector3.up * 8f, Vector3.down, out var hit2, 12f, land, QueryTriggerInteraction.Ignore) ? hit2.point.y : float.NaN;
    float climb = lip - floor;
    d.Note($"climb to the upper chamber: floor {floor:F2}, ledge {lip:F2}: {climb:F2} m");

    /// The front of the outcrop, a column of hits at four places along it.
    foreach (float x in new[] { -1f, 0.5f, 2f, 4f })
    {
      // Each column starts 12 m above local x 0 at the given z and casts 20 m down against every
      // layer, ignoring triggers. RaycastAll returns hits in no set order, so they are sorted by
      // distance to read from top to bottom. Each hit shows its local height, collider and parent,
      // and the local y of its normal.
      var hits = Physics.RaycastAll(H.TransformPoint(new Vector3(0, 12f, x)), Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
      Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
      d.Note($"mouth column z {x}: " + string.Join(" | ", hits.Select(h => $"{H.InverseTransformPoint(h.point).y:F2} {h.collider.name}<{h.collider.transform.parent?.name}> n.y {H.InverseTransformDirection(h.normal).y:F2}")));
    }

    /// Walk the path by standing at each anchor and measuring where the
    /// scout ends up.
    var c0 = Character.localCharacter;
    // Anchors are in holder space. Some come from GrottoShape and some are fixed offsets.
    var stands = new (string name, Vector3 local)[]
    {
      ("apron",        new Vector3(0f, 0f, -3.5f)),
      ("mouth",        new Vector3(0f, 0f, 2f)),
      ("hall",         new Vector3(0f, 0.8f, 13f)),
      ("hall_back",    new Vector3(0f, 0.8f, 23f)),
      ("spring_drink", GrottoShape.SpringDrink),
      ("shrine_front", GrottoShape.Shrine + new Vector3(-3.3f, 0f, 0.8f)),
      ("tainai_mid",   new Vector3(-14.5f, 0.8f, 13.2f)),
      ("tainai_reward", GrottoShape.TainaiReward),
      ("upper_loot",   GrottoShape.UpperLoot),
      ("tsuchinoko",   GrottoShape.TsuchinokoFlee[1]),
      ("kinoko",       new Vector3(17.6f, 0.8f, 10.4f)),
      ("lake_shore",   GrottoShape.LakeShore),
      ("lake_stones",  GrottoShape.Lake + new Vector3(0f, 0f, -4.3f)),
      ("lake_island",  GrottoShape.Lake + new Vector3(0f, 0f, -1.5f)),
    };
    int standing = 0;
    foreach (var s in stands)
    {
      // The warp goes by RPC to all clients, 1.2 m above the anchor. After 1.6 s a stand counts as
      // ok only if the character is grounded and its Center is within 2.5 m of the anchor point
      // itself. Resting 1.0 m above and 0.3 m beside the anchor (about 1.04 m) passes.
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(s.local) + Vector3.up * 1.2f, false);
      yield return new WaitForSecondsRealtime(1.6f);
      var at = H.InverseTransformPoint(c0.Center);
      bool ok = c0.data.isGrounded && Vector3.Distance(at, s.local) < 2.5f;
      if (ok) standing++;
      d.Note($"stand {s.name,-14} {(ok ? "ok " : "BAD")} grounded {c0.data.isGrounded} local {F(at)} (want {F(s.local)}), inside {GrottoBuilder.Inside(c0.Center)}");
    }
    d.Note($"grotto anchors: stood on {standing}/{stands.Length}");

    // Two seconds pass before items are counted. Names are matched by prefix, and positions are
    // tested 0.3 m above each item's pivot with GrottoBuilder.Inside.
    yield return new WaitForSecondsRealtime(2f);
    foreach (var n in new[] { "SakuraShiitake", "SakuraHikariGoke", "SakuraOnigiri", "Mushroom Glow", "SakuraTsukiyotake", "SakuraKamiShizuku" })
    {
      int found = 0; string where = "";
      foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        if (it.name.StartsWith(n) && GrottoBuilder.Inside(it.transform.position + Vector3.up * 0.3f))
        { found++; where += F(H.InverseTransformPoint(it.transform.position)) + " "; }
      d.Note($"find {n}: {found} in the grotto {where}");
    }

    /// The pool: two drinks half a second apart, and the second must do nothing.
    var spring = H.Find("grotto_spring")?.GetComponent<Spring>();
    if (spring != null)
    {
      // The character is put at the drinking spot and extraStamina is read before the first drink,
      // after it, and after the second. Interact_CastFinished is called directly, without a cast.
      // The check is that the second change is zero.
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(GrottoShape.SpringDrink) + Vector3.up, false);
      yield return new WaitForSecondsRealtime(1.5f);
      float first = c0.data.extraStamina;
      spring.Interact_CastFinished(c0);
      yield return new WaitForSecondsRealtime(0.5f);
      float second = c0.data.extraStamina;
      spring.Interact_CastFinished(c0);
      yield return new WaitForSecondsRealtime(0.5f);
      d.Note($"spring: extra stamina {first:F2} -> {second:F2} -> {c0.data.extraStamina:F2} ('{spring.GetInteractionText()}')");
    }

    /// The drink: an injured, poisoned, cold and tired character, before and after.
    var af = c0.refs.afflictions;
    // Kit reads the current values each time it is called, so the same function gives both the
    // before and after snapshots.
    string Kit() =>
      $"injury {af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):F2} " +
      $"poison {af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison):F2} " +
      $"cold {af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold):F2} " +
      $"stamina {c0.data.currentStamina:F2} extra {c0.data.extraStamina:F2}";
    // Adds injury 0.3, poison 0.2 and cold 0.2 and spends 0.5 stamina. After a 0.3 s wait the
    // before snapshot is taken. Whatever the drink leaves stays on the character for the steps
    // that follow.
    af.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f, false, true, true);
    af.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.2f, false, true, true);
    af.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.2f, false, true, true);
    c0.UseStamina(0.5f, true);
    yield return new WaitForSecondsRealtime(0.3f);
    string before = Kit();
    KamiDrink.Drink(c0);
    yield return new WaitForSecondsRealtime(0.5f);
    d.Note($"kami no shizuku: before {before} -> after {Kit()}");

    /// The shrine: the bell rung and the suzu swung.
    var bell = H.Find("grotto_shrine_bell")?.GetComponent<ShrineBell>();
    if (bell != null)
    {
      var shrine = H.Find("grotto_shrine");
      // Reports whether the shrine model and its grotto_suzu child exist, and counts every
      // transform named flame anywhere beneath the shrine.
      d.Note($"shrine model {(shrine != null ? "here" : "MISSING")}, suzu {(shrine != null && shrine.Find("grotto_suzu") != null)}, flames {(shrine != null ? shrine.GetComponentsInChildren<Transform>().Count(x => x.name == "flame") : 0)}");
      bell.Interact(c0);
      d.Note("shrine bell rung");
      yield return new WaitForSecondsRealtime(0.35f);
      var suzu = shrine != null ? shrine.Find("grotto_suzu") : null;
      // Measured 0.35 s after the bell. The suzu's angle from identity is nonzero only while it is
      // swung away from rest.
      if (suzu != null) d.Note($"suzu swing angle {Quaternion.Angle(suzu.localRotation, Quaternion.identity):F1} deg");
      if (shrine != null)
      {
        c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(new Vector3(0f, 0.8f, 13f)) + Vector3.up, false);
        yield return new WaitForSecondsRealtime(0.8f);
        // The camera is placed on the shrine's back axis (the negative forward direction): 2.6 m
        // out, 1.5 m up and 0.8 m to the right. It aims 0.9 m above the shrine's pivot.
        Vector3 inFront = -shrine.forward;
        Shots.Take("grotto_shrine", shrine.position + inFront * 2.6f + Vector3.up * 1.5f + shrine.right * 0.8f, shrine.position + Vector3.up * 0.9f, 1280, 720, 50f);
      }
    }

    /// The wisteria.
    int wisteria = 0;
    // Again only direct children of the holder are counted.
    foreach (Transform t in H)
      if (t.name.StartsWith("grotto_wisteria_")) wisteria++;
    d.Note($"wisteria sway clusters: {wisteria}");
    // The camera height works out to the vine wall plus 1.6 m (2 minus 0.4), 3.2 m in front of it,
    // aimed 4 m up the wall.
    Shots.Take("grotto_wisteria", H.TransformPoint(GrottoShape.VineWall + new Vector3(2.2f, 2f - 0.4f, -3.2f)), H.TransformPoint(GrottoShape.VineWall + new Vector3(0f, 4f, -0.4f)));

    /// The spore mushroom, seen and measured.
    var sm = H.Find("grotto_spore_mushroom");
    if (sm != null)
    {
      // The offset from the mushroom is rotated by the holder's orientation, so the scout lands on
      // the same side whatever the yaw. The first shot comes 1 s after the warp. The cloud shot
      // and first modifier reading come 2.6 s later, and the recovery reading comes 7.5 s after
      // that, 11.1 s in total.
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, sm.position + H.TransformDirection(new Vector3(-1.6f, 1f, -1.6f)), false);
      yield return new WaitForSecondsRealtime(1f);
      Shots.Take("grotto_spore_tremble", H.TransformPoint(GrottoShape.SporeMushroom + new Vector3(-4f, 2.5f, -4f)), sm.position + Vector3.up * 2f);
      yield return new WaitForSecondsRealtime(2.6f);
      float slowed = c0.refs.movement.movementModifier;
      Shots.Take("grotto_spore_cloud", H.TransformPoint(GrottoShape.SporeMushroom + new Vector3(-5f, 2.5f, -5f)), sm.position + Vector3.up * 2f);
      d.Note($"spores: movement modifier in the cloud {slowed:F2}");
      yield return new WaitForSecondsRealtime(7.5f);
      d.Note($"spores: movement modifier afterwards {c0.refs.movement.movementModifier:F2}");
    }

    var tsu = H.Find("grotto_tsuchinoko");
    if (tsu != null)
    {
      // The start is stored in holder space before the scout is warped 1.8 m to its side. After
      // 5.5 s the new local position shows whether it fled.
      Vector3 at0 = H.InverseTransformPoint(tsu.position);
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, tsu.position + H.TransformDirection(new Vector3(1.8f, 1f, 0f)), false);
      yield return new WaitForSecondsRealtime(5.5f);
      d.Note($"tsuchinoko: at {F(at0)} -> after a scout came near {F(H.InverseTransformPoint(tsu.position))}");
      Shots.Take("grotto_tsuchinoko", tsu.position + H.TransformDirection(new Vector3(0.9f, 0.7f, -1.1f)), tsu.position + Vector3.up * 0.1f, 1280, 720, 50f);
      /// Then catch it.
      tsu.GetComponent<Tsuchinoko>().Interact(c0);
      yield return new WaitForSecondsRealtime(1.5f);
      // Items are counted within 2 m of the tsuchinoko transform's position after the catch. If
      // the object was deactivated, that is the last place it stood.
      d.Note($"tsuchinoko: caught - active {tsu.gameObject.activeSelf}, items at the spot {UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => Vector3.Distance(i.transform.position, tsu.position) < 2f)}");
    }

    /// The petal storm, from inside the grotto and then from outside.
    var storm = UnityEngine.Object.FindAnyObjectByType<PetalStorm>();
    if (storm != null)
    {
      // One 8000-slot buffer is reused for every system. GetParticles fills at most that many, so
      // a larger system is counted only up to 8000. Local-space particles are converted to world
      // space and world-space ones are used as they are. The grotto's own systems are skipped.
      string Petals()
      {
        var byName = new StringBuilder();
        int total = 0;
        var buffer = new ParticleSystem.Particle[8000];
        foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
        {
          if (ps.transform.IsChildOf(H)) continue;
          int alive = ps.GetParticles(buffer);
          int inGrotto = 0;
          for (int i = 0; i < alive; i++)
          {
            var pos = ps.main.simulationSpace == ParticleSystemSimulationSpace.Local ? ps.transform.TransformPoint(buffer[i].position) : buffer[i].position;
            if (GrottoBuilder.Inside(pos)) inGrotto++;
          }
          if (inGrotto > 0) byName.Append($"{ps.name} {inGrotto}, ");
          total += inGrotto;
        }
        return $"{total} in the grotto ({byName})";
      }

      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(new Vector3(1.5f, 0.8f, 12f)) + Vector3.up, false);
      yield return new WaitForSecondsRealtime(1.5f);
      // The trigger comes after 1.5 s inside. The inside report follows 9 s later, the movement
      // check 2 s after that, the outside report 3 s after the warp out, and then a further 14 s:
      // 28 s from the trigger before frame timing starts.
      PetalStorm.Trigger(25f);
      yield return new WaitForSecondsRealtime(9f);
      var p0 = H.InverseTransformPoint(c0.Center);
      d.Note($"storm inside: camera inside {GrottoBuilder.CameraInside()}, storm petals drawn {Petals()}, sheltered {storm.ShelteredNow}");
      Shots.Take("grotto_storm_inside", H.TransformPoint(new Vector3(2.5f, 2.4f, 8.6f)), H.TransformPoint(new Vector3(-2.5f, 3.5f, 17.5f)), 1280, 720, 75f);
      yield return new WaitForSecondsRealtime(2f);
      // p0 was taken just before the 2 s wait, so this is how far the storm moved the scout in
      // that window.
      d.Note($"storm inside: scout moved {(H.InverseTransformPoint(c0.Center) - p0).magnitude:F2} m in 2 s");
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(new Vector3(0, 0, -10f)) + Vector3.up, false);
      yield return new WaitForSecondsRealtime(3f);
      d.Note($"storm outside: camera inside {GrottoBuilder.CameraInside()}, storm petals drawn {Petals()}");
      yield return new WaitForSecondsRealtime(14f);
    }

    /// Frame times per place.
    foreach (var (name, stand) in new (string, Vector3)[] { ("main grotto", new Vector3(1.5f, 0.8f, 9.5f)),
                                                            ("spring", new Vector3(4f, 0.8f, 23f)),
                                                            ("outside", new Vector3(0f, 0f, -12f)) })
    {
      c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(stand) + Vector3.up, false);
      yield return new WaitForSecondsRealtime(2.5f);
      // Frames are sampled for four real seconds. The average is the summed unscaled delta divided
      // by the frame count, and fps is the frame count divided by four. For example, 240 frames
      // summing 4.0 s give 16.7 ms and 60 fps. Mathf.Max(1, n) avoids dividing by zero.
      int n = 0; float sum = 0f, worst = 0f;
      for (float t = Time.realtimeSinceStartup; Time.realtimeSinceStartup - t < 4f;)
      {
        yield return null;
        sum += Time.unscaledDeltaTime;
        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        n++;
      }
      d.Note($"perf {name}: {sum / Mathf.Max(1, n) * 1000f:F1} ms avg ({n / 4f:F0} fps), worst {worst * 1000f:F1} ms");
    }
    // The scout goes back to the hall and waits 2 s before the anchor screenshots.
    c0.photonView.RPC(nameof(c0.WarpPlayerRPC), RpcTarget.All, H.TransformPoint(new Vector3(0f, 0.8f, 13f)) + Vector3.up, false);
    yield return new WaitForSecondsRealtime(2f);

    /// Anchors.
    Shots.Take("grotto_outside", H.TransformPoint(new Vector3(4f, 4f, -14f)), H.TransformPoint(new Vector3(0, 2f, 0f)));
    Shots.Take("grotto_top", H.TransformPoint(new Vector3(-14f, 24f, 4f)), H.TransformPoint(new Vector3(0, 10f, 22f)), 1280, 720, 70f);
    Shots.Take("grotto_top2", H.TransformPoint(new Vector3(16f, 22f, 44f)), H.TransformPoint(new Vector3(0, 8f, 22f)), 1280, 720, 70f);
    Shots.Take("grotto_outside_far", H.TransformPoint(new Vector3(12f, 14f, -34f)), H.TransformPoint(new Vector3(0, 2f, 4f)));
    Shots.Take("grotto_entrance_side", H.TransformPoint(new Vector3(-4.8f, 2f, -5.5f)), H.TransformPoint(new Vector3(0.5f, 1.4f, 0f)), 1280, 720, 70f);
    Shots.Take("grotto_threshold_down", H.TransformPoint(new Vector3(1.6f, 2.2f, -2.4f)), H.TransformPoint(new Vector3(-0.6f, 0f, 0.2f)), 1280, 720, 75f);
    Shots.Take("grotto_entrance_right", H.TransformPoint(new Vector3(4.8f, 2f, -5.5f)), H.TransformPoint(new Vector3(-0.5f, 1.4f, 0f)), 1280, 720, 70f);
    Shots.Take("grotto_entrance", H.TransformPoint(new Vector3(0.8f, 1.7f, -7.5f)), H.TransformPoint(new Vector3(0f, 2f, 1f)));
    Shots.Take("grotto_mouth", H.TransformPoint(new Vector3(0.5f, 1.7f, -1.5f)), H.TransformPoint(new Vector3(0, 1.6f, 10f)), 1280, 720, 70f);
    Shots.Take("grotto_main", H.TransformPoint(new Vector3(2.5f, 2.4f, 8.6f)), H.TransformPoint(new Vector3(-2.5f, 3.5f, 17.5f)), 1280, 720, 75f);
    Shots.Take("grotto_hall", H.TransformPoint(new Vector3(0, 2.2f, 8.8f)), H.TransformPoint(new Vector3(2f, 4.5f, 24f)), 1280, 720, 80f);
    Shots.Take("grotto_rays_side", H.TransformPoint(new Vector3(-5f, 2.2f, 17f)), H.TransformPoint(GrottoShape.LightShaft + GrottoShape.BeamDir * 4.5f), 1280, 720, 70f);
    Shots.Take("grotto_rays_under", H.TransformPoint(GrottoShape.LightShaft + new Vector3(-2.5f, 1.2f, -3f)), H.TransformPoint(GrottoShape.LightShaft + GrottoShape.BeamDir * 9f), 1280, 720, 75f);
    Shots.Take("grotto_kinoko", H.TransformPoint(new Vector3(12.6f, 2.2f, 12.2f)), H.TransformPoint(new Vector3(19f, 3f, 9.5f)), 1280, 720, 75f);
    Shots.Take("grotto_lake", H.TransformPoint(GrottoShape.LakeShore + new Vector3(-1.5f, 2.2f, -1.2f)), H.TransformPoint(GrottoShape.Lake + new Vector3(0f, 0.6f, 0f)), 1280, 720, 75f);
    Shots.Take("grotto_lake_island", H.TransformPoint(GrottoShape.Lake + new Vector3(4.5f, 2.4f, -3.5f)), H.TransformPoint(GrottoShape.Treasure + new Vector3(0f, 0.8f, 0)), 1280, 720, 65f);
    Shots.Take("grotto_roots", H.TransformPoint(new Vector3(-17.8f, 2.2f, 20.6f)), H.TransformPoint(new Vector3(-19.8f, 2.8f, 25.5f)), 1280, 720, 75f);
    Shots.Take("grotto_waterfall", H.TransformPoint(new Vector3(2.5f, 2.2f, 21.5f)), H.TransformPoint(new Vector3(7.5f, 4.5f, 31f)), 1280, 720, 75f);
    Shots.Take("grotto_shrine_torii", H.TransformPoint(GrottoShape.Shrine + new Vector3(-6.5f, 1.8f, -1.5f)), H.TransformPoint(GrottoShape.Shrine + new Vector3(0f, 1.2f, 0f)), 1280, 720, 70f);
    Shots.Take("grotto_climb", H.TransformPoint(new Vector3(-1f, 2.2f, 12.5f)), H.TransformPoint(GrottoShape.VineWall + new Vector3(0f, 3f, 0.5f)), 1280, 720, 75f);
    Shots.Take("grotto_spring", H.TransformPoint(new Vector3(3.5f, 1.9f, 21f)), H.TransformPoint(GrottoShape.Spring + new Vector3(0, 0.5f, 0f)), 1280, 720, 75f);
    Shots.Take("grotto_tainai", H.TransformPoint(new Vector3(-10f, 2f, 14.8f)), H.TransformPoint(new Vector3(-15f, 1.8f, 13.2f)), 1280, 720, 75f);
    Shots.Take("grotto_upper", H.TransformPoint(new Vector3(-8f, 7.3f, 27f)), H.TransformPoint(new Vector3(2f, 2f, 12f)), 1280, 720, 75f);
    // A final three-second wait follows the last screenshot before the coroutine ends.
    yield return new WaitForSecondsRealtime(3f);
  }
}

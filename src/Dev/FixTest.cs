/*
 * Runs scripted in-game checks and swaps in a replacement network prefab pool. FixTest and
 * FlankShots are coroutines that an AutoDriver steps through. Each one jumps to the sanctuary slot
 * segment, waits until that segment is current, then probes the world and records what it finds
 * through d.Note and Shots. FixTest works through chain ropes, then lianas, then the storm's push,
 * then the wagasa, in that order, and it flips the global PetalStorm.Suspended and InputOverride
 * state along the way. ForeignPool replaces PhotonNetwork.PrefabPool, reusing the default pool's
 * cache and loading any missing prefabs from Resources.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>Climbs the first chain ropes and lianas of the slot, measures the petal storm's push on a
/// standing scout, and checks the wagasa's icon and use while it opens and closes.</summary>
public static class FixTest
{
    /// <summary>
    /// If no sanctuary runtime is current, the coroutine ends at once. Any run that reaches the end
    /// leaves PetalStorm.Suspended set to true.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        if (s == null)
            yield break;

        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        // The realtime waits are measured in unscaled time, so they do not stretch or shrink with
        // Time.timeScale.
        yield return new WaitForSecondsRealtime(6f);

        // Keeps the storm from pushing the scout during the climb measurements. It is lifted only
        // for the storm measurement further down.
        PetalStorm.Suspended = true;
        var me = Character.localCharacter;

        // This finds only loaded, active objects, while the Resources call below also finds
        // inactive and asset instances, so the two totals can differ.
        var vines = Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None);
        d.Note($"vines: {vines.Length} in the world (spawned {Lianas.Spawned}), layout lianas {s.Layout.Lianas.Count}, chain ropes {Kusari.Ropes.Count}");
        foreach (var vine in vines.Take(12))
            d.Note($"  vine {vine.name} at {vine.transform.position} length {vine.Length:F1} colliders {(vine.colliderRoot != null ? vine.colliderRoot.childCount : -1)} data {(vine.photonView.InstantiationData != null ? vine.photonView.InstantiationData[0] : "-")}");
        // Groups the vines by name plus the material of the first mesh renderer found in their
        // children, using "?" when there is none.
        d.Note("all vines loaded: " + string.Join(", ", Resources.FindObjectsOfTypeAll<JungleVine>().Where(v => v != null).GroupBy(v => v.name + "/" + (v.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial?.name ?? "?")).Select(g => $"{g.Key} x{g.Count()}")));
        // Both the rope tests and the liana tests choose only from vines that have at least one
        // child under colliderRoot.
        var withColliders = vines.Where(v => v.colliderRoot != null && v.colliderRoot.childCount > 0).ToList();

        // Each climb starts just below the rope's foot, set back on the side the rope slants away from,
        // facing the rope.
        var chain = 0;
        foreach (var (foot, top, _, _) in Kusari.Ropes.Take(3))
        {
            // Picks the vine whose first point lies nearest the rope foot and rejects it if that
            // point is more than 1 m away. The counter still advances on a rejection, so chain
            // numbers keep matching rope order.
            var vine = withColliders.OrderBy(v => Vector3.Distance(v.GetPosition(0, 0, 0), foot)).FirstOrDefault();
            if (vine == null || Vector3.Distance(vine.GetPosition(0, 0, 0), foot) > 1f)
            {
                d.Note($"chain {chain}: no vine at its foot");
                chain++;
                continue;
            }
            // Example: if the top sits 2 m east of the foot, away points west, so the scout lands
            // 0.4 m west of the foot, 0.6 m below it, with yaw facing east toward the rope.
            var horizontal = Vector3.ProjectOnPlane(foot - top, Vector3.up);
            var away = horizontal.normalized;
            var yaw = Quaternion.LookRotation(-away).eulerAngles.y;
            DevTools.WarpLocal(foot + Vector3.down * 0.6f + away * 0.4f);
            yield return new WaitForSecondsRealtime(1.5f);
            // Healing comes after the settle wait and before startY is read, so the climb starts
            // with restored stamina from the settled height.
            DevTools.Heal();
            var startY = me.Center.y;
            me.data.lookValues = new Vector2(yaw, 20f);
            // Waits one frame so the new look direction is in place before the interactibility
            // check and the grab.
            yield return null;
            // The interactibility result is only logged; Interact is called whatever it returns.
            var interactible = vine.IsInteractible(me);
            vine.Interact(me);
            yield return new WaitForSecondsRealtime(0.4f);
            d.Note($"chain {chain}: height {top.y - foot.y:F1} m, interactible {interactible}, holding {me.data.isVineClimbing}");

            InputOverride.Active = true;
            InputOverride.Move = new Vector2(0f, 1f);
            var t0 = Time.time;
            var maxY = me.Center.y;
            // Holds forward for up to 14 s while the scout keeps hold of the vine, reapplying the
            // look each frame. It stops early once vinePercent passes 0.97, and it tracks the
            // highest centre as maxY.
            while (Time.time - t0 < 14f && me.data.isVineClimbing)
            {
                me.data.lookValues = new Vector2(yaw, 20f);
                maxY = Mathf.Max(maxY, me.Center.y);
                if (me.data.vinePercent > 0.97f) break;
                yield return null;
            }
            d.Note($"chain {chain}: climbed {maxY - startY:F1} m in {Time.time - t0:F1} s, at {me.data.vinePercent:P0} of the chain, stamina {me.data.currentStamina:F2}, still holding {me.data.isVineClimbing}");
            Shots.Screen($"fix_chain_{chain}");

            var t1 = Time.time;
            // Keeps pushing for up to 6 s until the scout is grounded within 1.5 m below the top.
            // With top.y at 10, the centre must rise above 8.5.
            while (Time.time - t1 < 6f && !(me.data.isGrounded && me.Center.y > top.y - 1.5f))
            {
                me.data.lookValues = new Vector2(yaw, 20f);
                yield return null;
            }
            d.Note($"chain {chain}: top-out {Time.time - t1:F1} s, climbing {me.data.isClimbing}, vine {me.data.isVineClimbing}");
            InputOverride.Release();
            yield return new WaitForSecondsRealtime(1f);
            d.Note($"chain {chain}: after the jump {me.Center.y - top.y:F1} m against the rim, grounded {me.data.isGrounded}");
            chain++;
        }

        // Only the first two pairs that find a vine are tested, because pairs with no vine skip
        // the counter. The pair ends are frame-local and are converted to world space here.
        var lr = 0;
        foreach (var pair in s.Layout.Lianas)
        {
            var a = s.Frame.ToWorld(pair.Item1);
            var b = s.Frame.ToWorld(pair.Item2);
            // Unlike the rope test, there is no distance limit: whichever vine lies nearest the
            // point 2.4 m above a is taken.
            var vine = withColliders.OrderBy(v => Vector3.Distance(v.GetPosition(0, 0, 0), a + Vector3.up * 2.4f)).FirstOrDefault();
            if (vine == null) continue;
            // The side camera sits 18 m off the span's horizontal perpendicular and 3 m up from
            // the midpoint, aiming 1 m above the midpoint.
            var side = Vector3.Cross(Vector3.up, b - a).normalized;
            Shots.Take($"fix_liana_{lr}_side", (a + b) * 0.5f + side * 18f + Vector3.up * 3f, (a + b) * 0.5f + Vector3.up * 1f, 1600, 900, 60f, true);
            DevTools.WarpLocal(a + Vector3.up * 0.3f);
            yield return new WaitForSecondsRealtime(1.5f);

            DevTools.Heal();
            var yaw = Quaternion.LookRotation(Vector3.ProjectOnPlane(b - a, Vector3.up)).eulerAngles.y;
            me.data.lookValues = new Vector2(yaw, 10f);
            yield return null;
            vine.Interact(me);
            yield return new WaitForSecondsRealtime(0.4f);
            var reached = me.data.isVineClimbing;

            InputOverride.Active = true;
            InputOverride.Move = new Vector2(0f, 1f);
            var t1 = Time.time;
            while (Time.time - t1 < 20f && me.data.isVineClimbing && me.data.vinePercent < 0.97f)
            {
                me.data.lookValues = new Vector2(yaw, 10f);
                yield return null;
            }
            var reachedPart = me.data.vinePercent;
            Shots.Screen($"fix_liana_{lr}_player");
            InputOverride.Release();
            // Releasing inside the top trigger is what carries the player over the rim: the grab idles
            // there until then, so the far side is seen the way the player comes off the post.
            yield return new WaitForSecondsRealtime(0.3f);
            if (me.data.isVineClimbing) me.refs.vineClimbing.Stop();
            yield return new WaitForSecondsRealtime(2f);

            // The elapsed time includes the 0.3 s and 2 s waits after release, so it runs about
            // 2.3 s longer than the climb itself at normal time scale.
            d.Note($"liana {lr}: span {Vector3.Distance(a, b):F1} m, took hold {reached}, got to {reachedPart:P0} in {Time.time - t1:F1} s, then {Vector3.Distance(me.Center, b):F1} m from the far end, grounded {me.data.isGrounded}");
            if (++lr >= 2) break;
        }

        // The storm the way a player feels it: a scout standing at the first unsheltered spot along the
        // route, then the wagasa opened and closed again under the tree.
        var path = s.Layout.RoutePath;
        // With 21 route points, 0.55 × 20 = 11, so the tree ground is route point 11.
        var treeGround = s.Frame.ToWorld(path[Mathf.RoundToInt(0.55f * (path.Count - 1))]);
        PetalStorm.Suspended = false;
        PetalStorm.Trigger(60f);
        yield return new WaitForSecondsRealtime(9.5f);
        int spot = 0;
        // Spots are tried in this order, and only the first one that is not sheltered is measured.
        // If every spot is sheltered, nothing is noted. If there is no current storm, the first
        // spot is measured.
        foreach (var t in new[] { 0.55f, 0.30f, 0.70f, 0.45f, 0.20f, 0.85f })
        {
            var i = Mathf.RoundToInt(t * (path.Count - 1));
            DevTools.WarpLocal(s.Frame.ToWorld(path[i]) + Vector3.up * 0.5f);
            yield return new WaitForSecondsRealtime(1.2f);
            spot++;
            if (PetalStorm.Current != null && PetalStorm.Current.IsSheltered) continue;
            var before = me.Center;
            var standStart = Time.time;
            while (Time.time - standStart < 6f) yield return null;
            var d1 = me.Center - before;
            d.Note($"storm (spot {spot}): blowing {PetalStorm.Current?.Blowing}, sheltered {PetalStorm.Current?.IsSheltered}, a standing scout moved {new Vector2(d1.x, d1.z).magnitude:F1} m in 6 s (down {-d1.y:F1} m)");
            break;
        }
        // The storm is suspended again so the wagasa checks under the tree happen in calm
        // conditions.
        PetalStorm.Suspended = true;
        DevTools.WarpLocal(treeGround + Vector3.up * 0.5f);
        yield return new WaitForSecondsRealtime(1f);
        SakuraSanctuary.Game.ShrineItems.Give(me, "SakuraWagasa");
        yield return new WaitForSecondsRealtime(2f);
        var held = me.data.currentItem;
        var parasol = held != null ? held.GetComponent<Parasol>() : null;
        d.Note($"wagasa: held {(held != null ? held.name : "nothing")}, parasol {parasol != null}");
        if (parasol != null)
        {
            // On a lookup miss, prefab stays null and face() reports "?".
            Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.TryGetValue(SakuraItems.IdOf("SakuraWagasa"), out var prefab);
            string face() => prefab != null && prefab.UIData.icon != null ? prefab.UIData.icon.name : "?";
            d.Note($"wagasa closed: icon {face()}, slots [{Slots()}], use left {held.GetData<FloatItemData>(DataEntryKey.ItemUseFuel).Value:P0}");
            // Lists the inventory slot icons whose texture name contains the lowercase text
            // "wagasa"; the match is case-sensitive.
            static string Slots() =>
                string.Join(",", Object.FindObjectsByType<InventoryItemUI>(FindObjectsSortMode.None)
                    .Where(u => u.icon != null && u.icon.texture != null && u.icon.texture.name.Contains("wagasa"))
                    .Select(u => u.icon.texture.name));
            // Opens the wagasa, waits 8 s so the remaining use can drop, logs it with a
            // screenshot, then closes it and rechecks the icons.
            parasol.ToggleOpen();
            yield return new WaitForSecondsRealtime(8f);
            d.Note($"wagasa open 8 s: open {parasol.isOpen}, icon {face()}, slots [{Slots()}], use left {held.GetData<FloatItemData>(DataEntryKey.ItemUseFuel).Value:P0}");
            Shots.Screen("fix_wagasa_open");
            yield return new WaitForSecondsRealtime(0.5f);
            parasol.ToggleOpen();
            yield return new WaitForSecondsRealtime(1f);
            d.Note("wagasa closed again: icon " + face() + ", slots [" + Slots() + "]");
        }
    }
}

/// <summary>Shots along both flanks of a single slot's hills, with the ground under each eye noted.</summary>
public static class FlankShots
{
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        if (s == null)
            yield break;
        MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == SanctuaryRuntime.SlotSegment, 30f, "slot active");
        yield return new WaitForSecondsRealtime(6f);

        var f = s.Frame;
        // The terrain mask is cast to int because Physics.Raycast takes an int layer mask.
        int mask = (int)HelperFunctions.terrainMapMask;
        int n = 0;
        foreach (var side in new[] { -1f, 1f })
            foreach (var ax in new[] { 20f, 40f, 60f, 85f, 110f })
            {
                // Example: with EndPoint.z at 120, z takes 25, 50 and 75, giving 3 shots per
                // offset and up to 30 overall.
                for (float z = 25f; z < s.Layout.EndPoint.z - 20f; z += 25f)
                {
                    var ca = side * ax;
                    // Casts down from 150 m above the frame height over Height + 400 m, ignoring
                    // triggers. Hits on colliders outside the slot root are skipped.
                    if (!Physics.Raycast(f.ToWorld(new Vector3(ca, s.Frame.Height + 150f, z)), Vector3.down, out var hit, s.Frame.Height + 400f, mask, QueryTriggerInteraction.Ignore)
                        || !hit.collider.transform.IsChildOf(s.Root.transform))
                        continue;
                    var eye = f.ToLocal(hit.point) + new Vector3(0f, 1.7f, 0f);
                    // The camera aims 6 m back toward the centre line, 3 m up and 20 m further
                    // along z from the eye.
                    var pad = eye + new Vector3(-side * 6f, 3f, 20f);
                    var name = $"f_{(side < 0 ? "left" : "right")}_x{ax:F0}_z{z:F0}";
                    Shots.Take(name, f.ToWorld(eye), f.ToWorld(pad), 960, 540, 70f, true);
                    // The slope comes from the normal's y component: a normal y of 0.87 gives
                    // about 30 degrees.
                    d.Note($"{name}: eye local ({eye.x:F1}, {eye.y:F1}, {eye.z:F1}), ground normal y {hit.normal.y:F2} ({Mathf.Acos(Mathf.Clamp01(hit.normal.y)) * Mathf.Rad2Deg:F0} deg), on '{hit.collider.name}'");
                    // Yields one frame after every eighth shot so the batch is spread across
                    // frames.
                    if (++n % 8 == 0) yield return null;
                }
            }
        d.Note($"flank shots: {n}");
        yield return new WaitForSecondsRealtime(2f);
    }
}

/// <summary>
/// A Photon prefab pool that keeps the prefabs the default pool already loaded, loads the others from
/// Resources, and hands out instances that start inactive, as the default pool does.
/// </summary>
public sealed class ForeignPool : IPunPrefabPool
{
    /// <summary>
    /// Maps prefab ids to prefab assets; entries are added and never removed.
    /// </summary>
    private readonly Dictionary<string, GameObject> _cache = new();

    /// <summary>
    /// When the current pool is not a DefaultPool, the new pool starts with an empty cache.
    /// </summary>
    public static void Install(AutoDriver d)
    {
        var pool = new ForeignPool();
        // Takes over the prefabs the default pool has already cached.
        if (PhotonNetwork.PrefabPool is DefaultPool def)
            foreach (var kv in def.ResourceCache)
                pool._cache[kv.Key] = kv.Value;
        PhotonNetwork.PrefabPool = pool;
        d.Note($"foreign prefab pool installed ({pool._cache.Count} cached prefabs)");
    }

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        // A successful load is cached. A failed load is not cached, so the same id is retried on
        // every call and returns null each time.
        if (!_cache.TryGetValue(prefabId, out var prefab))
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError($"ForeignPool failed to load {prefabId}");
                return null;
            }
            _cache[prefabId] = prefab;
        }
        // Deactivating the prefab asset for the duration of the clone makes the instance start
        // inactive; restoring it afterwards leaves the asset unchanged. Prefabs that are already
        // inactive are not toggled.
        var was = prefab.activeSelf;
        if (was) prefab.SetActive(false);
        var go = Object.Instantiate(prefab, position, rotation);
        if (was) prefab.SetActive(true);
        return go;
    }

    /// <summary>
    /// Instances are destroyed rather than kept for reuse, and Unity carries out the destroy at the
    /// end of the frame.
    /// </summary>
    public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
}

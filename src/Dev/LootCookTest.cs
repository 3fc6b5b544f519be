/*
 * Jumps to the slot segment, then runs a fixed series of in-game checks and records each result
 * through the driver's Note, taking screenshots through Shots. It lists backpack spawners and
 * nearby backpack items with their height above the ground, opens suitcases under the sanctuary
 * root and counts what drops out, gives and cooks a dango, gives a charm, uses the tanuki, and
 * raises the petal face in steps. Real-time waits between steps let spawns and RPC effects land
 * before the next scene query. PetalStorm is suspended partway through and is not reset here.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Dev
{
    // Checks backpack look and layout, suitcase loot, cooking through an item's behaviour list,
    // the tanuki and the blossom face.
    public static class LootCookTest
    {
        /// <summary>
        /// Formats each axis to one decimal, so (1.24, 0, -3) prints as "(1.2, 0.0, -3.0)".
        /// </summary>
        static string F(Vector3 v) { return $"({v.x:F1}, {v.y:F1}, {v.z:F1})"; }
        static string F(float v) { return v.ToString("F2"); }

        public static IEnumerator Run(AutoDriver d)
        {
            var s = SanctuaryRuntime.Current;
            // Without a running sanctuary there is nothing to check, so the coroutine ends without
            // writing any notes.
            if (s == null) yield break;
            var slot = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            // Waits for the jump to take effect, allowing up to 30 seconds.
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
            yield return new WaitForSecondsRealtime(6f);

            PetalStorm.Suspended = true;
            var c = Character.localCharacter;
            var ef = s.EndFire;
            foreach (var sp in s.CampRoot.GetComponentsInChildren<SingleItemSpawner>(true))
                d.Note($"backpack spawner '{sp.name}' prefab {(sp.prefab != null ? sp.prefab.name : "-")} active {sp.gameObject.activeInHierarchy} players>={sp.playersInRoomRequirement} belowAscent {sp.belowAscentRequirement} (ascent {Ascents.currentAscent}) kinematic {sp.isKinematic} at {F(sp.transform.position - ef.transform.position)} from the fire");
            foreach (var item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                if (item.name.StartsWith("Backpack"))
                {
                    var off = item.transform.position - ef.transform.position;
                    // Only backpacks within 60 m of the end fire are reported and photographed.
                    if (off.magnitude > 60f) continue;
                    // Casts 50 m down from 0.3 m above the item, against all layers and ignoring
                    // triggers. The note gives the item's height over the hit point: an item at y
                    // 12.4 over a hit at 12.1 reads "0.30 m".
                    bool grounded = Physics.Raycast(item.transform.position + Vector3.up * 0.3f, Vector3.down, out var rh, 50f, ~0, QueryTriggerInteraction.Ignore);
                    d.Note($"backpack item '{item.name}' state {item.itemState} at {F(off)} from the fire, ground below {(grounded ? F(item.transform.position.y - rh.point.y) + " m (" + rh.collider.name + ")" : "none")}");
                    Shots.Take("backpack_top", item.transform.position + new Vector3(2f, 1.5f, 2f), item.transform.position, 1200, 700, 55f, true);
                }
            yield return new WaitForSecondsRealtime(4f);

            // Only luggage under the sanctuary root counts, capped at 14. The find is unsorted, so
            // which 14 are opened is not fixed.
            var suitcases = Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Where(l => l.transform.IsChildOf(s.Root.transform)).Take(14).ToList();
            int ours = 0;
            int total = 0;
            var lootNames = new System.Collections.Generic.List<string>();
            foreach (var lug in suitcases)
            {
                // Snapshots every item before the open. After 0.8 s, any new item within 4 m of
                // this suitcase counts as its loot.
                var before = new System.Collections.Generic.HashSet<Item>(Object.FindObjectsByType<Item>(FindObjectsSortMode.None));
                lug.GetComponent<Photon.Pun.PhotonView>().RPC("OpenLuggageRPC", Photon.Pun.RpcTarget.All, true);
                yield return new WaitForSecondsRealtime(0.8f);
                foreach (var item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                    if (!before.Contains(item) && Vector3.Distance(item.transform.position, lug.transform.position) <= 4f)
                    {
                        total++;
                        lootNames.Add(item.name.Replace("(Clone)", ""));
                        // Items whose names start with "Sakura" are counted as ours.
                        if (item.name.StartsWith("Sakura")) ours++;
                    }
            }
            d.Note($"suitcases: opened {suitcases.Count}, {total} items, {ours} of ours: {string.Join(", ", lootNames)}");
            var path = s.Layout.RoutePath;
            // Warps to the route point 40% along the path. With 11 points the index is
            // RoundToInt(0.4 × 10) = 4, and the target is raised 0.5 m.
            DevTools.WarpLocal(s.Frame.ToWorld(path[Mathf.RoundToInt(0.4f * (path.Count - 1))]) + Vector3.up * 0.5f);
            yield return new WaitForSecondsRealtime(1.5f);

            ShrineItems.Give(c, "SakuraDango");
            yield return new WaitForSecondsRealtime(2f);
            // Reads the held item after the wait, on the assumption that Give places it in hand.
            var dango = c.data.currentItem;
            // A behaviour count of -1 means there was no held item or it had no cooking component.
            d.Note($"cook: holding {(dango != null ? dango.name : "nothing")}, cooking {dango != null && dango.cooking != null}, behaviours {(dango != null && dango.cooking != null ? dango.cooking.additionalCookingBehaviors.Length : -1)}");
            if (dango != null && dango.cooking != null)
            {
                // Keeps the dango's position because the dango may be gone after cooking. The yaki
                // dango nearest this point is taken as its result.
                var at = dango.transform.position;
                dango.cooking.FinishCooking();
                yield return new WaitForSecondsRealtime(2f);
                var yaki = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.name.StartsWith("SakuraYakiDango")).OrderBy(i => Vector3.Distance(i.transform.position, at)).FirstOrDefault();
                d.Note($"cook: dango still there {dango != null && dango.gameObject.activeInHierarchy}, yaki dango {(yaki != null ? $"at {Vector3.Distance(yaki.transform.position, at):F1} m" : "none")}, in hand {(c.data.currentItem != null ? c.data.currentItem.name : "nothing")}");
                if (yaki != null)
                {
                    Shots.Take("cook_yaki", yaki.transform.position + new Vector3(0.6f, 0.5f, 0.6f), yaki.transform.position, 800, 600, 50f, true);
                    // Cooks the yaki dango three more times, then reads its CookedAmount and
                    // photographs it.
                    yaki.cooking.FinishCooking();
                    yield return new WaitForSecondsRealtime(1f);
                    yaki.cooking.FinishCooking();
                    yaki.cooking.FinishCooking();
                    yield return new WaitForSecondsRealtime(1f);
                    d.Note($"cook: yaki cooked 3x more: cooked amount {yaki.GetData<IntItemData>(DataEntryKey.CookedAmount).Value}");
                    Shots.Take("cook_yaki_burnt", yaki.transform.position + new Vector3(0.6f, 0.5f, 0.6f), yaki.transform.position, 800, 600, 50f, true);
                }
            }

            ShrineItems.Give(c, "SakuraOmamori");
            yield return new WaitForSecondsRealtime(2f);
            var charm = c.data.currentItem;
            d.Note($"charm: holding {(charm != null ? charm.name : "nothing")}, canUseOnFriend {charm != null && charm.canUseOnFriend}, main {charm != null && charm.UIData.hasMainInteract}, second {charm != null && charm.UIData.hasSecondInteract}");

            var tanuki = Object.FindAnyObjectByType<Tanuki>();
            if (tanuki != null)
            {
                bool usable = tanuki.Usable(c);
                // Names are recorded with "(Clone)" stripped so the before and after items are
                // easy to compare.
                string before = c.data.currentItem != null ? c.data.currentItem.name.Replace("(Clone)", "") : "nothing";
                if (usable) tanuki.Use(c);
                yield return new WaitForSecondsRealtime(2.5f);
                string after = c.data.currentItem != null ? c.data.currentItem.name.Replace("(Clone)", "") : "nothing";
                // Usable is checked again after the use to show whether the tanuki can be used a
                // second time.
                d.Note($"tanuki: 1st usable {usable}: {before} -> {after}; 2nd usable {tanuki.Usable(c)} (text '{tanuki.Text}')");
            }
            else d.Note("tanuki: none on this seed");

            var face = Object.FindAnyObjectByType<PetalFace>();
            if (face != null)
            {
                foreach (float a in new[] { 0.2f, 0.45f, 0.8f })
                {
                    // Hits for 0.5 once per frame until Amount reaches the threshold, then takes
                    // shots named face_20, face_45 and face_80.
                    while (face.Amount < a) { face.Hit(0.5f); yield return null; }
                    yield return new WaitForSecondsRealtime(0.3f);
                    Shots.Screen($"face_{Mathf.RoundToInt(a * 100)}");
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Clears the face and notes the amount left afterwards.
                face.Clear();
                d.Note($"face: shots at 20/45/80 %, cleared {face.Amount}");
            }
        }
    }
}

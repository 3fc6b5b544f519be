using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game;

// Puts the layout's forage onto the flats. Only the master client spawns; the other peers
// just note that the host did it.
//
// Names are resolved against the game's own ItemDatabase rather than trusted, because the
// layout file can outlive a game update. If a wanted item is gone, the shortest item name
// that contains the wanted name's first word (and is not a poison variant) is substituted;
// if there is none it is skipped and logged. Nothing throws for a missing name.
public sealed class ForageSpawner : MonoBehaviour
{
    SanctuaryState _s;
    bool _done;
    float _wait;

    public void Init(SanctuaryState s)
    {
        _s = s;
        // Wait until the room and the rest of the level have settled.
        _wait = Time.time + 3f;
    }

    void Update()
    {
        if (_done || _s == null || Time.time < _wait) return;
        if (!PhotonNetwork.InRoom) return;
        // Set before the master check, so each peer acts once per Init even if it later becomes
        // master.
        _done = true;
        if (!PhotonNetwork.IsMasterClient)
        {
            _s.Report.Add("forage: spawned by the host");
            return;
        }

        Spawn();
    }

    void Spawn()
    {
        var names = new HashSet<string>();
        ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
        if (db != null)
            foreach (Item it in db.itemLookup.Values)
                if (it != null) names.Add(it.gameObject.name);
        // With no known names every wanted item would resolve to null, so nothing is spawned.
        if (names.Count == 0)
        {
            Plugin.Log.LogWarning("forage: ItemDatabase empty, nothing spawned");
            return;
        }

        var resolved = new Dictionary<string, string>(); // wanted -> used, for the report
        // Results, including a null for no match, are cached per wanted name, so each name is
        // resolved once and appears once in the report.
        string Resolve(string want)
        {
            if (resolved.TryGetValue(want, out string used)) return used;
            used = names.Contains(want) ? want : null;
            if (used == null)
            {
                // "Berry_Red" gives head "Berry"; an empty wanted name gives an empty head, which
                // every name contains.
                string head = want.Split(' ', '_')[0];
                // Among candidates with no "Poison" in them, the shortest wins, so "Apple" is
                // preferred over "Apple Pie".
                used = names.Where(v => v.IndexOf(head, System.StringComparison.OrdinalIgnoreCase) >= 0
                                   && v.IndexOf("Poison", System.StringComparison.OrdinalIgnoreCase) < 0)
                            .OrderBy(w => w.Length).FirstOrDefault();
            }
            resolved[want] = used;
            return used;
        }

        var rng = Rng.For(_s.Seed, "forage-spawn");
        // A separate stream for the tree choice keeps the rotation sequence from shifting when
        // tree items are or are not ready.
        var packRng = Rng.For(_s.Seed, "tsukiyotake"); // trees vs bushes, reproducible
        int ok = 0, skipped = 0, trees = 0;
        foreach ((Vector3 pos, string want) in _s.Layout.Forage)
        {
            string asked = want;
            // A quarter of the mushroom spots carry a Tsukiyotake tree. It only ever appears
            // if its item is ready, so without it the spots spawn normal mushrooms.
            if (asked.StartsWith("Mushroom") && SakuraItems.Ready("SakuraTsukiyotake") && packRng.Chance(0.25f))
            { asked = "SakuraTsukiyotake"; trees++; }
            string name = Resolve(asked);
            if (name == null) { skipped++; continue; }

            Vector3 at = _s.Frame.ToWorld(pos);
            // The ray starts 1.5 above the spot and reaches 4 down, so ground between 1.5 above
            // and 2.5 below is found; otherwise the layout position is used as is.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 4f,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
                at = h.point + h.normal * 0.08f;

            // Rotation is a pure function of the seed and the spot, never of the machine.
            var rot = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
            // InstantiateItemRoom: the call the game itself spawns room items with.
            GameObject go = PhotonNetwork.InstantiateItemRoom(name, at, rot);
            // A failed instantiation or an object without an Item counts as skipped, not spawned.
            Item item = go != null ? go.GetComponent<Item>() : null;
            if (item == null)
            {
                skipped++;
                continue;
            }
            // Kinematic, so it stays where it was placed.
            item.SetKinematicNetworked(true, item.transform.position, item.transform.rotation);
            ok++;
        }

        // Unchanged names are listed bare, substitutions as "want->used", and misses as
        // "want->none".
        string trail = string.Join(", ", resolved.Select(kv => kv.Key == kv.Value ? kv.Key : kv.Key + "->" + (kv.Value ?? "none")));
        Plugin.Log.LogInfo($"forage: {ok} items spawned ({trees} tsukiyotake), {skipped} skipped [{trail}]");
        _s.Report.Add($"forage: {ok} items spawned, {skipped} skipped [{trail}]");
    }
}

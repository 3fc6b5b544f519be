using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// The intro camp lays backpacks down around the fire, and some of their spawn points can end
/// up blocked or roofed over by the summit's geometry. Once the camp is enabled, each such
/// backpack is moved to the nearest open, level ground that is not right at the fire.
/// </summary>
public sealed class CampBackpack : MonoBehaviour
{
    SanctuaryState _s;

    public void Init(SanctuaryState s)
    {
        _s = s;
    }

    void OnEnable()
    {
        // Does nothing until Init has supplied state with both the camp root and the fire.
        if (_s == null || _s.CampRoot == null || _s.EndFire == null)
            return;
        // spawners read physics overlaps in Start, so the pile must be final before this runs
        Physics.SyncTransforms();
        var fire = _s.EndFire.transform.position;
        foreach (var sp in _s.CampRoot.GetComponentsInChildren<SingleItemSpawner>(true))
        {
            if (sp.prefab == null || !sp.prefab.name.StartsWith("Backpack"))
                continue;
            var pos = sp.transform.position;
            // A backpack is left alone only if its spot is both free and open to the sky.
            if (Free(pos) && !Covered(pos))
                continue;
            Vector3? spot = null;
            // Searches rings of 0 to 6 m around the spawn point, 12 directions per ring and a
            // single probe at the centre, and stops at the first hit.
            for (var ring = 0f; ring <= 6f && spot == null; ring += 1f)
                for (var i = 0; i < (ring == 0f ? 1 : 12) && spot == null; i++)
                {
                    var a = i / 12f * Mathf.PI * 2f;
                    var probe = pos + new Vector3(Mathf.Cos(a) * ring, 0f,
                        Mathf.Sin(a) * ring) + Vector3.up * 8f;
                    // Each probe starts 8 m up and looks 14 m down, so it covers ground from 8 m
                    // above to 6 m below the spawn point; normal.y of 0.8 or more keeps slopes
                    // under about 37 degrees.
                    if (Physics.Raycast(probe, Vector3.down, out var hit, 14f, ~0,
                        QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.8f)
                    {
                        var p = hit.point + Vector3.up * 0.15f;
                        // The new spot must be at least 2.2 m from the fire.
                        if ((p - fire).sqrMagnitude >= 2.2f * 2.2f && Free(p))
                            spot = p;
                    }
                }
            if (spot != null)
            {
                Plugin.Log.LogInfo($"Campfire backpack lifted onto the summit: "
                    + $"{pos - fire} -> {spot.Value - fire} from the fire");
                sp.transform.position = spot.Value;
            }
            else
                Plugin.Log.LogWarning($"Campfire backpack: no free spot near {pos - fire} from the fire");
        }
    }

    static bool Free(Vector3 p)
    {
        // Checks a 0.35 m sphere centred 0.45 m up, roughly the volume of a backpack, against
        // every layer except triggers.
        return !Physics.CheckSphere(p + Vector3.up * 0.45f, 0.35f, ~0,
            QueryTriggerInteraction.Ignore);
    }

    static bool Covered(Vector3 p)
    {
        // Any solid hit within 6 m straight up counts as roofed over.
        return Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 6f, ~0,
            QueryTriggerInteraction.Ignore);
    }
}

/*
 * Puts cloned suitcases on the layout's loot spots, then places copies of the best-ranked luggage
 * in the scene on reward spots, each on a wooden stand raised to the surface found there, and
 * returns how many cases it placed. Templates are gathered once per accepted name, and template
 * choice and yaw come from a seeded rng. Loot and reward clones draw from one running view-id
 * counter, which only the first PhotonView of each clone receives, and only when Tfa is off. Each
 * stage adds a line to the report.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game
{
    // The reward: every loot spot of the layout gets a suitcase, cloned from the luggage the
    // vanilla slot holds.  Scene view ids run from 47100 up; under TFA they stay 0.
    public static class LootBuilder
    {
        /// <summary>
        /// Accepted template names, compared after the name is cut at its first '('.
        /// </summary>
        private static readonly string[] Templates = { "LuggageSmall", "LuggageBig" };

        public static int Build(MountainLayout L, SanctuaryState s, List<string> report)
        {
            // With no loot spots nothing is placed, including the rewards.
            if (L.LootSpots.Count == 0) { report.Add("loot: none (offerings off)"); return 0; }
            // Templates: one of each template name found in the vanilla slot.
            var templates = new List<GameObject>();
            foreach (var lug in s.VanillaParent.GetComponentsInChildren<Luggage>(true))
            {
                // Cuts at the first '(' and trims, e.g. "LuggageBig (1)" becomes "LuggageBig".
                var tn = lug.name.Split('(')[0].Trim();
                // Keeps only the first luggage found for each accepted name.
                if (System.Array.Exists(Templates, n => n == tn) && templates.TrueForAll(t => t.name.Split('(')[0].Trim() != tn))
                    templates.Add(lug.gameObject);
            }
            if (templates.Count == 0) { report.Add("loot: no luggage template in the vanilla slot"); return 0; }
            int nextId = 47100;
            var parent = new GameObject("Offerings");
            parent.transform.SetParent(s.Root.transform, false);
            var rng = Rng.For(s.Seed, "loot");
            int made = 0;
            foreach (var spot in L.LootSpots)
            {
                // Loot ids stop after 47900, capping loot cases at 801; the reward loop doesn't
                // check this cap.
                if (nextId > 47900) break;
                var tpl = templates[rng.Range(0, templates.Count)];
                var go = Object.Instantiate(tpl, parent.transform, false);
                go.name = $"{tpl.name.Split('(')[0].Trim()}_sakura_{nextId}";
                go.transform.localPosition = spot + Vector3.up * 0.05f;
                go.transform.localRotation = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
                // The template's world scale is used as the clone's local scale under the new
                // parent.
                go.transform.localScale = tpl.transform.lossyScale;
                var pvs = go.GetComponentsInChildren<PhotonView>(true);
                // Only the first view gets the id; the others are set to 0.
                for (int i = 0; i < pvs.Length; i++) pvs[i].sceneViewId = (i == 0 && !s.Tfa) ? nextId : 0;
                nextId++;
                made++;
            }
            report.Add($"loot: {made} suitcases (view ids {47100}..{nextId - 1}), " +
                       $"templates {string.Join(", ", templates.ConvertAll(x => x.name))}");
            // Rewards: the best luggage in the scene, one on each reward spot.
            if (L.RewardSpots.Count > 0)
            {
                GameObject reward = null;
                int rank = -1;
                // Rank: LuggageAncient 3, LuggageEpic 2, LuggageBig 1, anything else −1; equal
                // ranks keep the ordinally smaller name, and the cases cloned above are skipped.
                foreach (var lug in Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                {
                    if (lug == null || lug.transform.IsChildOf(parent.transform)) continue;
                    int r = lug.name.Split('(')[0].Trim() == "LuggageAncient" ? 3 : lug.name.Split('(')[0].Trim() == "LuggageEpic" ? 2 : lug.name.Split('(')[0].Trim() == "LuggageBig" ? 1 : -1;
                    if (r > rank || (r == rank && reward != null && string.CompareOrdinal(lug.name, reward.name) < 0)) { rank = r; reward = lug.gameObject; }
                }
                // Unranked luggage never wins, so without a ranked one the last template found is
                // used.
                if (reward == null) reward = templates[templates.Count - 1];
                // Raycasts see the colliders, so bring them in line with the transforms first.
                Physics.SyncTransforms();
                foreach (var (c, yaw) in L.RewardSpots)
                {
                    // Find the highest surface around the spot and put a stand on it.
                    var w = s.Frame.ToWorld(c);
                    float floor = float.NegativeInfinity;
                    // Five probes, at the spot and 0.6 m off along the four world axes, each cast
                    // from 1.5 m above down 4 m, so hits from 1.5 m above to 2.5 m below count;
                    // the highest wins.
                    foreach (var d in new[] { Vector3.zero, Vector3.right * 0.6f, Vector3.left * 0.6f, Vector3.forward * 0.6f, Vector3.back * 0.6f })
                        if (Physics.Raycast(w + d + Vector3.up * 1.5f, Vector3.down, out var h, 4f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                            floor = Mathf.Max(floor, h.point.y);
                    report.Add($"loot: reward stand at {c}: roof {(float.IsNegativeInfinity(floor) ? "NOT FOUND" : (floor - w.y).ToString("F2") + " m from the planned height")}");
                    var local = c;
                    // When no surface is hit, the case goes to the planned spot and no stand is
                    // built.
                    if (!float.IsNegativeInfinity(floor))
                    {
                        // The stand's top sits 0.2 m above the highest hit, and that world point
                        // becomes the case's frame-local position.
                        float topLocal = floor + 0.2f;
                        local = s.Frame.ToLocal(new Vector3(w.x, topLocal, w.z));
                        var stand = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        stand.name = $"reward_stand_{nextId}";
                        stand.layer = LayerMask.NameToLayer("Map");
                        stand.transform.SetParent(parent.transform, false);
                        // The 0.7 m tall cube is centred 0.35 m below, so its top lines up with
                        // the case position.
                        stand.transform.localPosition = local - Vector3.up * 0.35f;
                        stand.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                        stand.transform.localScale = new Vector3(1.7f, 0.7f, 1.2f);
                        var wood = MaterialLibrary.Current != null ? MaterialLibrary.Current.Get("wood") : null;
                        if (wood != null) stand.GetComponent<MeshRenderer>().sharedMaterial = wood;
                    }
                    var rewardCase = Object.Instantiate(reward, parent.transform, false);
                    rewardCase.name = $"{reward.name.Split('(')[0].Trim()}_sakura_reward_{nextId}";
                    rewardCase.transform.localPosition = local + Vector3.up * 0.05f;
                    rewardCase.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                    rewardCase.transform.localScale = reward.transform.lossyScale;
                    rewardCase.SetActive(true);
                    {
                        var pvs = rewardCase.GetComponentsInChildren<PhotonView>(true);
                        // Same id scheme as the loot cases; the stand's name uses this id too,
                        // since nextId only advances here.
                        for (int i = 0; i < pvs.Length; i++) pvs[i].sceneViewId = (i == 0 && !s.Tfa) ? nextId : 0;
                        nextId++;
                        made++;
                    }
                }
                report.Add($"loot: {L.RewardSpots.Count} reward suitcases ({reward.name.Split('(')[0].Trim()}) on the pagodas' top balconies");
            }
            return made;
        }
    }
}

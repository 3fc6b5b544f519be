using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// F6: the host pulls every scout back to the sanctuary's campfire through the game's own WarpPlayerRPC.
    /// Everywhere a ranger can end up - falling out of the world, a crawl through the stream - F6 is the way back.
    /// Host only.
    /// </summary>
    public sealed class HostWarp : MonoBehaviour
    {
        private void Update()
        {
            if (!Plugin.HostWarpKey.Value) return;
            var kb = Keyboard.current;
            if (kb != null && kb.f6Key.wasPressedThisFrame && PhotonNetwork.IsMasterClient) WarpEveryone();
        }

        /// <summary>Returns how many scouts were moved.</summary>
        public static int WarpEveryone()
        {
            var run = SanctuaryRuntime.Current;
            // A run with the Tfa flag set counts as no sanctuary here, as it does in GroundWatch.
            if (run == null || run.Root == null || run.Tfa) { Plugin.Log.LogInfo("F6: no sanctuary on this island, nobody warped."); return 0; }
            var fire = run.Layout.StartPoint;
            var all = Character.AllCharacters
                .Where(c => c != null && c.photonView != null && !c.isBot && c.IsRegisteredToPlayer && c.data != null && !c.data.dead)
                // Side by side at the fire, like a scouts' outing, not stacked on top of each other,
                // in actor order.
                .OrderBy(c => c.photonView.OwnerActorNr)
                .ToList();
            for (int i = 0; i < all.Count; i++)
            {
                // Scouts stand 1.2 m apart in a line centred on the fire, 1.5 m up. Three scouts
                // stand at -1.2, 0 and +1.2 m.
                var at = fire + new Vector3((i - (all.Count - 1) * 0.5f) * 1.2f, 1.5f, 0);
                // The position is changed from island-local to world space before sending; sending
                // to All moves the character on every client.
                all[i].photonView.RPC(nameof(Character.WarpPlayerRPC), Photon.Pun.RpcTarget.All, run.Frame.ToWorld(at), false);
            }
            Plugin.Log.LogInfo($"F6: {all.Count} scout(s) warped to the Shore campfire.");
            return all.Count;
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Setting a kokeshi down places one of our echoes ahead of the placer:
    /// song, note clouds, beacon, and 45 seconds later it is gone.
    /// </summary>
    public sealed class KokeshiPlace : ItemAction
    {
        public override void RunAction()
        {
            // Only the item's owner sends, so a set-down is broadcast once rather than by every
            // client.
            if (item == null || !item.photonView.IsMine) return;
            var c = item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
            if (c == null) return;
            var fwd = c.data.lookDirection_Flat;
            // A flat look direction near zero, as when looking straight up or down, would give a
            // bad normal, so the body's forward is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = c.transform.forward;
            var at = c.Center + fwd.normalized * 0.7f;
            // Prefer to sit it on the ground rather than waist-high in air.
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 4f,
                    HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap),
                    QueryTriggerInteraction.Ignore))
                at = hit.point;
            else at = c.Center + Vector3.down * 0.9f;
            // Yaw of the reversed look direction, so the doll faces back toward the placer.
            float yaw = Quaternion.LookRotation(-fwd).eulerAngles.y;
            // The start time travels in the message, so every client ages her from one moment
            // however late the message arrives.
            Net.ToAll((byte)Net.Msg.Kokeshi, at.x, at.y, at.z, yaw, KokeshiSong.Now);
        }
    }
}

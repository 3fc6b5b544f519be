using SakuraSanctuary.Gen;
using Zorro.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Someone can end up below the mountain's skin - off-graph corner scatter,
    /// or a connector that clips a slope. This watches the local character
    /// falling through the ground and, only while they are genuinely sinking
    /// with nothing below them, warps them back up onto it. Everyone near the
    /// surface is untouched.
    /// </summary>
    public sealed class FallCatcher : MonoBehaviour
    {
        private SanctuaryState _s;
        private float _next;

        public void Init(SanctuaryState s) => _s = s;

        private void Update()
        {
            if (_s == null || Time.time < _next) return;
            _next = Time.time + 0.25f;
            var c = Character.localCharacter;
            if (c == null || c.data.dead || !PetalStorm.OnOurSegment()) return;
            var grid = _s.Layout.Terrain;
            var lp = _s.ToLocal(c.Center);
            // Outside the terrain grid there is no surface height to compare with.
            if (!grid.Contains(lp.x, lp.z)) return;
            float surfaceY = grid.Sample(lp.x, lp.z);
            // Only below the skin by some real depth, not a tiny clip.
            if (lp.y > surfaceY - 4f) return;
            // Only while genuinely falling: not grounded, not climbing, and
            // sinking faster than 6 m/s.
            if (c.data.isGrounded || c.data.isClimbing || c.data.avarageVelocity.y > -6f) return;
            // If there is ground below within 60 m they will land on it, so
            // leave them be.
            if (Physics.Raycast(c.Center, Vector3.down, 60f,
                    HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap),
                    QueryTriggerInteraction.Ignore))
                return;
            // Placed 1.5 m above the sampled surface, converted back to world space.
            var world = _s.Frame.ToWorld(new Vector3(lp.x, surfaceY + 1.5f, lp.z));
            Plugin.Log.LogWarning($"fall catcher: scout {c.characterName} was {surfaceY - lp.y:F1} m inside the mountain at {lp} - set back onto the surface");
            // The warp ends in a hard landing on the skin, so no fall damage
            // from this one recovery.
            c.refs.movement.CapFallDamage(0f, 2f);
            // Sent to all clients so everyone moves the character.
            c.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, new object[] { world, false });
        }
    }
}

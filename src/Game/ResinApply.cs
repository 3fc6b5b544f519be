using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Sakura resin on the hands: for 20 seconds the wind pulls less and
    /// climbing is a little slower.
    /// </summary>
    public sealed class ResinApply : ItemAction
    {
        public override void RunAction()
        {
            // Only the owner of the item applies the resin, once for each use.
            if (item == null || !item.photonView.IsMine) return;
            var c = item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
            // The coating is applied to the local character only.
            if (c == null || !c.IsLocal) return;
            SakuraResin.Apply(c);
        }
    }
}

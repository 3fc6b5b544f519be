using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The Kami no Shizuku (spirit water): fills the stamina bar, adds 40 %
    /// extra, washes off injury, poison, cold, heat, drowsiness, spores,
    /// thorns and webs, and takes a quarter off hunger.
    /// </summary>
    public sealed class KamiDrink : ItemAction
    {
        private static readonly CharacterAfflictions.STATUSTYPE[] Washed =
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Thorns,
            CharacterAfflictions.STATUSTYPE.Web,
        };

        public override void RunAction()
        {
            // Only the owner applies the effect, so one use takes effect once.
            if (item == null || !item.photonView.IsMine) return; // one dose
            var c = item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
            // Status and stamina are changed only on the local character.
            if (c == null || !c.IsLocal) return;
            Drink(c);
        }

        public static void Drink(Character c)
        {
            var a = c.refs.afflictions;
            // 1 is the full bar, so each listed status is cleared; hunger drops by 0.25.
            foreach (var s in Washed) a.SubtractStatus(s, 1f, false, false);
            a.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.25f, false, false);
            c.AddStamina(1f);
            // 0.4 is the 40 % extra on top of a full bar.
            c.AddExtraStamina(0.4f);
            GrottoVfx.Puff(c.Center + Vector3.up * 0.3f, true);
            Plugin.Log.LogInfo("Kami no Shizuku: drunk - stamina full, +40 % extra, afflictions washed away");
        }
    }
}

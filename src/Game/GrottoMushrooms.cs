using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game
{
    /// <summary>Clones the Roots' mushroom trees into the grotto. It tries once
    /// after 4 s and once more after 25 s, then gives up and stays without
    /// them.</summary>
    public sealed class GrottoMushrooms : MonoBehaviour
    {
        /// <summary>
        /// Seconds after the first Update, not after scene load; each entry is one clone attempt,
        /// so the array length caps the retries.
        /// </summary>
        private static readonly float[] Tries = { 4f, 25f };
        private int _try;
        private float _start = -1f;
        public static int Placed;
        private void Update()
        {
            // _start is set on the first frame, which also clears the static count left over from
            // a previous grotto.
            if (_start < 0f)
            {
                _start = Time.time;
                Placed = 0;
            }
            // Once anything is placed, or every try is used up, no further attempt is made.
            if (Placed > 0 || _try >= Tries.Length || Time.time < _start + Tries[_try])
                return;
            _try++;
            Placed = GrottoBuilder.MushroomTrees();
            if (Placed > 0)
            {
                Plugin.Log.LogInfo(string.Format("grotto: {0} Roots mushroom trees cloned in", Placed));
                enabled = false;
                return;
            }
            if (_try >= Tries.Length)
            {
                Plugin.Log.LogInfo("grotto: no Roots mushroom trees on this island - the grotto stays without them");
                enabled = false;
            }
        }
    }
}

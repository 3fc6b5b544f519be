/*
 * Shared handles for one generated sanctuary: the builder reads its layout, frame and roots,
 * parents new objects under Root or CampRoot, and appends its progress lines to Report.
 */
using System.Collections.Generic;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Shared handles between the helper components of one generated sanctuary.
    /// </summary>
    public sealed class SanctuaryState
    {
        public string Scene;
        public ulong Seed;
        public SessionRules Rules;

        public GameObject Root;
        public GameObject VanillaParent;
        public GameObject CampRoot;
        public Biome.BiomeType Biome;
        public SlotFrame Frame;
        public MountainLayout Layout;
        public Campfire StartFire;
        public Campfire EndFire;

        public long LayoutMs;
        public long BuildMs;
        /// <summary>
        /// When false, the builder moves the vanilla amulet statue found under VanillaParent onto
        /// the summit.
        /// </summary>
        public bool Tfa;
        public readonly List<string> Report = new List<string>();

        public Vector3 ToLocal(Vector3 world) => Frame.ToLocal(world);
    }
}

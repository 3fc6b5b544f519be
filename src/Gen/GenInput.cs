/*
 * Plain settings for the terrain generator: size, end point, wall x-range, climb limit,
 * difficulty, feature flags and two coordinate-to-value lookups.
 */
using System;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>Settings handed to the terrain generator.</summary>
    public sealed class GenInput
    {
        public float Length = 423f;
        public float Height = 279.7f;
        public Vector3 EndLocal = new Vector3(0f, 279.7f, 423f);
        public float WallXMin = -128.8f;
        public float WallXMax = 154f;
        /// <summary>
        /// Both lookups return NaN for every input until they are replaced.
        /// </summary>
        public Func<float, float, float> External = (x, z) => float.NaN;
        public Func<float, float, float> FaceZ = (x, y) => float.NaN;
        public float MaxClimb = 7.6f;
        public float Difficulty = 1f;
        public bool Offerings = true;
        public bool ReportExpertLine = true;
    }
}

/*
 * Holds one placement of the grotto: a world position and a yaw about Y. ToSlot turns points from
 * the grotto's local frame into world space, and ToLocal undoes it. Both use the same cosine/sine
 * rotation that Rotation builds as a quaternion.
 */
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// 洞窟の配置: 位置と Y 軸回転、穴のマスクと立坑の高さ。
    public sealed class GrottoPlan
    {
        public Vector3 Pos;               // 配置の中心のワールド座標
        public Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);  // Yaw による回転
        public float Yaw;                 // Y 軸回転角(度)
        public bool[] Holes;              // 穴の 2D マスク
        public int HoleQuads;
        public float Buried;
        public float RouteDist;
        public float Platform;
        /// <summary>
        /// NaN means no value has been set yet; a reader should test it with float.IsNaN.
        /// </summary>
        public float ChimneyTop = float.NaN;
        public string ChimneyWhy = "";
        public float ChimneyLow = float.NaN;
        /// <summary>
        /// Rotates local x/z by Yaw, then adds Pos. Example: Yaw 90 and local (1,0,0) give Pos +
        /// (0,0,-1), which is where Rotation would send the same vector.
        /// </summary>
        public Vector3 ToSlot(Vector3 local)  // ローカル座標 → ワールド座標
        {
            float rad = Yaw * Mathf.Deg2Rad, c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            return Pos + new Vector3(local.x * c + local.z * s, local.y, -local.x * s + local.z * c);
        }
        /// <summary>
        /// Inverse of ToSlot, using the transposed rotation. World Pos + (0,0,-1) at Yaw 90 gives
        /// back (1,0,0).
        /// </summary>
        public Vector3 ToLocal(Vector3 slot)  // ワールド座標 → ローカル座標
        {
            Vector3 w = slot - Pos;
            float rad = Yaw * Mathf.Deg2Rad, c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            return new Vector3(w.x * c - w.z * s, w.y, w.x * s + w.z * c);
        }
    }
}

/*
 * Animates a mesh's uvs each frame so its texture slides downward over time; Init must run first,
 * and Update writes the shifted copy back to the mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// Scrolls the cascade mesh's uvs over time so it reads as running water; the back layer runs slower.
    public sealed class FallFlow : MonoBehaviour
    {
        Mesh _mesh;
        Vector2[] _base, _now;
        int _perLayer;
        float _speed;

        public void Init(Mesh mesh, List<Vector2> uv, int cols, int rows, float height)
        {
            _mesh = mesh;
            _base = uv.ToArray();
            _now = new Vector2[_base.Length];
            _perLayer = cols * rows * 2;
            // Height 3 or less gives speed 0.9, 20 or more gives 1.6, and 11.5 gives 1.25.
            _speed = Mathf.Lerp(0.9f, 1.6f, Mathf.InverseLerp(3f, 20f, height));
        }

        void Update()
        {
            if (_mesh == null) return;
            float t = Time.time;
            for (int i = 0; i < _base.Length; i++)
            {
                // Indices from cols*rows*2 onward move at 0.6 of the speed.
                float s = i < _perLayer ? _speed : _speed * 0.6f;
                _now[i] = new Vector2(_base[i].x, _base[i].y - t * s);
            }
            _mesh.uv = _now;
        }
    }
}

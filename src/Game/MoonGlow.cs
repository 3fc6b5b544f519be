using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The black mushroom does not glow by day. At night it carries a small
    /// green point light at its foot, lit only while the camera is near.
    /// </summary>
    public sealed class MoonGlow : MonoBehaviour
    {
        private Light _light;
        private float _next;

        private void Start()
        {
            var go = new GameObject("moonglow");
            go.transform.SetParent(transform, false);
            // Floor-level: it catches the ground and the mushroom's own skirt.
            go.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.55f, 1f, 0.6f);
            _light.range = 1.4f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (_light == null || Time.time < _next) return;
            // Cheap: light on/off a few times a second, not per frame.
            _next = Time.time + 0.25f;
            // Dark below Night 0.3, full from 0.6; at 0.45, night = 0.5.
            float night = Mathf.Clamp01((YozakuraNight.Night - 0.3f) / 0.3f);
            var cam = Camera.main;
            // Compared in squared distance: lit only within 30 m of the camera.
            bool near = cam != null && (cam.transform.position - transform.position).sqrMagnitude < 30f * 30f;
            // Disabled rather than only dimmed, so far or daytime lights cost nothing.
            _light.enabled = night > 0.01f && near;
            _light.intensity = 1.6f * night * (0.85f + 0.15f * Mathf.Sin(Time.time * 1.7f));
        }
    }
}

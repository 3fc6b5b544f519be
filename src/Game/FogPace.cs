using UnityEngine;

namespace SakuraSanctuary.Game;

// The slot's own fog pace. Only the speed the fog band climbs at is touched: inside the
// slot it runs at the vanilla speed times `FogSpeed` (never below a tenth of it), outside
// it is put back to the vanilla speed.
public sealed class FogPace : MonoBehaviour
{
    OrbFogHandler _fog;
    float _vanillaSpeed;
    float _nextLook;

    void Update()
    {
        if (_fog == null)
        {
            // The lookup runs at most once a second of unscaled time until a fog handler exists,
            // so a level without fog costs one search per second.
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 1f;
            _fog = FindAnyObjectByType<OrbFogHandler>();
            if (_fog == null) return;
            // The vanilla speed is read once, on the first find, before this pace has written to
            // it.
            _vanillaSpeed = _fog.speed;
        }
        // When Tfa owns the fog rate, this pace stays out of it.
        if (SanctuaryRuntime.Current is { Tfa: true }) return;
        float target = SanctuaryRuntime.InSlot
            ? _vanillaSpeed * Mathf.Max(0.1f, Plugin.FogSpeed.Value)
            : _vanillaSpeed;
        // Writes only on a real change, so the field is left alone while it already holds the
        // target.
        if (!Mathf.Approximately(_fog.speed, target)) _fog.speed = target;
    }
}

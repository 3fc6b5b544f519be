/*
 * Pauses the particle system on this object, children included, while it is both farther than Far
 * from the main camera and not visible, and plays it again otherwise, rechecking about every half
 * second.
 */
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>Pauses a particle system whenever its renderer isn't visible (and we're far from the camera), resumes otherwise.</summary>
    public sealed class ParticleSleep : MonoBehaviour
    {
        public float Far = 70f;
        ParticleSystem _ps;
        Renderer _r;
        float _next;

        void Awake() { _ps = GetComponent<ParticleSystem>(); _r = GetComponent<Renderer>(); }

        void Update()
        {
            if (Time.unscaledTime < _next || _ps == null) return;
            // The random 0 to 0.2 s jitter spreads the checks of many instances across frames.
            _next = Time.unscaledTime + 0.5f + Random.value * 0.2f;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Squared distances are compared, so Far 70 means 4900; without a Renderer the system
            // never sleeps.
            bool sleep = (cam.transform.position - transform.position).sqrMagnitude > Far * Far && _r != null && !_r.isVisible;
            if (sleep && !_ps.isPaused) _ps.Pause(true);
            else if (!sleep && _ps.isPaused) _ps.Play(true);
        }
    }
}

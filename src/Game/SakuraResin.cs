/*
 * Runs the resin coating's timed effects. Apply sets a shared expiry 20 seconds ahead and cuts the
 * character's climb speed modifier. It also broadcasts the owner's actor number, so every client
 * draws the hand sparkle. The state is static, so a repeat Apply while coated refreshes the timer
 * without cutting climb speed twice. WindFactor and Active read that same expiry. One persistent
 * runner object, created on the first Apply, watches for expiry in Update and adds the cut back to
 * the stored character.
 */
using Photon.Pun;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    public sealed class SakuraResin : MonoBehaviour
    {
        public const float Seconds = 20f;
        public const float WindCut = 0.35f;     // 1 - 0.65
        public const float ClimbSlow = 0.10f;   // 10 % off climb speed

        private static SakuraResin _runner;
        private static bool _hooked;
        /// <summary>
        /// On the Time.time clock. It starts at 0, so Active is false until the first Apply.
        /// </summary>
        private static float _until;
        private static bool _slowed;
        private static Character _who;

        /// <summary>Wind ramp: 1 normally, 0.65 while coated.</summary>
        public static float WindFactor => Time.time < _until ? 1f - WindCut : 1f;

        /// <summary>Is the coating active right now?</summary>
        public static bool Active => Time.time < _until;

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // The coating's sparkle is drawn from the message.
            Net.On(Net.Msg.Resin, (d, _) => Sparkle((int)d[1]));
        }

        public static void Apply(Character c)
        {
            // The runner gives the climbing speed back when the coating wears off.
            if (_runner == null)
            {
                var go = new GameObject("SakuraResinRunner");
                DontDestroyOnLoad(go);
                _runner = go.AddComponent<SakuraResin>();
            }
            _until = Time.time + Seconds;
            // The restore in Update goes to the character stored here.
            _who = c;
            // _slowed guards the subtraction, so the modifier drops by ClimbSlow once per coating,
            // however often Apply runs.
            if (!_slowed)
            {
                c.refs.climbing.climbSpeedMod -= ClimbSlow;
                _slowed = true;
            }
            // 0 when there is no owner; Sparkle then finds no match and falls back to the local
            // character only offline.
            int actor = c.photonView != null && c.photonView.Owner != null
                ? c.photonView.Owner.ActorNumber : 0;
            Net.ToAll((byte)Net.Msg.Resin, actor);
            Plugin.Log.LogInfo($"resin: on {c.characterName}'s hands for {Seconds} s (wind x{1f - WindCut}, climbing -{ClimbSlow:P0})");
        }

        private void Update()
        {
            // Checked every frame, but it acts once per coating: after expiry it clears _slowed.
            if (!_slowed || Time.time < _until) return;
            // Add back exactly what was removed, so the shared modifier does not drift.
            if (_who != null) _who.refs.climbing.climbSpeedMod += ClimbSlow;
            _slowed = false;
            Plugin.Log.LogInfo("resin: worn off");
        }

        private static void Sparkle(int actor)
        {
            Character who = null;
            foreach (var c in Character.AllCharacters)
                if (c != null && c.photonView != null && c.photonView.Owner != null
                    && c.photonView.Owner.ActorNumber == actor) { who = c; break; }
            // Offline there may be no owner numbers to match, so the local character is used.
            if (who == null && !SessionRules.Online) who = Character.localCharacter;
            if (who == null) return;
            // Both hands coated: a warm glimmer riding the resin.
            foreach (var bp in new[] { BodypartType.Hand_L, BodypartType.Hand_R })
            {
                var part = who.GetBodypart(bp);
                if (part == null) continue;
                var go = new GameObject("resin_sparkle");
                go.transform.SetParent(part.transform, false);
                var ps = go.AddComponent<ParticleSystem>();
                // Stopped first because Unity refuses a change to main.duration while the system
                // is playing.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // At 7 per second for 20 s, each hand gets about 140 particles. The object is
                // removed a second after, once the 0.8 s particles have gone.
                main.duration = Seconds;
                main.loop = false;
                main.startLifetime = 0.8f;
                main.startSpeed = 0.15f;
                main.startSize = 0.035f;
                main.startColor = new Color(1f, 0.6f, 0.55f, 0.9f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = ps.emission;
                em.rateOverTime = 7f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.06f;
                var mat = WaterBuilder.SprayMaterial();
                if (mat != null) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                ps.Play();
                Destroy(go, Seconds + 1f);
            }
        }
    }
}

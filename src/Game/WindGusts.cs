/*
 * Runs timed wind gusts near the layout's wind faces. On the master client, or when the session is
 * offline, Update rolls the next gust time, PickFace chooses a face near a living character, and
 * the face, yaw and duration go out through Net.ToAll. The handler registered in Init hands them
 * to Begin on the latest instance, which sets the direction and the time windows, plays the sound
 * and starts Streak; Update then pushes only the local character.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// Rare gust of wind: pushes climbing adventurers off the tree (or along flat ground), with petal
    /// particles and a short warning so the hit doesn't feel cheap. Hardness scales chance and strength.
    public sealed class WindGusts : MonoBehaviour
    {
        /// <summary>
        /// Mathf.Lerp clamps its factor, so values below 0 or above 1 act like 0 or 1 in the chance
        /// and strength scaling.
        /// </summary>
        public static float Hardness = 0.5f;
        SanctuaryState _s;
        int _face = -1;
        float _next, _until, _warnUntil;
        Vector3 _dir;
        AudioSource _audio;

        /// <summary>
        /// The Gust handler is registered once per process and reads _current, so a later Init
        /// redirects it to the newest instance.
        /// </summary>
        static bool _hooked;
        static WindGusts _current;

        public void Init(SanctuaryState s)
        {
            _s = s;
            _current = this;
            if (!_hooked)
            {
                _hooked = true;
                Net.On(Net.Msg.Gust, (d, sender) => { if (_current != null) _current.Begin((int)d[1], (float)d[2], (float)d[3]); });
            }
            _next = Time.time + 40f;
        }

        void Update()
        {
            if (_s == null || !SanctuaryRuntime.OwnWeather) return;
            if ((!SessionRules.Online || PhotonNetwork.IsMasterClient) && Time.time > _next)
            {
                // At Hardness 0.5 the factor is 1.075, so the next roll comes 30.1 to 59.1 seconds
                // later; Hardness 1 shortens that to 18.2 to 35.75.
                _next = Time.time + Random.Range(28f, 55f) * Mathf.Lerp(1.5f, 0.65f, Hardness);
                int face = PickFace();
                // With no face near anyone, nothing is sent and the timer still waits for the next
                // roll.
                if (face >= 0)
                {
                    float yaw = Random.Range(0f, 360f), secs = Random.Range(3.5f, 5.5f);
                    Net.ToAll((byte)Net.Msg.Gust, face, yaw, secs);
                }
            }
            if (_face < 0 || Time.time > _until) return;
            var c = Character.localCharacter;
            if (c == null || c.data.dead) return;
            var (pos, outward) = _s.Layout.WindFaces[_face];
            Vector3 place = _s.Frame.ToWorld(pos);
            if (Vector3.Distance(c.Center, place) > 28f) return;
            if (Time.time < _warnUntil) return; // 2 s warning before the push
            // The grotto mouth is a climber's decompression chamber: safe ledge, no yeet zone.
            if (GrottoBuilder.Inside(c.Center)) return;
            // Airborne characters take the hardest push and grounded ones the weakest; at Hardness
            // 0.5 the scale is 1, so a climber gets 9 times SakuraResin.WindFactor.
            float push = (c.data.isClimbing ? 9f : c.data.isGrounded ? 4f : 16f) * Mathf.Lerp(0.7f, 1.3f, Hardness) * SakuraResin.WindFactor;
            c.AddForceAtPosition(_dir * push, c.Center, 2f);
            if (c.data.isClimbing) c.UseStamina(0.06f * Time.deltaTime, true, false);
        }

        int PickFace()
        {
            var faces = _s.Layout.WindFaces;
            // Up to 12 random faces are tried; a face counts once any living character stands
            // within 30 units of it.
            for (int tries = 0; tries < 12; tries++)
            {
                int i = Random.Range(0, faces.Count);
                Vector3 place = _s.Frame.ToWorld(faces[i].Item1);
                foreach (var ch in Character.AllCharacters)
                    if (ch != null && !ch.data.dead && Vector3.Distance(ch.Center, place) < 30f) return i;
            }
            return -1;
        }

        void Begin(int face, float yaw, float seconds)
        {
            // Face indices come from the Gust message, so ones outside the local layout are
            // ignored.
            if (face < 0 || face >= _s.Layout.WindFaces.Count) return;
            (Vector3 pos, Vector3 outward) = _s.Layout.WindFaces[face];
            Vector3 o = _s.Frame.DirToWorld(outward);
            Vector3 tangent = Vector3.Cross(Vector3.up, o).normalized;
            _face = face;
            // The sign of sin(yaw) picks one of the two tangents along the face, positive for yaw
            // 0 to 180 degrees and negative for 180 to 360, and a 0.35 outward share tilts the
            // push off the face.
            _dir = (tangent * (Mathf.Sin(yaw * Mathf.Deg2Rad) >= 0 ? 1f : -1f) + o * 0.35f).normalized;
            _warnUntil = Time.time + 2f;
            // The push window opens after the 2-second warning and lasts the sent number of
            // seconds.
            _until = _warnUntil + seconds;
            Vector3 place = _s.Frame.ToWorld(pos);
            // The audio source is made once and then only moved to each new face.
            if (_audio == null)
            {
                var go = new GameObject("gust_audio");
                go.transform.SetParent(transform, false);
                _audio = go.AddComponent<AudioSource>();
                _audio.spatialBlend = 1f;
                _audio.maxDistance = 70f;
                _audio.rolloffMode = AudioRolloffMode.Linear;
                GameSounds.Route(_audio, true);
            }
            _audio.transform.position = place;
            if (Plugin.Ambience.Value) GameSounds.OneShot(_audio, SanctuaryAudio.Gust, 0.6f * Plugin.AmbientVolume.Value * Plugin.WindVolume.Value);
            StartCoroutine(Streak(place));
        }

        IEnumerator Streak(Vector3 at)
        {
            var tex = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
            var mat = WaterBuilder.SpriteMaterial("Sakura_gust_petals", tex);
            if (mat == null || tex == null) yield break;
            var go = new GameObject("gust_petals");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.duration = _until - Time.time;
            m.loop = false;
            m.startLifetime = 2.5f;
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
            m.startColor = new Color(1f, 0.85f, 0.9f, 1f);
            m.maxParticles = 250;
            var e = ps.emission;
            e.rateOverTime = 90f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(20f, 14f, 6f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(_dir.x * 9f, _dir.x * 14f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.5f, 1.2f);
            vel.z = new ParticleSystem.MinMaxCurve(_dir.z * 9f, _dir.z * 14f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            var pm = new Material(mat);
            if (pm.HasProperty("_MainTex")) pm.SetTexture("_MainTex", tex);
            r.sharedMaterial = pm;
            ps.Play();
            // The extra 3 seconds outlast the 2.5-second particle lifetime before the object is
            // destroyed.
            yield return new WaitForSeconds(_until - Time.time + 3f);
            Object.Destroy(go);
        }
    }
}

/*
 * Runs a one-time 15-second grotto cave-in as the local player sees it. Begin adds this component
 * to GrottoBuilder.Holder, and only once until Reset clears Started. Start builds a rumble source,
 * two particle systems and, if the scout is near, a HUD. Update turns elapsed time into a 0–1
 * progress value that drives the countdown, dust, pebbles, rumble, shakes and thuds, and calls
 * Collapse once when progress reaches 1. Collapse calls Seal to drop boulders and colliders, then
 * warps and hurts a scout still inside, after which Update fades everything out and removes the
 * component.
 */
using SakuraSanctuary.Gen;
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game
{
    /// <summary>The grotto's timer. Near the relic there is a warning on the HUD:
    /// a terse line and a countdown that turns red. Dust and pebbles fall, the
    /// mountain rumbles louder, the camera shakes and rocks thud from high up.
    /// When the time runs out, boulders seal the arch and the chimney, each with
    /// a collider. A scout still inside is warped to the dig spot, knocked down
    /// and hurt.</summary>
    public sealed class GrottoCaveIn : MonoBehaviour
    {
        public const float Seconds = 15f;
        public static int Buried;
        public static float StrongestShake;
        public static string DevHud;
        public static bool Started { get; private set; }
        /// <summary>
        /// Clears Started, so the next Begin can run again, and zeroes the counters; DevHud is left
        /// as it is.
        /// </summary>
        public static void Reset()
        {
            Started = false;
            Buried = 0;
            StrongestShake = 0f;
            SealRocks = 0;
        }

        public static void Begin(Vector3 relic)
        {
            // Does nothing if a cave-in has already started or the grotto has no Holder, so one
            // relic pickup can't start two timers.
            if (Started || GrottoBuilder.Holder == null)
                return;
            Started = true;
            // The component lives on the Holder, so it goes away with it; _relic is set here,
            // before Start runs on the next frame and reads it through Near.
            var c = GrottoBuilder.Holder.AddComponent<GrottoCaveIn>();
            c._relic = relic;
            Plugin.Log.LogInfo(string.Format("Bruce The Meanie was taken from his case: the grotto caves in in {0:F0} s", Seconds));
        }

        private Vector3 _relic;
        /// <summary>
        /// _nextShake starts at 0, so the first shake fires on the first frame the camera is
        /// inside.
        /// </summary>
        private float _t0, _nextShake, _nextThud;
        private bool _down;
        /// <summary>
        /// A negative value means no collapse yet; Collapse sets it 1.5 s ahead, and that moment
        /// starts the 5-second fade.
        /// </summary>
        private float _fadeOut = -1f;
        private AudioSource _rumble;
        private ParticleSystem _dust, _pebbles;
        private GameObject _hud;
        private TextMeshProUGUI _line, _count;

        private void Start()
        {
            _t0 = Time.time;
            _nextThud = Time.time + 1.2f;
            if (SanctuaryAudio.Rumble != null)
            {
                var go = new GameObject("cavein_rumble");
                go.transform.SetParent(transform, false);
                _rumble = go.AddComponent<AudioSource>();
                _rumble.clip = SanctuaryAudio.Rumble;
                _rumble.loop = true;
                // A fully 2D source is heard the same everywhere; its volume starts at 0 and
                // Update ramps it toward its target.
                _rumble.spatialBlend = 0f;
                _rumble.volume = 0f;
                _rumble.dopplerLevel = 0f;
                GameSounds.Route(_rumble, false);
                _rumble.Play();
            }
            _dust = Fall("cavein_dust", new Color(0.86f, 0.8f, 0.72f, 0.5f), 0.08f, 0.3f, 0.25f, 2.6f, 500);
            _pebbles = Fall("cavein_pebbles", new Color(0.45f, 0.4f, 0.36f, 1f), 0.06f, 0.15f, 1f, 1.6f, 150);
            // The HUD is built only if the scout is within 40 m or inside at this moment; if not,
            // _hud stays null for good, and neither the countdown nor the ESCAPED/BURIED line ever
            // shows.
            if (Near(40f))
                Hud();
        }

        private void Hud()
        {
            _hud = new GameObject("cavein_hud");
            _hud.transform.SetParent(transform, false);
            var cv = _hud.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 50;
            var sc = _hud.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            TMP_FontAsset font = null;
            // If any of this chain throws, font stays null and Text keeps TextMeshPro's default
            // font.
            try { font = GUIManager.instance.heroText.font; } catch { }
            _line = Text("line", font, 34f, new Vector2(0, -70));
            _count = Text("count", font, 64f, new Vector2(0, -130));
            _line.text = "THE GROTTO IS COLLAPSING - GET OUT!";
        }

        private TextMeshProUGUI Text(string name, TMP_FontAsset font, float size, Vector2 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_hud.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
                t.font = font;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.color = new Color(0.96f, 0.93f, 0.85f, 1f);
            t.outlineWidth = 0.18f;
            t.outlineColor = new Color32(30, 20, 15, 220);
            t.enableWordWrapping = false;
            var r = t.rectTransform;
            // Anchor and pivot are the top centre, so negative y moves down from the top edge: the
            // line sits 70 px and the count 130 px below it at the 1920x1080 reference size.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            // The box is 1.4 times the font size tall, e.g. 34 gives 47.6 px, and 1400 px wide
            // because word wrapping is off.
            r.sizeDelta = new Vector2(1400f, size * 1.4f);
            r.anchoredPosition = at;
            return t;
        }

        private bool Near(float d)
        {
            // Being inside counts as near at any distance from the relic.
            if (GrottoBuilder.CameraInside())
                return true;
            var ch = Character.localCharacter;
            // Squared distances are compared, so 40 m checks against 1600 without a square root.
            return ch != null && (ch.Center - _relic).sqrMagnitude < d * d;
        }

        private ParticleSystem Fall(string name, Color col, float sMin, float sMax, float gravity, float life, int max)
        {
            var go = new GameObject(name) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its modules are set, and Play at the end
            // starts it with the finished settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.maxParticles = max;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            m.startSize = new ParticleSystem.MinMaxCurve(sMin, sMax);
            m.startColor = col;
            m.gravityModifier = gravity;
            // World space keeps particles where they were emitted while Update moves the emitter
            // with the camera.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(12f, 0.5f, 12f);
            var em = ps.emission;
            // Emission starts at zero; Update sets the real rate each frame.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            var colorLife = ps.colorOverLifetime;
            colorLife.enabled = true;
            var g = new Gradient();
            // Alpha goes from 0 to full at 15% of a particle's life and back to 0 at its end, so
            // dust fades in and out; the white keys leave startColor unchanged.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colorLife.color = g;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = GrottoVfx.Mat(GrottoVfx.DotTex(), false);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        private void Update()
        {
            // Progress p, clamped: 7.5 s after Start gives 0.5, and 15 s or more gives 1.
            var p = Mathf.Clamp01((Time.time - _t0) / Seconds);
            bool inside = GrottoBuilder.CameraInside();
            bool near = Near(40f);
            if (_hud != null)
            {
                if (!_down)
                {
                    // Rounds the seconds left up: with 3.2 s gone, 11.8 remain and 12 is shown, so
                    // 0 only appears once time is up.
                    int sec = Mathf.CeilToInt(Seconds - (Time.time - _t0));
                    _count.text = sec.ToString();
                    // a heart-beat pulse each second
                    float beat = 1f - ((Seconds - (Time.time - _t0)) % 1f);
                    _count.transform.localScale = Vector3.one * (1f + 0.18f * beat * beat);
                    _count.color = Color.Lerp(new Color(0.96f, 0.93f, 0.85f), new Color(1f, 0.42f, 0.32f), p);
                    _hud.SetActive(near);
                }
                else if (Time.time > _hudUntil)
                {
                    Destroy(_hud);
                    _hud = null;
                }
                // Runs after the destroy above too, so DevHud ends up empty once the HUD is gone.
                DevHud = _hud != null && _hud.activeSelf ? _line.text + " " + _count.text : "";
            }
            var cam = Camera.main;
            if (cam != null)
            {
                // Both emitters sit 5 m above the camera, so their 12 x 12 m box rains onto the
                // view wherever the scout goes.
                var eye = cam.transform.position + Vector3.up * 5f;
                _dust.transform.position = eye;
                _pebbles.transform.position = eye;
            }
            // vol stays 1 until _fadeOut, since a negative elapsed time clamps to 1, then falls to
            // 0 over 5 s: 4 s after Collapse it is 0.5.
            float vol = _fadeOut < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _fadeOut) / 5f);
            var em = _dust.emission;
            // Dust only falls inside: 25 per second at p 0, 67.5 at p 0.5 and 110 at p 1, all
            // scaled by vol.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(inside ? Mathf.Lerp(25f, 110f, p) * vol : 0f);
            var em2 = _pebbles.emission;
            // Pebbles rise with p squared, so p 0.5 gives 7.75 per second; they stop at the
            // collapse.
            em2.rateOverTime = new ParticleSystem.MinMaxCurve(inside && !_down ? Mathf.Lerp(3f, 22f, p * p) : 0f);
            if (_rumble != null)
            {
                // Inside, the target goes from 0.30 to 0.65; near but outside it is 0.1.
                // MoveTowards at 0.4 per second takes about 1.6 s to go from silence to 0.65.
                float want = (inside ? Mathf.Lerp(0.30f, 0.65f, p) : (near ? 0.1f : 0f)) * vol;
                _rumble.volume = Mathf.MoveTowards(_rumble.volume, want * GameSounds.Mod, Time.deltaTime * 0.4f);
                _rumble.pitch = Mathf.Lerp(0.85f, 1.05f, p);
            }
            if (!_down)
            {
                if (inside && Time.time > _nextShake && GamefeelHandler.instance != null)
                {
                    _nextShake = Time.time + 0.3f;
                    // p squared keeps early shakes mild: p 0.5 gives 2.15, p 1 gives 5.
                    float mag = Mathf.Lerp(1.2f, 5.0f, p * p);
                    // StrongestShake keeps the peak across frames and cave-ins until Reset.
                    StrongestShake = Mathf.Max(StrongestShake, mag);
                    GamefeelHandler.instance.AddPerlinShake(mag, 0.45f, 12f);
                }
                // thuds from high up, coming faster as the timer runs down
                if (inside && Time.time > _nextThud && cam != null)
                {
                    // The gap is 2.08–3.25 s at p 0 and 0.72–1.125 s at p 1 after the random
                    // factor.
                    _nextThud = Time.time + Mathf.Lerp(2.6f, 0.9f, p) * UnityEngine.Random.Range(0.8f, 1.25f);
                    var spot = UnityEngine.Random.insideUnitSphere * 7f;
                    // y is folded positive and set to 2–4.8 m above the camera, while x and z stay
                    // within 7 m.
                    spot.y = Mathf.Abs(spot.y) * 0.4f + 2f;
                    GameSounds.At(SanctuaryAudio.RockFall, cam.transform.position + spot, Mathf.Lerp(0.35f, 0.6f, p), 30f);
                    // Each thud also throws a burst of 12 pebbles on top of the steady rate.
                    _pebbles.Emit(12);
                }
                if (p >= 1f)
                {
                    // Collapse sets _down, so this branch, and the collapse, runs only once.
                    Collapse(inside, cam);
                }
            }
            else if (_fadeOut >= 0f && Time.time - _fadeOut > 6f)
            {
                if (_rumble != null)
                    Destroy(_rumble.gameObject);
                // The delays let particles already falling finish before their systems go.
                Destroy(_dust.gameObject, 3f);
                Destroy(_pebbles.gameObject, 2f);
                Destroy(this);
            }
        }

        /// <summary>
        /// Counts each boulder actually spawned, at the arch and in the chimney; Reset zeroes it.
        /// </summary>
        public static int SealRocks;

        /// <summary>The collapse itself: boulders at the arch and the chimney, a
        /// collider across each so walking out is over piled-up rocks, not through
        /// air.</summary>
        private void Seal()
        {
            var t = GrottoBuilder.Holder.transform;
            var pile = new GameObject("grotto_rubble") { layer = GrottoBuilder.Layer };
            pile.transform.SetParent(t, false);
            // Seeding from the plan's position gives the same rock sizes, yaws, tilts and template
            // choices for the same grotto; with no plan the seed is 7.
            var rng = new System.Random(GrottoBuilder.Plan != null
                ? (int)(GrottoBuilder.Plan.Pos.x * 31 + GrottoBuilder.Plan.Pos.z * 17) : 7);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // The 14 positions are paired by index with the 14 scales below, so the two arrays
            // must keep the same length; i * 0.07 staggers the drops up to 0.91 s.
            Vector3[] at =
            {
                new Vector3(-1.5f, 0.2f, 0.9f), new Vector3(1.5f, 0.2f, 0.9f), new Vector3(0f, 0.1f, 0.6f), new Vector3(0, 0.3f, 1.8f),
                new Vector3(-0.9f, 1.4f, 1.2f), new Vector3(0.9f, 1.4f, 1.2f), new Vector3(0f, 2.2f, 1.4f), new Vector3(0.2f, 0.6f, -0.3f),
                new Vector3(-1.2f, 0f, -0.5f), new Vector3(1.2f, 0f, -0.5f), new Vector3(0f, 1.3f, -0.2f), new Vector3(-0.8f, 2.4f, 0.3f),
                new Vector3(0.8f, 2.5f, 0.4f), new Vector3(0f, 3.1f, 0.9f)
            };
            float[] scale = { 1.1f, 1.1f, 1.2f, 1.3f, 0.8f, 0.8f, 0.7f, 0.65f, 0.95f, 0.95f, 0.9f, 0.7f, 0.7f, 0.65f };
            for (int i = 0; i < at.Length; i++)
                Rock(pile.transform, at[i], scale[i] * R(0.9f, 1.1f), R(0f, 360f), i * 0.07f, rng);
            // One box closes the arch: x from -3 to 3, y from -0.25 to 4.25 and z from 0.4 to 2.0
            // in local space, whatever the rocks look like.
            var col = pile.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 2.0f, 1.2f);
            col.size = new Vector3(6f, 4.5f, 1.6f);
            // A NaN ChimneyTop means no chimney, so no cap is built.
            if (GrottoBuilder.Plan != null && !float.IsNaN(GrottoBuilder.Plan.ChimneyTop))
            {
                var cc = GrottoShape.Chimney;
                // The cap height is local to the Holder and at least 9 m: a chimney top 15 m above
                // Pos gives 12.8.
                float capY = Mathf.Max(9f, GrottoBuilder.Plan.ChimneyTop - GrottoBuilder.Plan.Pos.y - 2.2f);
                for (int k = 0; k < 4; k++)
                {
                    float az = k * 90f + R(-20f, 20f);
                    // Three rocks sit 0.945 m out at about 90° steps, each turned up to ±20°; the
                    // fourth, k 3, sits in the centre, 1 m higher.
                    var off = Quaternion.Euler(0f, az, 0f) * Vector3.forward * (k == 3 ? 0f : 1.05f * 0.9f);
                    Rock(pile.transform, new Vector3(cc.x, capY + (k == 3 ? 1f : 0f), cc.z) + off,
                        0.75f, R(0f, 360f), 0.1f * k, rng);
                }
                var cap = pile.AddComponent<BoxCollider>();
                cap.center = new Vector3(cc.x, capY + 0.6f, cc.z);
                // A 5.04 m square, 2.5 m tall box centred 0.6 m above capY plugs the chimney.
                cap.size = new Vector3(5.6f * 0.9f, 2.5f, 5.6f * 0.9f);
            }
        }

        /// <summary>One boulder - real cave rock, dropped in.</summary>
        private void Rock(Transform parent, Vector3 at, float scale, float yaw, float delay, System.Random rng)
        {
            // rng.Next(0, 4) picks one of four boulder templates; if none is found, the rock is
            // skipped and not counted.
            var tpl = PropBuilder.Template("rock_boulder_" + rng.Next(0, 4), GrottoBuilder.Mats, GrottoBuilder.Layer, GrottoBuilder.Templates);
            if (tpl == null)
                return;
            var rock = Object.Instantiate(tpl, parent, false);
            rock.name = "rubble_rock";
            rock.transform.localRotation = Quaternion.Euler(
                (float)rng.NextDouble() * 30f - 15f, yaw, (float)rng.NextDouble() * 30f - 15f);
            rock.transform.localScale = Vector3.one * scale;
            rock.SetActive(true);
            SealRocks++;
            rock.AddComponent<RubbleDrop>().Init(at, delay);
        }

        /// <summary>Drops the stone in from 4 m above its spot, easing into place.</summary>
        private sealed class RubbleDrop : MonoBehaviour
        {
            private Vector3 _at;
            private float _t0;
            public void Init(Vector3 at, float delay)
            {
                _at = at;
                _t0 = Time.time + delay;
                // The rock starts 4 m above its spot and stays there until its delay passes,
                // because f clamps to 0.
                transform.localPosition = at + Vector3.up * 4f;
            }
            private void Update()
            {
                float f = Mathf.Clamp01((Time.time - _t0) / 0.45f);
                // Height is 4(1 − f²): slow at first, then faster, e.g. 3 m at f 0.5, landing 0.45
                // s after its delay.
                transform.localPosition = _at + Vector3.up * (4f * (1f - f * f));
                if (f >= 1f)
                    Destroy(this);
            }
        }

        private void Collapse(bool inside, Camera cam)
        {
            _down = true;
            // The fade starts 1.5 s later, so the collapse burst plays at full strength first.
            _fadeOut = Time.time + 1.5f;
            if (inside && cam != null)
            {
                GameSounds.At(SanctuaryAudio.RockFall, cam.transform.position + Vector3.up * 3f, 0.85f, 30f);
                GameSounds.At(SanctuaryAudio.RockFall, cam.transform.position + cam.transform.right * 4f, 0.6f, 30f);   // a second one, off to the side
                if (GamefeelHandler.instance != null)
                    GamefeelHandler.instance.AddPerlinShake(9f, 1.2f, 14f);
                StrongestShake = Mathf.Max(StrongestShake, 9f);
                _dust.Emit(260);
                _pebbles.Emit(90);
            }
            Seal();
            var ch = Character.localCharacter;
            // Dead scouts are skipped; only a living scout inside the grotto is counted in Buried
            // and moved.
            if (ch != null && !ch.data.dead && GrottoBuilder.Inside(ch.Center))
            {
                Buried++;
                var dig = GrottoBuilder.Holder.transform.TransformPoint(new Vector3(0f, 1.3f, -5.6f));
                // Casts down 10 m from 3 m above the dig spot, hitting every layer but not
                // triggers, and lands 1.2 m above the ground; on a miss the raw point is used.
                if (Physics.Raycast(dig + Vector3.up * 3f, Vector3.down, out var gh, 10f, ~0, QueryTriggerInteraction.Ignore))
                    dig = gh.point + Vector3.up * 1.2f;
                ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, dig, false);
                ch.StartCoroutine(Hurt(ch));
                if (_hud != null)
                {
                    _hud.SetActive(true);
                    _line.text = "BURIED BY BRUCE";
                    _count.text = "";
                }
                Plugin.Log.LogInfo("Grotto cave-in: the local scout was still inside - buried for a moment");
            }
            else
            {
                if (_hud != null)
                {
                    _hud.SetActive(true);
                    _line.text = "ESCAPED!";
                    _count.text = "";
                }
                Plugin.Log.LogInfo("Grotto cave-in: the local scout got out in time");
            }
            // Both results stay on screen for 4 s before Update removes the HUD.
            _hudUntil = Time.time + 4f;
        }
        /// <summary>
        /// -1 until Collapse sets it.
        /// </summary>
        private float _hudUntil = -1f;

        /// <summary>A scout still inside when the arch comes down: wait out the
        /// WarpPlayerRPC tween (statusesLocked, at most 5 s), then knock the scout
        /// down with Fall(5) and add a little injury.</summary>
        private static IEnumerator Hurt(Character c)
        {
            // The short wait gives the warp RPC time to lock statuses before the loop checks them.
            yield return new WaitForSeconds(0.2f);
            // Waits while statusesLocked holds, but for at most about 5 s, counted in frame times.
            for (float t = 0f; t < 5f && c != null && c.statusesLocked; t += Time.deltaTime)
                yield return null;
            // Stops if the scout is gone or died during the wait.
            if (c == null || c.data.dead)
                yield break;
            c.Fall(5f, 0f);
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
        }
    }
}

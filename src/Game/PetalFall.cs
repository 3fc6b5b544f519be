/*
 * Three cosmetic petal effects. PetalFace tracks how covered the local player's view is and draws
 * that as a seeded screen overlay. It broadcasts the amount over Net, so every client keeps a
 * per-actor table and shows a clump on each covered remote player's head. BrushPetals sits on such
 * a clump: a local interaction broadcasts -1 for that actor, so the owner clears and everyone else
 * drops the clump. PetalFall runs a world-space particle system kept above and ahead of the
 * camera, its rate scaled by quality, density, theme, camera height and the grotto.
 */
using System.Collections.Generic;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>Petals that build up over the local player's view and melt away slowly, and show as a clump on the heads of other covered players; anyone can brush that clump off. Purely cosmetic.</summary>
    public sealed class PetalFace : MonoBehaviour
    {
        /// <summary>
        /// _hooked keeps the Face handler registered once across instances; the handler acts
        /// through _current, the most recently initialised PetalFace.
        /// </summary>
        static bool _hooked; static PetalFace _current;
        /// <summary>
        /// Last reported cover per remote actor number, shared by all instances; stored values are
        /// never below 0.
        /// </summary>
        static readonly Dictionary<int, float> Remote = new Dictionary<int, float>();
        /// <summary>
        /// _amount runs from 0 to 1; _sentAmount starts at -1, so the first send after the interval
        /// always differs by at least 0.08.
        /// </summary>
        float _amount, _sentAmount = -1f, _lastHit, _nextSend;
        Canvas _canvas;
        /// <summary>
        /// Starting at -1 forces the first Update to redraw the overlay.
        /// </summary>
        float _drawn = -1f;
        /// <summary>
        /// Each overlay image paired with the cover amount at which it starts to fade in.
        /// </summary>
        readonly List<(UnityEngine.UI.Image Img, float Threshold)> _petals = new List<(UnityEngine.UI.Image, float)>();
        readonly Dictionary<int, GameObject> _clumps = new Dictionary<int, GameObject>();

        public float Amount => _amount;

        public void Init()
        {
            _current = this;
            // Drops reports kept from an earlier initialisation.
            Remote.Clear();
            if (!_hooked)
            {
                _hooked = true;
                Net.On(Net.Msg.Face, (d, sender) =>
                {
                    // Payload index 1 is the actor number and index 2 the amount; a negative
                    // amount means the petals were brushed off.
                    int who = (int)d[1]; float v = (float)d[2];
                    if (_current == null) return;
                    // A message about ourselves only matters when someone brushed our petals off.
                    if (Photon.Pun.PhotonNetwork.LocalPlayer != null && who == Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber) { if (v < 0f) _current.Clear(); return; }
                    // A brush message of -1 stores 0, which hides that actor's clump in
                    // UpdateClumps.
                    Remote[who] = Mathf.Max(0f, v);
                });
            }
            BuildOverlay();
        }

        /// <summary>
        /// Adds cover each frame and caps it at 1, so at perSecond 0.5 a clear view is full after
        /// two seconds; also restarts the four-second wait before melting.
        /// </summary>
        public void Hit(float perSecond) { _amount = Mathf.Min(1f, _amount + perSecond * Time.deltaTime); _lastHit = Time.time; }
        /// <summary>
        /// Sets 0 rather than removing the entry, so UpdateClumps keeps the clump hidden.
        /// </summary>
        public static void ForgetRemote(int actor) { Remote[actor] = 0f; }
        /// <summary>
        /// Forced send, so other clients drop this player's clump without waiting for the throttle.
        /// </summary>
        public void Clear() { _amount = 0f; Send(true); }

        void Update()
        {
            // After four seconds without a Hit, cover drops by one tenth per second, so a full 1
            // melts to 0 in ten seconds.
            if (Time.time - _lastHit > 4f && _amount > 0f) _amount = Mathf.Max(0f, _amount - Time.deltaTime / 10f); // melts slowly
            Character me = Character.localCharacter;
            // Death wipes the cover at once; a fall to exactly 0 passes Send's change threshold,
            // so clients get 0 within the 0.4 s throttle.
            if (me != null && me.data.dead) _amount = 0f;

            if (_canvas != null) _canvas.enabled = _amount > 0.001f;
            // Redraws only on a change over 0.004, plus once when cover reaches exactly 0, so the
            // last faint petals get hidden.
            if (Mathf.Abs(_amount - _drawn) > 0.004f || (_amount == 0f && _drawn != 0f))
            {
                _drawn = _amount;
                for (int i = 0; i < _petals.Count; i++)
                {
                    // Each petal ramps to full over 0.12 above its threshold: threshold 0.3 with
                    // cover 0.36 gives a = 0.5 and alpha 0.475, and images with a of 0.01 or less
                    // are disabled.
                    var p = _petals[i]; float a = Mathf.Clamp01((_amount - p.Threshold) / 0.12f);
                    var c = p.Img.color; c.a = a * 0.95f; p.Img.color = c; p.Img.enabled = a > 0.01f;
                }
            }

            Send(false);
            UpdateClumps();
        }

        void Send(bool force)
        {
            // Returns unless forced, or 0.4 s have passed and the amount moved at least 0.08 since
            // the last send; a fall to exactly 0 from a positive value counts as a change.
            if (!force && (Time.time < _nextSend || (Mathf.Abs(_amount - _sentAmount) < 0.08f && !(_amount == 0f && _sentAmount > 0f)))) return;
            // Throttle state updates even when there is no local player, so that case also waits
            // 0.4 s.
            _nextSend = Time.time + 0.4f; _sentAmount = _amount;
            if (Photon.Pun.PhotonNetwork.LocalPlayer == null) return;
            // Sends the local actor number and amount in the order the Face handler reads them.
            Net.ToAll((byte)Net.Msg.Face, Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber, _amount);
        }

        // ---- the clump on top of each covered player's head ----

        void UpdateClumps()
        {
            foreach (Character ch in Character.AllCharacters)
            {
                // Skips the local character, whose cover the overlay shows, and characters with no
                // network owner to key by.
                if (ch == null || ch.IsLocal || ch.photonView == null || ch.photonView.Owner == null) continue;
                int actor = ch.photonView.Owner.ActorNumber;
                Remote.TryGetValue(actor, out float v); _clumps.TryGetValue(actor, out GameObject go);
                // Clumps show above 0.1 cover and scale from 0.6 to 1.2 with it; cover 0.5 gives
                // 0.9.
                bool show = v > 0.1f && !ch.data.dead;
                // Built on first need and cached per actor, then only toggled, so each actor's
                // clump is built once per PetalFace.
                if (show && go == null) { go = BuildClump(ch, actor); _clumps[actor] = go; }
                if (go != null) { go.SetActive(show); if (show) go.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.2f, v); }
            }
        }

        GameObject BuildClump(Character ch, int actor)
        {
            Transform head = ch.GetBodypart(BodypartType.Head).transform;
            var go = new GameObject("petals_on_face"); go.transform.SetParent(head, false); go.transform.localPosition = Vector3.zero;
            Texture2D tex = Embedded.Texture("petal", linear: false);
            Material mat = WaterBuilder.SpriteMaterial("Sakura_face_petals", tex);
            Mesh quad = PetalFall.PetalMesh();
            // Seeded by actor number, so a given actor's clump gets the same petal layout each
            // time it is built.
            System.Random rng = new System.Random(actor * 31 + 7);
            for (int i = 0; i < 14; i++)
            {
                var pet = new GameObject("petal"); pet.transform.SetParent(go.transform, false);
                // X and Z span -0.5 to 0.5 while Y only goes 0 to 0.6, so petals sit 0.2 units
                // out, mostly around and above the head's centre.
                Vector3 dir = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() * 0.6f, (float)rng.NextDouble() - 0.5f).normalized;
                pet.transform.localPosition = dir * 0.2f;
                pet.transform.localRotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, (float)rng.NextDouble() * 360f, 0f);
                pet.transform.localScale = Vector3.one * (0.09f + 0.05f * (float)rng.NextDouble());
                pet.AddComponent<MeshFilter>().sharedMesh = quad;
                Renderer r = pet.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // A trigger sphere of radius 0.3 around petals at 0.2 carries the BrushPetals
            // interaction for this actor.
            var col = go.AddComponent<SphereCollider>(); col.isTrigger = true; col.radius = 0.3f;
            go.layer = LayerMask.NameToLayer("Default");
            go.AddComponent<BrushPetals>().Actor = actor;
            return go;
        }

        void BuildOverlay()
        {
            var canvasGo = new GameObject("PetalFaceOverlay"); canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.AddComponent<Canvas>();
            // Sorting order -10 puts the overlay beneath screen-space canvases with a higher
            // order.
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay; _canvas.sortingOrder = -10;
            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            Texture2D tex = Embedded.Texture("petal_face", linear: false);
            if (tex == null) return;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            // Fixed seed, so the overlay layout is the same every session.
            System.Random rng = new System.Random(4711);
            int count = 90;
            for (int i = 0; i < count; i++)
            {
                float u = (float)rng.NextDouble(), v = (float)rng.NextDouble();
                // The first 30 petals are squeezed into the middle 45% of the screen.
                if (i < 30) { u = 0.5f + (u - 0.5f) * 0.45f; v = 0.5f + (v - 0.5f) * 0.45f; }
                // d is a square distance from screen centre, 0 in the middle and 1 at the edges.
                // Thresholds rise with it, from at most 0.15 at the centre to 0.75 to 0.9 at the
                // edge, so cover spreads outward as the amount grows.
                float d = Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f;
                float threshold = Mathf.Clamp01(d * 0.75f + (float)rng.NextDouble() * 0.15f);
                var petal = new GameObject("petal"); petal.transform.SetParent(canvasGo.transform, false);
                var img = petal.AddComponent<UnityEngine.UI.Image>(); img.sprite = sprite; img.raycastTarget = false;
                float t = 0.9f + 0.1f * (float)rng.NextDouble(); img.color = new Color(t, t, t, 0f);
                var rt = (RectTransform)petal.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(u, v);
                // Central petals run larger: up to 350 px at d 0 and up to 230 px at d 1, at the
                // 1920 by 1080 reference.
                float size = 110f + 200f * (float)rng.NextDouble() * (0.6f + 0.6f * (1f - d));
                rt.sizeDelta = new Vector2(size, size);
                rt.localRotation = Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 360f);
                // Starts hidden; Update enables each image once its alpha factor passes 0.01.
                img.enabled = false;
                _petals.Add((img, threshold));
            }
        }
    }

    /// <summary>Any player can brush another player's petals off (interact on their head) — the clump there disappears for everyone.</summary>
    public sealed class BrushPetals : MonoBehaviour, IInteractible
    {
        public int Actor;
        /// <summary>
        /// Only a local interactor can brush, and only while the clump is shown.
        /// </summary>
        public bool IsInteractible(Character interactor) => interactor != null && interactor.IsLocal && gameObject.activeInHierarchy;
        public void Interact(Character interactor)
        {
            // -1 makes the covered player's client clear its petals and any other receiving client
            // store 0 for that actor.
            Net.ToAll((byte)Net.Msg.Face, Actor, -1f);
            // Zeroes the local entry too, otherwise UpdateClumps would reactivate this clump on
            // the next frame.
            PetalFace.ForgetRemote(Actor);
            gameObject.SetActive(false);
        }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "BRUSH OFF PETALS";
        public string GetName() => "Petals";
    }

    /// <summary>A gentle fall of sakura petals kept above and ahead of the camera; it thins out higher up and stops inside the grotto.</summary>
    public sealed class PetalFall : MonoBehaviour
    {
        SanctuaryState _s;
        ParticleSystem _ps;
        int _max;

        public void Init(SanctuaryState s) { _s = s; }

        void Start()
        {
            Texture2D tex = Embedded.Texture("petal", linear: false);
            Material mat = WaterBuilder.SpriteMaterial("Sakura_petals", tex);
            if (tex == null || mat == null) { enabled = false; return; }
            // Particle budget by graphics quality; any other setting gets 1000.
            int cap = Plugin.Graphics.Value switch { Plugin.Quality.Low => 160, Plugin.Quality.Medium => 320, Plugin.Quality.High => 600, _ => 1000 };
            // Medium 320 times density 1.5 gives 480, or 1056 under hanafubuki; density 0 disables
            // the effect.
            _max = Mathf.RoundToInt(cap * Mathf.Clamp(Plugin.PetalDensity.Value, 0f, 2f) * (MaterialLibrary.Theme == "hanafubuki" ? 2.2f : 1f)); // hanafubuki: a full storm of petals
            if (_max <= 0) { enabled = false; return; }

            var go = new GameObject("petals"); go.transform.SetParent(transform, false);
            _ps = go.AddComponent<ParticleSystem>();
            // Configuration starts from a stopped, empty system; the Play at the end starts it.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = true; main.maxParticles = _max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
            // No launch speed; motion comes from the world-space drift, gravity and noise set
            // below.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.95f, 1f), new Color(1f, 0.78f, 0.86f, 1f));
            main.gravityModifier = 0.025f;
            // World simulation keeps live particles in place while LateUpdate moves the emitter
            // with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // At a budget of 320 that is about 36 petals per second.
            var emission = _ps.emission; emission.rateOverTime = _max / 9f; // matches the 7-11s lifetime

            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Petals spawn anywhere in a 36 by 14 by 36 box around the emitter.
            shape.scale = new Vector3(36f, 14f, 36f);

            var vel = _ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.55f, -0.25f);
            vel.z = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);

            var noise = _ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.2f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var rot = _ps.rotationOverLifetime;
            rot.enabled = true; rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-3f, 3f); rot.y = new ParticleSystem.MinMaxCurve(-2f, 2f); rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises over the first 8% of each petal's life and falls over the last 15%, so
            // petals do not pop in or out.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Mesh;
            pr.mesh = PetalMesh();
            // Local alignment orients each mesh by the particle's own 3D rotation.
            pr.alignment = ParticleSystemRenderSpace.Local;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ps.Play();
        }

        /// <summary>A slightly tilted, double-sided quad, so petals are visible from every angle.</summary>
        public static Mesh PetalMesh()
        {
            Mesh m = new Mesh { name = "Sakura_petal" };
            // The far edge is raised 0.08, which gives the tilt.
            m.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0.08f, 0.5f), new Vector3(-0.5f, 0.08f, 0.5f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // Both triangles appear in both windings, so the quad draws from either side even with
            // back-face culling.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        void LateUpdate()
        {
            if (_ps == null || _s == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The emitter sits 5 up and up to 6 ahead; the flattened forward vector is not
            // normalised, so looking 60 degrees down puts it only 3 ahead.
            Vector3 p = cam.transform.position + Vector3.up * 5f + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) * 6f;
            _ps.transform.position = p; // world space: stays overhead without rotating

            Vector3 local = _s.Frame.ToLocal(cam.transform.position);
            // Rate by camera height in the sanctuary frame: full below 40, 0.55 from 40 up to 140,
            // 0.75 at 140 and above.
            float mult = local.y < 40f ? 1f : local.y < 140f ? 0.55f : 0.75f;
            if (GrottoBuilder.CameraInside()) mult = 0f;
            // Recomputed every frame from _max, so leaving the grotto restores the rate at once;
            // petals already alive finish their lifetime.
            var emission = _ps.emission; emission.rateOverTime = _max / 9f * mult;
        }
    }
}

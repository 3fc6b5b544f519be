/*
 * Builds and runs the singing kokeshi echo that a placement message describes. Hook registers the
 * handler once, and each message creates the doll at the sent position and yaw, stamped with the
 * sender's start time. Start adds the spatial audio, a note particle system and the beacon. Update
 * takes the age as Now minus that start time, so clients in a room share the same phase. At the
 * start of each six-second cycle it sings and emits notes, and it drives the hop, sway, light and
 * pillar from that phase. Past the lifetime it releases a last plume and destroys itself.
 */
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// A kokeshi set down in the world, swaying and hopping and singing - a
    /// warble every six seconds - for 45 seconds, then gone.
    /// </summary>
    public sealed class KokeshiSong : MonoBehaviour
    {
        /// <summary>
        /// Both are seconds on Now's clock. Cycles start at ages 0, 6, …, 42, which allows at most
        /// eight songs.
        /// </summary>
        public const float Lifetime = 45f;
        public const float Every = 6f;

        private static bool _hooked;
        private double _start;
        private float _nextSing;
        /// <summary>
        /// Counts songs from this instance; here it is only read for the dev log.
        /// </summary>
        public int Sung;

        private AudioSource _audio;
        private Transform _body;
        private ParticleSystem _notes;
        private Light _light;
        private Transform _pillar;
        private Material _pillarMat;
        private static Texture2D _pillarTex;

        // The room's shared clock, so every client ages her alike; local time offline.
        internal static double Now => Photon.Pun.PhotonNetwork.InRoom
            ? Photon.Pun.PhotonNetwork.Time : Time.timeAsDouble;

        /// <summary>
        /// Built once and cached in a static field. Alpha is a Gaussian across the width times (1 -
        /// up)^1.6 for height, ramped in over the bottom twelfth. For example, a centre column at
        /// up = 0.25 gives about 0.99 × 0.63 ≈ 0.62. An edge column there gives about 0.06 × 0.63.
        /// </summary>
        private static Texture2D PillarTex()
        {
            if (_pillarTex != null) return _pillarTex;
            _pillarTex = new Texture2D(16, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "sakura_pillar" };
            var px = new Color32[16 * 128];
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 16; x++)
            {
                float across = ((x + 0.5f) / 16f) * 2f - 1f;
                float up = (y + 0.5f) / 128f;
                float a = Mathf.Exp(-across * across * 3.2f) * Mathf.Pow(1f - up, 1.6f)
                          * Mathf.Clamp01(up * 12f);
                px[y * 16 + x] = new Color32(255, 255, 255, (byte)(255 * a));
            }
            _pillarTex.SetPixels32(px);
            _pillarTex.Apply();
            return _pillarTex;
        }

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Entries 1 to 5 are read as x, y, z, yaw and start time. The casts need the sender to
            // pass four floats then a double in that order, as KokeshiPlace does.
            Net.On(Net.Msg.Kokeshi, (d, _) => Place(new Vector3((float)d[1], (float)d[2], (float)d[3]), (float)d[4], (double)d[5]));
        }

        private static void Place(Vector3 at, float yaw, double start)
        {
            var lib = MaterialLibrary.Current;
            // If the model has no LOD the doll gets no mesh, but the echo, light and pillar still
            // appear.
            var m = SsmModel.Get("kokeshi");

            var go = new GameObject("KokeshiEcho");
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));

            var body = new GameObject("doll");
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = Vector3.one * 1.6f;
            if (m != null && m.Lods.Count > 0)
            {
                body.AddComponent<MeshFilter>().sharedMesh = m.Lods[0].Mesh;
                var r = body.AddComponent<MeshRenderer>();
                // One material per slot of LOD 0; with no material library the entries stay null.
                var mats = new Material[m.Lods[0].Slots.Length];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = lib != null ? lib.Get(m.Lods[0].Slots[i]) : null;
                r.sharedMaterials = mats;
            }

            var ks = go.AddComponent<KokeshiSong>();
            // Taken from the message rather than the arrival time, so a doll that arrives late
            // starts partway through its life, matching other clients.
            ks._start = start;
            ks._body = body.transform;
            Plugin.Log.LogInfo($"kokeshi: set down at {at}");
        }

        private void Start()
        {
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 1f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            _audio.minDistance = 3f;
            _audio.maxDistance = 38f;
            _audio.dopplerLevel = 0f;
            GameSounds.Route(_audio, false);

            // Notes rising off her like petals, but pink and further apart.
            var notes = new GameObject("notes");
            notes.transform.SetParent(transform, false);
            notes.transform.localPosition = new Vector3(0f, 0.38f, 0f);
            _notes = notes.AddComponent<ParticleSystem>();
            // Emission is manual: the rate is zero below, so notes appear only through the Emit
            // calls in Update.
            _notes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _notes.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = 1.8f;
            main.startSpeed = 0.7f;
            main.startSize = 0.09f;
            main.startColor = new Color(1f, 0.6f, 0.75f, 1f);
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = _notes.emission;
            em.rateOverTime = 0f;
            var shape = _notes.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25f;
            shape.radius = 0.05f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var col = _notes.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sprite = Embedded.Texture("petal", linear: false, wrap: TextureWrapMode.Clamp);
            var mat = sprite != null ? WaterBuilder.SpriteMaterial("Sakura_kokeshi_notes", sprite) : WaterBuilder.SprayMaterial();
            if (mat != null) notes.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;

            Beacon();
            // Time.time is already above zero, so the first window check can pass on the first
            // Update.
            _nextSing = 0f; // first song immediately
        }

        private void Update()
        {
            // Can be negative if the start stamp lies ahead on this client. Then singing waits for
            // age >= 0, and the fade clamps to zero.
            float age = (float)(Now - _start);
            if (age > Lifetime)
            {
                // She turns to a plume of petals and is gone.
                if (_notes != null)
                {
                    // Detached so the plume outlives Destroy(gameObject). It is removed 2.5 s
                    // later, past the notes' 1.8 s lifetime.
                    _notes.transform.SetParent(null, true);
                    _notes.Emit(24);
                    Destroy(_notes.gameObject, 2.5f);
                }
                if (_pillarMat != null) Destroy(_pillarMat); // not a shared asset
                if (SanctuaryAudio.GhostPoof != null)
                    GameSounds.At(SanctuaryAudio.GhostPoof, transform.position, 0.45f * Plugin.AmbientVolume.Value, 45f);
                Destroy(gameObject);
                return;
            }

            // ph is the position within the current cycle. Singing needs the first quarter second
            // of a cycle.
            float ph = age % Every;
            if (age >= 0f && ph < 0.25f && Time.time > _nextSing)
            {
                // Set 3.6 s ahead, which blocks repeats within the same 0.25 s window but expires
                // before the next cycle's window six seconds on.
                _nextSing = Time.time + Every - 2.4f; // the 2.4 s song lands just after this
                if (SanctuaryAudio.KokeshiSong != null)
                    _audio.PlayOneShot(SanctuaryAudio.KokeshiSong, 0.36f);
                if (_notes != null) _notes.Emit(10);
                Sung++;
                if (Plugin.DevMode) Plugin.Log.LogInfo($"kokeshi: sings ({Sung}) at {age:F1} s");
            }

            // The hop and sway ride the same clock as the song.
            if (_body != null)
            {
                // k falls linearly from 1 at the cycle start to 0 at 2.4 s and stays 0 for the
                // rest of the cycle. For example, ph = 1.2 gives k = 0.5 and a base light of 2.2 +
                // 1.3 = 3.5.
                float k = Mathf.Clamp01(1f - ph / 2.4f);
                // Nothing before she is set down, nothing in the last seconds:
                // the glow and pillar fade with the doll, not after it.
                float fade = Mathf.Clamp01((Lifetime - age) / 4f) * Mathf.Clamp01(age / 0.6f);
                if (_light != null)
                    _light.intensity = (2.2f + 2.6f * k + Mathf.Sin(Time.time * 2.1f) * 0.25f) * fade;
                if (_pillar != null)
                {
                    // The plane turns to the camera, so from any angle it is a beam.
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        var to = cam.transform.position - _pillar.position;
                        to.y = 0f;
                        if (to.sqrMagnitude > 0.01f)
                            _pillar.rotation = Quaternion.LookRotation(-to.normalized, Vector3.up);
                    }
                    // Alpha swings from 0.75 to 1 with the song, times the fade.
                    _pillarMat.SetColor("_BaseColor", new Color(1f, 0.55f, 0.8f, (0.75f + 0.25f * k) * fade));
                }
                _body.localRotation = Quaternion.Euler(
                    Mathf.Sin(Time.time * 7f) * 6f * k, 0f, Mathf.Sin(Time.time * 5.3f) * 8f * k);
            }
        }

        // A beacon lit from inside. The light breathes stronger with the song;
        // the pink pillar above her lets climbers near and far find her.
        private void Beacon()
        {
            var glow = new GameObject("glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            _light = glow.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.55f, 0.75f);
            _light.range = 12f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            var beam = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the beam blocks nothing.
            Object.Destroy(beam.GetComponent<Collider>());
            beam.name = "beacon";
            beam.transform.SetParent(transform, false);
            // A unit quad scaled to 18 m tall and centred at 9.2 m spans 0.2 m to 18.2 m above the
            // doll's base.
            beam.transform.localPosition = new Vector3(0f, 9.2f, 0f);
            beam.transform.localScale = new Vector3(0.9f, 18f, 1f);
            var mr = beam.GetComponent<MeshRenderer>();
            // A per-doll copy, so this doll's colour changes do not touch the source material;
            // Update destroys it at the end of life.
            _pillarMat = new Material(GrottoVfx.Mat(PillarTex(), true)) { name = "Sakura_kokeshi_pillar" };
            mr.sharedMaterial = _pillarMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _pillar = beam.transform;
        }
    }
}

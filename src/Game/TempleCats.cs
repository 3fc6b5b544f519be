/*
 * Spawns up to four temple cats at seeded spots near small shrines and stalls along the route, and
 * drives their sit and sleep poses, head and tail motion, startle hops and petting. Init picks the
 * spots, builds each Cat from four coat templates and adds it to a static list whose index is the
 * cat's id. Hops and petting travel as network messages: Send packs an id, kind, two offsets and a
 * clock time, and the handler registered once by Hook looks the cat up by id and calls Apply.
 * Startle checks run only offline or on the master client, while the sleep cycle comes from the
 * shared clock and needs no messages.
 */
using Photon.Pun;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>Temple cats: up to four coats near the shrines along the route. Sit, sleep, turn toward a nearby climber; hop aside when startled; can be petted once for stamina.</summary>
    public sealed class TempleCats : MonoBehaviour
    {
        public const float GhostShield = 8f;
        /// <summary>
        /// Stamina handed to the petter on the first pet of each cat; it is logged with the P0
        /// format, so it shows as "10%".
        /// </summary>
        public const float PetBonus = 0.1f;

        /// <summary>
        /// Order sets which spawn spot gets which coat in Init, and the length caps the number of
        /// cats at four.
        /// </summary>
        static readonly string[] Coats = { "calico", "black", "tabby", "white" };
        /// <summary>
        /// Prop model names whose positions qualify as candidate cat spots in Init.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> NearModels = new System.Collections.Generic.HashSet<string>
            { "chaya", "omamori_stand", "omikuji_stand", "ema_rack", "dango_plate", "wagasa_rack", "jizo_group", "hokora_stone", "shrine_small", "lantern_stone", "offering_box" };
        /// <summary>
        /// A cat's index here equals its id, because Init adds cats in the same order as it numbers
        /// them; Hook relies on this to route messages.
        /// </summary>
        static readonly System.Collections.Generic.List<Cat> All = new System.Collections.Generic.List<Cat>();

        /// <summary>One cat: sit and sleep poses, hop reaction and petting.</summary>
        public sealed class Cat : MonoBehaviour, IInteractible
        {
            public string Coat;
            int _id;
            SanctuaryState _s;
            Transform _sit, _sleep, _head, _tail;
            Vector3 _local;
            float _yaw;
            float _groundY = float.NaN;
            /// <summary>
            /// Time.time of the next startle scan in Update.
            /// </summary>
            float _nextCheck;
            /// <summary>
            /// Clock time at which the current hop started, or -1 when no hop is running; a running
            /// hop also keeps the cat awake and blocks petting.
            /// </summary>
            double _hopAt = -1;
            Vector3 _hopFrom, _hopTo;
            AudioSource _audio;
            ParticleSystem _hearts;
            /// <summary>
            /// Smoothed head rotation carried between frames, so the head eases toward each new
            /// target.
            /// </summary>
            Quaternion _headRot = Quaternion.identity;

            const float Size = 1.5f;
            /// <summary>
            /// Ids of cats already petted on this machine; shared by all cats, so one entry per
            /// cat.
            /// </summary>
            static readonly System.Collections.Generic.HashSet<int> Petted = new System.Collections.Generic.HashSet<int>();
            /// <summary>
            /// Pivot offsets in model units; as children of the sit root they are scaled by Size
            /// along with the body.
            /// </summary>
            static readonly Vector3 Neck = new Vector3(0, 0.168f, -0.034f), TailRoot = new Vector3(0, 0.030f, 0.088f);

            public void Setup(int id, SanctuaryState s, Vector3 local, float yaw, string coat, GameObject body,
                GameObject head, GameObject tail, GameObject sleep)
            {
                _id = id; _s = s; _local = local; _yaw = yaw; Coat = coat;
                // Runs on every Setup, so the petting record starts over whenever Init rebuilds
                // the cats.
                Petted.Clear();

                // Sit pose: part pivots at neck/tail so the head turns toward a climber and the tail sways
                var sit = new GameObject("sit").transform; sit.SetParent(transform, false);
                // The scale covers the whole sit pose, neck and tail pivots included.
                sit.localScale = Vector3.one * Size;
                Instantiate(body, sit, false).SetActive(true);
                _head = new GameObject("neck").transform; _head.SetParent(sit, false); _head.localPosition = Neck;
                Instantiate(head, _head, false).SetActive(true);
                _tail = new GameObject("tailroot").transform; _tail.SetParent(sit, false); _tail.localPosition = TailRoot;
                Instantiate(tail, _tail, false).SetActive(true);
                _sit = sit;
                // The sleep model hangs off the cat root, not the sit root, so Update can show
                // exactly one of the two poses.
                var sl = Instantiate(sleep, transform, false); sl.SetActive(true);
                sl.transform.localScale = Vector3.one * Size;
                _sleep = sl.transform;

                // Template colliders are removed, inactive ones included, so the single trigger
                // sphere below is the only thing an interaction ray can hit.
                foreach (var col in GetComponentsInChildren<Collider>(true)) Destroy(col);
                var c = gameObject.AddComponent<SphereCollider>(); c.isTrigger = true; c.radius = 0.35f; c.center = new Vector3(0, 0.2f, 0);
                gameObject.layer = LayerMask.NameToLayer("Default");

                _audio = gameObject.AddComponent<AudioSource>();
                _audio.spatialBlend = 1f; _audio.maxDistance = 14f; _audio.minDistance = 1f;
                _audio.rolloffMode = AudioRolloffMode.Linear;
                GameSounds.Route(_audio, false);

                // petting hearts
                var hv = new GameObject("hearts"); hv.transform.SetParent(transform, false);
                hv.transform.localPosition = new Vector3(0, 0.45f, 0);
                _hearts = hv.AddComponent<ParticleSystem>();
                // Stopped and cleared so no hearts appear until Apply emits a burst.
                _hearts.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var hm = _hearts.main; hm.loop = false; hm.playOnAwake = false; hm.startLifetime = 1.6f;
                hm.startSpeed = 0.5f; hm.startSize = 0.07f; hm.maxParticles = 16;
                hm.startColor = new Color(1f, 0.55f, 0.7f, 1f);
                // World simulation keeps emitted hearts where they were if the cat then hops;
                // negative gravity makes them drift upward.
                hm.gravityModifier = -0.08f; hm.simulationSpace = ParticleSystemSimulationSpace.World;
                var hem = _hearts.emission; hem.rateOverTime = 0; // burst-only
                var hsh = _hearts.shape; hsh.shapeType = ParticleSystemShapeType.Sphere; hsh.radius = 0.12f;
                var cl = _hearts.colorOverLifetime; cl.enabled = true;
                var hg = new Gradient();
                hg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                // The alpha falls from 1 to 0 over each heart's lifetime, so hearts fade out.
                cl.color = hg;
                var ht = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
                // Falls back to the spray material when the petal texture is missing; if that is
                // null too, the renderer keeps its default material.
                var heartMat = ht != null ? WaterBuilder.SpriteMaterial("Sakura_cat_hearts", ht) : WaterBuilder.SprayMaterial();
                if (heartMat != null) hv.GetComponent<ParticleSystemRenderer>().sharedMaterial = heartMat;

                // The layout stores the spot in the sanctuary frame, so it is converted to world
                // space before grounding.
                Place(_s.Frame.ToWorld(_local));
            }

            /// <summary>Down onto dry, level ground near the spot, facing the cat's yaw.</summary>
            void Place(Vector3 world)
            {
                int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
                Vector3? ground = null;
                // Raycast at the spot and a ring around it: a centre ray can land exactly on a seam
                for (int k = 0; k < 17 && !ground.HasValue; k++)
                {
                    // Probes follow a spiral with a step of about 137.5 degrees: k = 0 is the spot
                    // itself, k = 1 lies 0.95 m out and k = 16 lies 6.2 m out.
                    float ang = k * 2.399f, rr = k == 0 ? 0f : 0.6f + 0.35f * k;
                    Vector3 at = world + new Vector3(Mathf.Cos(ang) * rr, 0, Mathf.Sin(ang) * rr) + Vector3.up * 2.5f;
                    // Each ray starts 2.5 m above and reaches 6 m, so it finds ground from 2.5 m
                    // above to 3.5 m below the probe's height.
                    if (Physics.Raycast(at, Vector3.down, out RaycastHit h, 6f, mask, QueryTriggerInteraction.Ignore)
                        && h.normal.y >= 0.92f)
                    {
                        string n = h.collider.name.ToLowerInvariant();
                        if (!n.Contains("water") && !n.Contains("pond") && !n.Contains("pool")) ground = h.point; // not on water
                    }
                }
                // With no qualifying hit the cat stays at the given point, even if that is in the
                // air.
                transform.SetPositionAndRotation(ground ?? world, Quaternion.Euler(0, _yaw, 0));
            }

            bool Asleep(double t)
            {
                double cycle = 130; // 50 awake + 80 asleep, staggered by cat
                // Example: cat 0 at t = 60 gives 60 % 130 = 60, above 50, so it sleeps; each id
                // shifts the phase by 47.3 s so cats doze at different times.
                return (t + _id * 47.3) % cycle > 50;
            }

            /// <summary>
            /// Kind 1 starts a hop by offset (a, b) from the sender's timestamp at; kind 2 plays
            /// purring, maybe a meow, and hearts; other kinds do nothing.
            /// </summary>
            public void Apply(int kind, float a, float b, double at)
            {
                if (kind == 1)
                {
                    _hopAt = at; _hopFrom = transform.position;
                    _hopTo = transform.position + new Vector3(a, 0, b); // away from the climber
                    if (SanctuaryAudio.Squeak != null)
                        GameSounds.OneShot(_audio, SanctuaryAudio.Squeak, 0.3f * Plugin.AmbientVolume.Value);
                    Plugin.Log.LogInfo($"cat {Coat}: startled, hops {new Vector2(a, b).magnitude:F1} m aside");
                }
                else if (kind == 2)   // petted
                {
                    GameSounds.OneShot(_audio, SanctuaryAudio.Purr, 0.28f * Plugin.AmbientVolume.Value);
                    if (SanctuaryAudio.Meows != null && SanctuaryAudio.Meows.Length > 0 && UnityEngine.Random.value < 0.5f)
                        GameSounds.OneShot(_audio, SanctuaryAudio.Meows[UnityEngine.Random.Range(0, SanctuaryAudio.Meows.Length)],
                            0.45f * Plugin.AmbientVolume.Value);
                    if (_hearts != null) _hearts.Emit(8);
                }
            }

            void Update()
            {
                double net = Now;
                if (_hopAt >= 0)
                {
                    // The hop lasts 0.45 s measured on the shared clock, so a late message starts
                    // partway through, or lands the cat at once if it is already over.
                    float f = Mathf.Clamp01((float)(net - _hopAt) / 0.45f);
                    // A sine arc adds height: at f = 0.5 the cat is 0.35 m up, and at f = 0 and 1
                    // it is on the ground.
                    Vector3 p = Vector3.Lerp(_hopFrom, _hopTo, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.35f;
                    transform.position = p;
                    // Re-grounds at the target, since the straight offset can end above or inside
                    // a slope.
                    if (f >= 1f) { _hopAt = -1; Place(_hopTo); }
                }
                bool asleep = Asleep(net) && _hopAt < 0;
                // Each pose is toggled only when its state differs, which avoids a SetActive call
                // every frame.
                if (_sit.gameObject.activeSelf == asleep) _sit.gameObject.SetActive(!asleep);
                if (_sleep.gameObject.activeSelf != asleep) _sleep.gameObject.SetActive(asleep);

                // Local time shifted by id, so cats breathe and look around out of step with each
                // other.
                float t = Time.time + _id * 3.1f;
                if (asleep)
                {
                    float br = Mathf.Sin(t * 1.6f);
                    // Breathing: height swings by 3 percent and width by 1.2 percent.
                    _sleep.localScale = new Vector3(Size * (1f + 0.012f * br), Size * (1f + 0.030f * br), Size * (1f + 0.012f * br));
                }
                else
                {
                    _sit.localScale = Vector3.one * Size * (1f + 0.010f * Mathf.Sin(t * 1.9f));
                    // head: drifting look-around, turning toward a climber who comes close; tail: sways with an occasional lash
                    var cam = Camera.main;
                    Quaternion target = Quaternion.Euler(Mathf.Sin(t * 0.30f) * 6f, Mathf.Sin(t * 0.21f) * 35f, 0);
                    // Positive only while the sine exceeds 0.8, giving a short raised-head spell
                    // about every 37 s.
                    float alert = Mathf.Clamp01(Mathf.Sin(t * 0.17f) * 3f - 2.4f); // a watchful gaze every ~35 s
                    // 49 is 7 m squared; the head follows the camera only when the alert gaze is
                    // nearly off.
                    if (cam != null && (cam.transform.position - _head.position).sqrMagnitude < 49f && alert < 0.05f)
                    {
                        // Direction to the camera in the sit root's space, so the result can be
                        // used directly as the neck's local rotation.
                        Vector3 lp = _head.parent.InverseTransformDirection(cam.transform.position - _head.position);
                        if (lp.sqrMagnitude > 1e-4f)
                        {
                            var lkp = Quaternion.LookRotation(-lp.normalized, Vector3.up); // -Z is the cat's face
                            // The turn toward the camera is capped at 70 degrees.
                            target = Quaternion.RotateTowards(Quaternion.identity, lkp, 70f);
                        }
                    }
                    // alert gaze: head raised with a slight tilt
                    if (alert > 0f)
                        target = Quaternion.Slerp(target, Quaternion.Euler(28f, 0f, 14f * Mathf.Sin(t * 6f)), alert);
                    // Eases toward the target at a rate of 4 per second, whatever the frame rate.
                    _headRot = Quaternion.Slerp(_headRot, target, Time.deltaTime * 4f);
                    _head.localRotation = _headRot;
                    // Raising the positive half of a sine to the 12th power keeps it near zero
                    // except close to its peaks, about every 9 s.
                    float swat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.7f)), 12f); // occasional lash of the tail
                    _tail.localRotation = Quaternion.Euler(0, Mathf.Sin(t * 1.1f) * 9f + swat * 18f * Mathf.Sin(t * 14f), 0);
                }

                // Only one machine decides when a cat is startled, so a hop is sent once.
                if (!SessionRules.Online || PhotonNetwork.IsMasterClient)
                    if (_hopAt < 0 && Time.time > _nextCheck)
                    {
                        _nextCheck = Time.time + 0.25f;
                        foreach (var ch in Character.AllCharacters)
                        {
                            if (ch == null || ch.data.dead) continue;
                            Vector3 d = transform.position - ch.Center;
                            // Only characters within 2.5 m horizontally count.
                            if (new Vector2(d.x, d.z).magnitude > 2.5f) continue;
                            Vector3 v = ch.data.avarageVelocity;
                            // Startled by horizontal speed above 2.9 m/s or by falling faster than
                            // 6 m/s.
                            if (new Vector2(v.x, v.z).magnitude > 2.9f || v.y < -6f)
                            {
                                // Hops 2.4 m directly away from the character; with no horizontal
                                // offset the normalized vector is zero and the cat hops in place.
                                Vector3 flee = new Vector3(d.x, 0, d.z).normalized * 2.4f;
                                Send(_id, 1, flee.x, flee.z);
                                _nextCheck = Time.time + 4f; // settle before reacting again
                                // The first startling character ends the scan; the 4 s cooldown
                                // prevents repeated hops.
                                return;
                            }
                        }
                    }
            }

            public bool IsInteractible(Character interactor)
                => interactor != null && interactor.IsLocal && _hopAt < 0;

            public void Interact(Character interactor)
            {
                // Broadcast so other players see and hear the petting; the stamina bonus is
                // decided only on this machine.
                Send(_id, 2, 0, 0);
                // Add returns false when this cat's id is already recorded, so repeat pets give no
                // stamina.
                if (Petted.Add(_id))
                {
                    interactor.AddStamina(PetBonus); // one bonus per cat per run
                    Plugin.Log.LogInfo($"cat {Coat}: petted by {interactor.characterName}, +{PetBonus:P0} stamina");
                }
                else Plugin.Log.LogInfo($"cat {Coat}: petted again (no bonus)");
            }

            public void HoverEnter() { }
            public void HoverExit() { }
            public Vector3 Center() => transform.position + Vector3.up * 0.25f;
            public Transform GetTransform() => transform;
            /// <summary>
            /// The prompt follows the visible pose, so a sleeping cat gets the quiet prompt.
            /// </summary>
            public string GetInteractionText() => _sleep.gameObject.activeSelf ? "PET (SHH...)" : "PET THE CAT";
            public string GetName() => "Neko";
        }

        static bool _hooked;

        public void Init(SanctuaryState s, MaterialLibrary mats, int layer)
        {
            // Cleared so ids restart at 0 and keep matching list indices.
            All.Clear();
            Hook();
            var L = s.Layout;
            var root = new GameObject("TempleCats") { layer = layer };
            root.transform.SetParent(transform, false);
            var tpl = new GameObject("CatTemplates"); tpl.transform.SetParent(root.transform, false);

            // First cat near the route's end point; the others must keep their distance from every chosen cat
            var rng = Rng.For(L.Seed, "cats");
            // The first cat is always placed, 6 m either side of the end point in x and 4 to 9 m
            // beyond it in z, before any candidate is checked.
            var used = new System.Collections.Generic.List<(Vector3 pos, float yaw)> { (L.EndPoint + new Vector3(rng.Range(-6f, 6f), 0f, rng.Range(4f, 9f)), rng.Range(0f, 360f)) };
            // Candidate spots beside small shrines and stalls within 10 m of the route, offset to a random side
            var near = new System.Collections.Generic.List<(Vector3 pos, float yaw)>();
            foreach (var pm in L.Props)
            {
                if (!NearModels.Contains(pm.Model)) continue;
                bool onPath = false;
                foreach (var rpt in L.RoutePath)
                    if (new Vector2(rpt.x - pm.Pos.x, rpt.z - pm.Pos.z).sqrMagnitude < 10f * 10f) { onPath = true; break; }
                if (!onPath) continue;
                float ang = rng.Range(0f, Mathf.PI * 2f);
                near.Add((pm.Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 1.3f, rng.Range(0f, 360f)));
            }
            // Fisher-Yates shuffle of the candidates.
            for (int i = near.Count - 1; i > 0; i--) // shuffle so different spots are used per seed
            {
                int j = rng.Range(0, i + 1);
                (near[i], near[j]) = (near[j], near[i]);
            }
            foreach (var n in near)
            {
                if (used.Count >= Coats.Length) break;
                bool clear = true;
                // Greedy in shuffled order: a candidate is kept only if it is at least 25 m from
                // every chosen spot, until four are chosen.
                foreach (var u in used) if ((u.pos - n.pos).sqrMagnitude < 25f * 25f) { clear = false; break; }
                if (clear) used.Add(n);
            }

            int made = 0;
            for (int i = 0; i < used.Count; i++)
            {
                // A spot whose coat models are missing is skipped rather than given another coat,
                // so fewer cats appear, but ids stay contiguous because made counts only built
                // cats.
                string coat = Coats[i % Coats.Length];
                var body = PropBuilder.Template("templecat_" + coat + "_body", mats, layer, tpl.transform);
                var head = PropBuilder.Template("templecat_" + coat + "_head", mats, layer, tpl.transform);
                var tail = PropBuilder.Template("templecat_" + coat + "_tail", mats, layer, tpl.transform);
                var sleep = PropBuilder.Template("templecat_" + coat + "_sleep", mats, layer, tpl.transform);
                if (body == null || head == null || tail == null || sleep == null) { s.Report.Add($"cats: {coat} models missing"); continue; }

                var go = new GameObject("cat_" + coat) { layer = layer };
                go.transform.SetParent(root.transform, false);
                var cat = go.AddComponent<Cat>();
                cat.Setup(made, s, used[i].pos, used[i].yaw, coat, body, head, tail, sleep);
                All.Add(cat);
                made++;
            }
            s.Report.Add($"cats: {made} temple cats ({string.Join(", ", All.ConvertAll(c => c.Coat))})");
        }

        static void Hook()
        {
            // The static flag keeps a single handler registered, however often Init runs.
            if (_hooked) return;
            _hooked = true;
            Net.On(Net.Msg.Cat, (d, sender) =>
            {
                int id = (int)d[1];
                // Drops messages whose id does not match a live cat, for example after the cats
                // were rebuilt.
                if (id < 0 || id >= All.Count || All[id] == null) return;
                All[id].Apply((int)d[2], (float)d[3], (float)d[4], (double)d[5]);
            });
        }

        /// <summary>
        /// Photon server time while in a room, local time otherwise; hop timing and the sleep cycle
        /// both read it.
        /// </summary>
        internal static double Now => Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.Time : Time.timeAsDouble;
        internal static void Send(int id, int kind, float a, float b)
            => Net.ToAll(new object[] { (byte)Net.Msg.Cat, id, kind, a, b, Now });

        /// <summary>True if any cat is within r of the given point.</summary>
        public static bool Near(Vector3 world, float r)
        {
            foreach (var cat in All)
                if (cat != null && (cat.transform.position - world).sqrMagnitude < r * r) return true;
            return false;
        }
    }
}

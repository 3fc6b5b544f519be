using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The Shore's small interactives and the messages between them: a suzu bell, an omikuji, koi in
    /// the spring, slick moss and the shrine items. The ringing that has to be heard by all travels
    /// over Net.
    /// </summary>
    public static class Interactives
    {
        private static bool _hooked;
        /// <summary>
        /// The koi and moss return early, so they never reach the shrine items and the bell or
        /// stand setup.
        /// </summary>
        public static void Attach(GameObject go, string model, int index)
        {
            // The network handler is registered on the first attach only, so it is never added
            // twice.
            Hook();
            if (model.StartsWith("koi_")) { go.AddComponent<KoiSwim>().Init(index); return; }
            if (model.StartsWith("slick_moss_"))
            {
                // Deliberately smaller than the quad.
                go.AddComponent<SlickMoss>().Radius = new[] { 1.7f, 2.1f, 1.4f }[model[model.Length - 1] - '0'] * go.transform.localScale.x * 0.92f;
                return;
            }
            ShrineItems.Attach(go, model, index);
            if (model == "suzu_frame")
            {
                var ropes = new GameObject("bell_ropes") { layer = go.layer };
                ropes.transform.SetParent(go.transform, false);
                ropes.transform.localPosition = new Vector3(0, 1.6f, 0);
                ropes.AddComponent<BoxCollider>().size = new Vector3(1.8f, 1.8f, 0.25f);
                ropes.AddComponent<SuzuBell>().Index = index;
            }
            else if (model == "omikuji_stand")
            {
                var box = new GameObject("omikuji_box") { layer = go.layer };
                box.transform.SetParent(go.transform, false);
                box.transform.localPosition = new Vector3(0, 1.15f, 0);
                box.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.5f, 0.45f);
                box.AddComponent<Omikuji>().Index = index;
            }
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // The message holds position x, y and z at indexes 1 to 3 and the kind at index 4.
            // Kind 0 is the bell, 1 the omikuji and 2 a moss slip.
            Net.On(Net.Msg.Ring, (d, sender) =>
            {
                var at = new Vector3((float)d[1], (float)d[2], (float)d[3]);
                byte kind = (byte)d[4];
                // Slips play no matter the ambient volume; the bell and omikuji sounds are silent
                // at zero volume.
                if (kind == 2) { SlickMoss.PlaySlip(at); return; }
                if (Plugin.AmbientVolume.Value <= 0.01f) return;
                if (!GameSounds.Play("SFXI Jingle", at))                // string matched to the scene's asset names
                    GameSounds.At(kind == 0 ? SanctuaryAudio.Suzu : SanctuaryAudio.Chimes, at, 0.25f * Mathf.Clamp01(Plugin.AmbientVolume.Value), 30f);
            });
        }

        public static void Ring(Vector3 world, byte kind) => Net.ToAll((byte)Net.Msg.Ring, world.x, world.y, world.z, kind);

        /// <summary>Maps a base-game item name onto one that actually exists in this build: exact first,
        /// then the shortest one whose name contains the first word. Never a Poison.</summary>
        public static string ResolveItem(string want)
        {
            var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (db == null) return null;
            // The search runs over all item names in the database, so a choice that is not there
            // still gets a close match.
            var all = db.itemLookup.Values.Where(i => i != null).Select(i => i.gameObject.name).ToList();
            if (all.Contains(want)) return want;
            // The first word is split at spaces or underscores. "Kingberry Purple" becomes
            // "Kingberry", and the shortest name containing it is taken.
            var head = want.Split(' ', '_')[0];
            return all.Where(n => n.IndexOf(head, System.StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Poison", System.StringComparison.OrdinalIgnoreCase) < 0).OrderBy(n => n.Length).FirstOrDefault();
        }
    }

    /// <summary>The suzu bell: a gentle chime for everyone; once every two minutes it gives the local
    /// ringer a small extra stamina.</summary>
    public sealed class SuzuBell : MonoBehaviour, IInteractible
    {
        public int Index;
        private float _readyAt;

        public bool IsInteractible(Character interactor) => true;
        private float _rungAt = -9f;
        public void Interact(Character interactor)
        {
            // F is held, so the prompt repeats while you stand at it; a repeat inside a moment is the
            // same ringing - and it is announced over the network below, which would ring the others.
            if (Time.time - _rungAt < 1.5f) return;
            _rungAt = Time.time;
            Interactives.Ring(transform.position, 0);                   // everyone hears it
            // Each bell has its own cooldown, on each client, for its local ringer.
            if (interactor != null && interactor.IsLocal && Time.time >= _readyAt)
            {
                _readyAt = Time.time + 120f;
                interactor.AddExtraStamina(0.25f);
            }
        }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "RING THE BELL";
        public string GetName() => "Suzu";
    }

    /// <summary>
    /// The Shore's omikuji: one fortune per stand until the next run. Mostly good - a small food or
    /// healing item drops in front of the stand - and sometimes a little drowsiness for whoever drew it.
    /// </summary>
    public sealed class Omikuji : MonoBehaviour, IInteractible
    {
        public int Index;
        /// <summary>
        /// The set is static and keyed by Index, so it is shared across stands and lasts between
        /// scenes until NewRun clears it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Drawn = new System.Collections.Generic.HashSet<int>();

        public bool IsInteractible(Character interactor) => !Drawn.Contains(Index);

        public void Interact(Character interactor)
        {
            // Only the player who drew it acts, so the item is spawned once and not by every
            // client.
            if (interactor == null || !interactor.IsLocal || Drawn.Contains(Index)) return;
            Drawn.Add(Index);
            Interactives.Ring(transform.position, 1);   // every ranger hears it, not just whoever pressed
            // 70% of draws give an item, and 30% give drowsiness.
            if (Random.value < 0.7f)
            {
                var item = Interactives.ResolveItem(Luck[Random.Range(0, Luck.Length)]);
                // If no item name matches, a good draw gives nothing but is still used up.
                if (item != null)
                    PhotonNetwork.InstantiateItemRoom(item, transform.position + transform.forward * -0.45f + Vector3.up * 0.15f,
                        Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            }
            else
            {
                interactor.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.06f, false, true, true, false, false);
            }
        }

        /// <summary>A new run: every stand can be drawn again.</summary>
        public static void NewRun() { Drawn.Clear(); }

        private static readonly string[] Luck = { "Napberry", "Kingberry Purple", "Item_Honeycomb", "MedicinalRoot", "Mushroom Chubby" };

        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => Drawn.Contains(Index) ? "" : "DRAW A FORTUNE";
        public string GetName() => "Omikuji";
    }

    /// <summary>
    /// The hot-spring pool: cold lifts quickly and injuries heal slowly while the local character sits in it.
    /// Every player checks his own position.
    /// </summary>
    public sealed class OnsenWarmth : MonoBehaviour
    {
        public float Radius = 2.5f;
        public float Below = 1.5f;
        public float Above = 2.2f;
        private void Update()
        {
            var me = Character.localCharacter;
            if (me == null || me.data.dead) return;
            var off = me.Center - transform.position;
            // Inside means a vertical cylinder of Radius around the spring, from Below under its
            // centre to Above over it.
            if (new Vector2(off.x, off.z).sqrMagnitude > Radius * Radius || off.y < -Below || off.y > Above) return;
            var aff = me.refs.afflictions;
            // Cold goes down by 0.05 a second and injury by 0.008 a second, so injury takes more
            // than six times as long.
            if (aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) > 0) aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.05f * Time.deltaTime, false, false);
            if (aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > 0) aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.008f * Time.deltaTime, false, false);
        }
    }

    /// <summary>
    /// A koi for the spring: a gentle loop along a parametric path through the pool, with a slow side-to-side
    /// sway. Local only and no colliders - nobody can fish it out of the stream.
    /// </summary>
    public sealed class KoiSwim : MonoBehaviour
    {
        public void Init(int seed)
        {
            // The seed is only the index, so a given koi swims the same path on every client and
            // on every run.
            var r = new System.Random(seed * 7919 + 13);
            _phase = (float)r.NextDouble() * 100f;
            _speed = 0.05f + 0.05f * (float)r.NextDouble();
            _ax = 0.45f + 0.4f * (float)r.NextDouble();
            _az = 0.45f + 0.4f * (float)r.NextDouble();
            _depth = 0.35f + 0.5f * (float)r.NextDouble();
        }

        public static LogPool Pool;
        private float _phase, _speed, _ax, _az, _depth;

        private Vector3 At(float t)
        {
            // The path stays within 75% of the width and 70% of the length. Its biggest swing is
            // 0.85 + 0.2 of that half-size, so the far parts of the loop can go outside those
            // margins.
            float hx = Pool.HalfWidth * 0.75f, hz = Pool.HalfLength * 0.7f;
            return new Vector3(Pool.Center.x + Mathf.Sin(t) * hx * _ax + Mathf.Sin(t * 2.3f + 1f) * hx * 0.2f,
                Pool.Water - _depth,
                Pool.Center.z + Mathf.Cos(t * 0.8f) * hz * _az + Mathf.Sin(t * 1.7f) * hz * 0.15f);
        }

        private void Update()
        {
            // The pool is set from outside; until then the koi stays where it is.
            if (Pool == null) return;
            var t = _phase + Time.time * _speed;
            var p = At(t);
            // local space, like the pool
            transform.localPosition = p;
            var fwd = At(t + 0.05f) - p;
            fwd.y = 0;
            if (fwd.sqrMagnitude > 1e-6f)
                transform.localRotation = Quaternion.LookRotation(-fwd.normalized, Vector3.up)
                    * Quaternion.Euler(0, 6f * Mathf.Sin(Time.time * 3f + _phase), 0);
        }
    }
}

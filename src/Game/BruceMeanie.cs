/*
 * Eating the item makes the eater flop on the ground for a minute and broadcasts a Meanie message
 * with the eaten position. The flop coroutine runs only on the eater's client. Hook registers the
 * message handler once. Show runs wherever that handler fires: it gives the character nearest the
 * spot a StinkAura, plays sounds, shows a title to local players within 60 m and drops short-lived
 * physics pickles. StinkAura is a standalone component that moves itself to its character each
 * LateUpdate and redraws gas wisps and flies until its deadline passes.
 */
using System.Collections;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game;

/// <summary>A blue pickle that will ruin your whole week. Eat it, and it starts flopping
/// around on the ground for a minute while it smells up the whole mountain.</summary>
public sealed class BruceMeanie : ItemAction
{
    /// <summary>
    /// Show keeps the stink three seconds longer than this, so the gas outlasts the flopping.
    /// </summary>
    public const float FlopSeconds = 60f;

    /// <summary>
    /// Static, so the Meanie handler is registered at most once no matter how many pickles are
    /// eaten.
    /// </summary>
    static bool _hooked;

    public override void RunAction()
    {
        // Only the client that owns the item view goes on, and only for a local character, so one
        // client starts the flop and sends the message.
        if (item == null || !item.photonView.IsMine)
            return;
        // With no holder the local character is used instead.
        var c = item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
        if (c == null || !c.IsLocal)
            return;
        Eat(c);
        item.UseConsumable(0.2f);
    }

    public static void Eat(Character c)
    {
        // Registering before sending makes sure this client has the handler before the message
        // goes out.
        Hook();
        // Slot 0 is the message id and slots 1 to 3 are the position floats; the handler casts
        // d[1] to d[3] to float, so the two must stay in step.
        Net.ToAll(new object[] { (byte)Net.Msg.Meanie, c.Center.x, c.Center.y, c.Center.z });
        // The coroutine is hosted on the character, so it ends with that character's object.
        c.StartCoroutine(Yeet(c));
    }

    public static void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;
        Net.On(Net.Msg.Meanie, (d, _) =>
        {
            Show(new Vector3((float)d[1], (float)d[2], (float)d[3]));
            return;
        });
    }

    /// <summary>For everyone: stink, an airhorn, the spirit's cry if it is close, falling pickles.</summary>
    static void Show(Vector3 at)
    {
        Character who = null;
        // Starting at 3 limits the aura to characters within 3 m. With characters at 1.2 m and 2.5
        // m the 1.2 m one wins; on an exact tie the first one found is kept.
        var best = 3f;
        foreach (var c in Character.AllCharacters)
        {
            if (c != null && Vector3.Distance(c.Center, at) < best)
            {
                best = Vector3.Distance(c.Center, at);
                who = c;
            }
        }
        if (who != null)
            StinkAura.On(who, FlopSeconds + 3f, 0.9f);
        GameSounds.Play("SFXI Airhorn", at);
        GameSounds.Play("SFXI BingBong 2", at + Vector3.up);
        try
        {
            AudioClip cry = null;
            // If the clip lookup throws, cry stays null and the title is still shown.
            try { cry = Zorro.Core.Singleton<MountainProgressHandler>.Instance.tombProgressPoint.clip; } catch { }
            if (Character.localCharacter != null && Vector3.Distance(Character.localCharacter.Center, at) < 60f)
                GUIManager.instance.SetHeroTitle("BRUCE THE MEANIE", cry, false);
        }
        catch { }
        PickleRain(at);
        Plugin.Log.LogInfo($"Bruce The Meanie was eaten at {at}");
    }

    static IEnumerator Yeet(Character c)
    {
        // The 0.3 s wait lets the eating finish, then the flop is skipped if the character died.
        yield return new WaitForSeconds(0.3f);
        if (c == null || c.data.dead)
            yield break;
        var end = Time.time + FlopSeconds;
        var next = 0f;
        var side = 1;
        Plugin.Log.LogInfo("Bruce The Meanie: flopping for a minute");
        // The loop also ends early when the character dies or is destroyed, which skips the
        // rewards after it.
        while (Time.time < end && c != null && !c.data.dead)
        {
            // recovering from a fall first launches the character forward, which arcs them
            // over the landing point - so keep resetting the fall and hopping in place
            if (c.data.fallSeconds < 1.5f)
                c.Fall(Mathf.Min(6f, end - Time.time + 0.5f), 0f);
            c.refs.movement.CapFallDamage(0f, 1f);
            // A hop needs the timer to have passed and the character to be grounded or off the
            // ground for under 0.6 s, so there are no hops in mid-air.
            if (Time.time > next && (c.data.isGrounded || c.data.sinceGrounded < 0.6f))
            {
                // Hops come at random intervals of 0.45 to 0.95 s.
                next = Time.time + Random.Range(0.45f, 0.95f);
                side = -side;
                var at = c.Center;
                // This is the horizontal side axis. When the flat look direction is near zero it
                // falls back to world forward, so the cross product never comes out zero.
                var perp = Vector3.Cross(Vector3.up, c.data.lookDirection_Flat.sqrMagnitude > 0.01f
                    ? c.data.lookDirection_Flat : Vector3.forward).normalized;
                // The push is 55 to 80 up plus 25 to 45 sideways. It is applied 0.6 m to the
                // opposite side and 0.3 m up, so it tips the body as well as lifting it.
                c.AddForceAtPosition(Vector3.up * Random.Range(55f, 80f) + perp * side
                    * Random.Range(25f, 45f), at + perp * -side * 0.6f + Vector3.up * 0.3f, 1.2f);
                if (Random.value < 0.55f)
                    GameSounds.Play("SFX_Splash_Frog", at);
            }
            yield return null;
        }
        if (c == null || c.data.dead)
            yield break;
        // Only a character that lives through the whole flop gets the stamina and hunger change.
        c.AddExtraStamina(0.5f);
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.05f, false, true, true);
        Plugin.Log.LogInfo("Bruce The Meanie: the flopping is over");
    }

    /// <summary>Whole blue pickles falling from the sky around where Bruce was eaten.</summary>
    static void PickleRain(Vector3 at)
    {
        var model = SsmModel.Get("bruce_meanie");
        var mlib = MaterialLibrary.Current;
        if (model == null || model.Lods.Count == 0)
            return;
        // The materials come from the first LOD's slots. With no material library every entry
        // stays null.
        var mats = new Material[model.Lods[0].Slots.Length];
        for (var i = 0; i < mats.Length; i++)
            mats[i] = mlib?.Get(model.Lods[0].Slots[i]);
        // Fourteen pickles spawn within ±3 m sideways of the spot and 5 to 9 m above it.
        for (var i = 0; i < 14; i++)
        {
            var go = new GameObject("meanie_rain");
            go.transform.position = at + new Vector3(Random.Range(-3f, 3f), Random.Range(5f, 9f),
                Random.Range(-3f, 3f));
            go.transform.rotation = Random.rotation;
            go.transform.localScale = Vector3.one * Random.Range(1.2f, 2.2f);
            go.AddComponent<MeshFilter>().sharedMesh = model.Lods[0].Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            // a simple pill so the pickles roll down the slopes
            var c = go.AddComponent<CapsuleCollider>();
            c.radius = 0.045f;
            c.height = 0.16f;
            // Direction 1 is the Y axis. With height 0.16 and centre 0.08 the capsule runs from
            // the pivot upward, before the 1.2 to 2.2 scale.
            c.direction = 1;
            c.center = new Vector3(0f, 0.08f, 0f);
            go.layer = LayerMask.NameToLayer("Default");
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.2f;
            rb.angularVelocity = Random.insideUnitSphere * 8f;
            // Each pickle removes itself after 5 to 8 s, so the rain leaves nothing behind.
            Object.Destroy(go, Random.Range(5f, 8f));
        }
    }
}

/// <summary>Visible noxious gas with a few flies circling in it: the meanie's stink.</summary>
public sealed class StinkAura : MonoBehaviour
{
    public Character Follow;
    public float Size = 0.35f;
    /// <summary>
    /// Any value of zero or less means no deadline, because LateUpdate only destroys the aura when
    /// Until is positive.
    /// </summary>
    public float Until = -1f;

    const int Wisps = 3;
    const int Points = 14;

    LineRenderer[] _fill;
    LineRenderer[] _edge;
    float[] _phase;
    ParticleSystem _flies;
    ParticleSystem.Particle[] _fly;

    static Material _mat;

    /// <summary>
    /// The aura is a separate unparented object; LateUpdate moves it to the character every frame.
    /// </summary>
    public static StinkAura On(Character c, float seconds, float size)
    {
        var go = new GameObject("stink_aura");
        var a = go.AddComponent<StinkAura>();
        a.Size = size;
        a.Until = Time.time + seconds;
        a.Follow = c;
        go.transform.position = c.Center;
        return a;
    }

    /// <summary>
    /// The material is built on first use and cached in a static, so every aura and line shares one
    /// instance.
    /// </summary>
    static Material Mat()
    {
        if (_mat != null)
            return _mat;
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "sakura_stink_white" };
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[16];
        for (var i = 0; i < 16; i++)
            px[i] = new Color32(255, 255, 255, 255);
        t.SetPixels32(px);
        t.Apply();
        _mat = new Material(GrottoVfx.Mat(t, false)) { name = "Sakura_stink" };
        return _mat;
    }

    void Start()
    {
        _fill = new LineRenderer[Wisps];
        _edge = new LineRenderer[Wisps];
        _phase = new float[Wisps];
        for (var i = 0; i < Wisps; i++)
        {
            // The phases 0, 1/3 and 2/3 stagger the three wisps through their rise cycle.
            _phase[i] = i / (float)Wisps;
            _edge[i] = Line("stink_edge_" + i, 0.075f, new Color(0.16f, 0.26f, 0.05f, 0.75f), 0);
            // The wider, darker edge line is sorted below the narrower bright fill, so each wisp
            // has an outline.
            _fill[i] = Line("stink_line_" + i, 0.045f, new Color(0.66f, 0.9f, 0.16f, 1f), 1);
        }
        var fg = new GameObject("stink_flies");
        fg.transform.SetParent(transform, false);
        _flies = fg.AddComponent<ParticleSystem>();
        _flies.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _flies.main;
        main.loop = false;
        main.playOnAwake = false;
        main.maxParticles = Wisps;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = _flies.emission;
        // Emission is off, so the only flies are the ones LateUpdate places with SetParticles.
        emission.enabled = false;
        var r = fg.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = GrottoVfx.Mat(GrottoVfx.DotTex(), false);
        r.shadowCastingMode = ShadowCastingMode.Off;
        // There are three flies when Size is over 1 and two otherwise; Show's 0.9 gives two.
        // maxParticles of 3 covers both cases.
        _fly = new ParticleSystem.Particle[Size > 1f ? 3 : 2];
        _flies.Play();
    }

    LineRenderer Line(string name, float width, Color c, int order)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = Points;
        line.sharedMaterial = Mat();
        line.numCapVertices = 3;
        line.numCornerVertices = 2;
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sortingOrder = order;
        // Width scales with Size but never below a 0.35 factor.
        line.widthMultiplier = width * Mathf.Max(0.35f, Size);
        line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.35f, 1f),
            new Keyframe(1f, 0.1f));
        line.startColor = line.endColor = c;
        return line;
    }

    void LateUpdate()
    {
        if (Follow != null)
        {
            if (Follow.data.dead)
                Until = Time.time;
            transform.position = Follow.Center + Vector3.up * 0.2f;
        }
        var cam = Camera.main;
        var origin = transform.position;
        // Wisps are spread along the camera's flattened right axis. World right is used when there
        // is no camera or when it looks straight up or down.
        var flat = cam != null ? cam.transform.right : Vector3.right;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.0001f)
            flat = Vector3.right;
        flat.Normalize();
        var height = Size * 1.5f + 0.12f;
        var t = Time.time;
        for (var i = 0; i < Wisps; i++)
        {
            // Each wisp loops every 2.4 s. At t = 1.2 wisp 0 is at phase 0.5, so fade is sin(π/2)
            // = 1, fully opaque; at phase 0 or 1 it is invisible.
            var phase = (_phase[i] + t / 2.4f) % 1f;
            var fade = Mathf.Sin(phase * Mathf.PI);
            // (i - 1) puts the wisps at lanes -1, 0 and 1; with Size 0.9 that is -0.495, 0 and
            // 0.495 m.
            var lane = (i - 1) * Size * 0.55f;
            var baseAt = origin + flat * lane + Vector3.up * (Size * 0.3f + phase * Size * 0.6f);
            for (var p = 0; p < Points; p++)
            {
                var k = p / (float)(Points - 1);
                // The sway grows toward the top (factor 0.4 + k) and travels upward over time.
                var bend = Mathf.Sin(k * 7.5f - t * 5f + i * 2.1f) * Size * 0.14f * (0.4f + k);
                _fill[i].SetPosition(p,
                    baseAt + Vector3.up * (k * height) + flat * bend);
                _edge[i].SetPosition(p,
                    baseAt + Vector3.up * (k * height) + flat * bend);
            }
            var hot = new Color(0.66f, 0.9f, 0.16f, fade);
            var line = _fill[i];
            line.startColor = hot;
            // The fill fades to zero alpha at the top end of each wisp.
            line.endColor = new Color(hot.r, hot.g, hot.b, 0f);
            var cool = new Color(0.16f, 0.26f, 0.05f, 0.75f * fade);
            _edge[i].startColor = cool;
            _edge[i].endColor = new Color(cool.r, cool.g, cool.b, 0f);
        }
        for (var i = 0; i < _fly.Length; i++)
        {
            // Each fly orbits on its own speed and offset, with a 0.012 m high-frequency jitter on
            // top to look like buzzing.
            var a = t * (3.1f + i * 0.7f) + i * 2.3f;
            _fly[i].position = origin + Vector3.up * (Size * 0.9f
                + Mathf.Sin(a * 1.9f) * Size * 0.25f)
                + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a * 1.3f)) * (Size * 0.75f + 0.05f)
                + new Vector3(Mathf.Sin(t * 23f + i), Mathf.Cos(t * 19f + i * 2f),
                    Mathf.Sin(t * 17f)) * 0.012f;
            _fly[i].startSize = Mathf.Max(0.025f, Size * 0.07f);
            _fly[i].startColor = new Color(0.05f, 0.05f, 0.04f, 1f);
            // keep immortal; the particle system only owns their cloud
            _fly[i].remainingLifetime = 10f;
            _fly[i].startLifetime = 10f;
        }
        _flies.SetParticles(_fly, _fly.Length);
        // The aura is destroyed once the deadline passes.
        if (Until > 0f && Time.time > Until)
            Destroy(gameObject);
    }
}

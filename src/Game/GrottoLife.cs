using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// The grotto's life: a small water spring you drink from (one free dose of
/// extra stamina for the climb), a shrine bell rung with the interact key (a
/// loud note so the whole lobby hears it), a red spore mushroom that bursts
/// into a lazy cloud when somebody walks close, slowing the passing character
/// for 7 s, and a tsuchinoko that noses to a new rock every time anyone comes
/// near and finally slips away into a crack. Whether mushroom and tsuchinoko
/// are in a given cave is a dice roll; the spring and bell always are.
/// Bits: 16/kind - 1 bell (anyone), 2 spore puff + start time (host),
/// 3 tsuchinoko moves to spot (host), 4 player touched it (player->host),
/// 5 caught / 6 hid (host), 7 state for late joiners (host).
/// </summary>
public sealed class GrottoLife : MonoBehaviour
{
    private SanctuaryState _s;
    private Transform _H;

    // ---- the mushroom ----------------------------------------------------
    private Transform _spore;
    private ParticleSystem _cloud;
    private double _sporeAt = -1;
    private Vector3 _sporeBase;
    private Vector3 _sporeScale;
    private Quaternion _sporeRot;
    private float _puffAt = -1;
    private bool _cloudFired;
    private float _slowUntil;
    private bool _slowed;
    private float _nextDrip;
    private float _nextState;

    // ---- the tsuchinoko --------------------------------------------------
    private Transform _tsuchi;
    private TsuchiRig _rig;
    private bool _tsuchiOn;
    // 0 at its perch, 1 and 2 after each dash to a new rock, 3 caught,
    // 4 slipped away.
    private int _tPhase;
    private int _tFrom = -1, _tTo = -1;
    private double _tStart;
    private float _tNextCheck;
    private const float ShrineScale = 1.25f;
    private const double MoveTime = 4.0;

    // ---- the shrine and the water spring ----------------------------------
    private AudioSource _springAudio;
    private SuzuSwing _bell;

    private static readonly Vector3 SuzuAt = new Vector3(0f, 0.95f, -0.33f);
    private static readonly Vector3[] CandleWicks =
    {
        new Vector3(-0.23f, 0.545f, -0.21f), new Vector3(-0.16f, 0.505f, -0.21f),
        new Vector3(-0.1f, 0.575f, -0.21f), new Vector3(0.14f, 0.525f, -0.21f),
        new Vector3(0.21f, 0.49f, -0.21f),
    };

    private static GrottoLife _current;
    private static bool _hooked;
    private static bool _drank;
    private static bool _titled;
    private bool _sporeOn;
    private bool _sporeDone;
    private bool _sporeHitMe;

    // The grotto's title card: the hero title once, as you climb past the
    // water into the big chamber.
    public const string TitleCard = "THE GROTTO";

    private const int KindBell = 1, KindSpore = 2, KindFlee = 3, KindCatchAsk = 4,
                      KindCaught = 5, KindGone = 6, KindState = 7;

    /// <summary>
    /// Inside a room this is Photon's shared server time, so timestamps from the host mean the same
    /// thing on every client. Offline it falls back to local time.
    /// </summary>
    private static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
    /// <summary>
    /// Offline the local player counts as host, so the host-only logic still runs in single player.
    /// </summary>
    private static bool Host => !SessionRules.Online || PhotonNetwork.IsMasterClient;

    public void Init(SanctuaryState s, MaterialLibrary mats, int layer)
    {
        _s = s;
        _H = transform;
        _current = this;
        // These flags are static so the Spring and Tsuchinoko classes can read them without a
        // reference; they must be cleared here, otherwise a drink or a title card from the last
        // run would carry over into this one.
        _drank = _titled = false;
        Hook();
        var g = s.Layout.Grotto;
        var r = Rng.For(s.Seed, "grotto-life");
        _sporeOn = r.Chance(0.35f);
        _tsuchiOn = r.Chance(0.3f);
        // test hook: force both fauna flags on.
        if (Plugin.DevMode && Plugin.AutoTest.Value.Trim().ToLowerInvariant() == "grotto")
            _sporeOn = _tsuchiOn = true;

        // 1) the spring: stand at the water, hold the interact key to drink.
        var spring = Point("grotto_spring", GrottoShape.SpringDrink + new Vector3(0, 0.6f, 0), 0.9f, layer);
        spring.AddComponent<Spring>();

        // The spring runs: a looping water layer right at the spring mouth,
        // audible from the chamber. Quiet - the drip is what the ear first
        // catches, the water is what it settles into.
        GameSounds.Sfx("");   // loads the bank if it hasn't yet
        var wa = new GameObject("grotto_spring_audio");
        wa.transform.SetParent(_H, false);
        wa.transform.localPosition = GrottoShape.Spring + Vector3.up * 0.3f;
        _springAudio = wa.AddComponent<AudioSource>();
        _springAudio.clip = null;   // water has no layer of its own
        _springAudio.loop = true;
        _springAudio.spatialBlend = 1f;
        _springAudio.minDistance = 2f; _springAudio.maxDistance = 14f;
        _springAudio.rolloffMode = AudioRolloffMode.Linear;
        GameSounds.Route(_springAudio, true);
        _springAudio.volume = 0.5f * Mathf.Clamp01(Plugin.AmbientVolume.Value)
                              * Plugin.WaterVolume.Value * GameSounds.Mod;
        if (_springAudio.clip != null) _springAudio.Play();

        // 2) the shrine: the tengu stand, ringed with candles, its bell rope
        //    jingling one note for the whole lobby. It sits back at the rear
        //    wall facing the spring.
        Vector3 shr = GrottoShape.Shrine, sp = GrottoShape.Spring;
        Vector3 toSpring = new Vector3(sp.x - shr.x, 0, sp.z - shr.z).normalized;
        _bell = null;
        var tengu = PropBuilder.Template("grotto_shrine", mats, layer, _H);
        if (tengu != null)
        {
            var d = Instantiate(tengu, _H, false);
            d.name = "grotto_shrine";
            d.transform.localPosition = shr;
            d.transform.localRotation = Quaternion.LookRotation(-toSpring, Vector3.up);   // face the spring
            d.transform.localScale = Vector3.one * ShrineScale;
            d.SetActive(true);

            var suzu = PropBuilder.Template("grotto_suzu", mats, layer, _H);
            if (suzu != null)
            {
                // the rope hangs under the tengu's waist: a log with a rope,
                // pivoted at the top so a ring sends it swinging.
                var rope = new GameObject("grotto_suzu");
                rope.transform.SetParent(d.transform, false);
                rope.transform.localPosition = SuzuAt;
                Instantiate(suzu, rope.transform, false).SetActive(true);
                _bell = rope.AddComponent<SuzuSwing>();
            }
            MakeCandles(d.transform, mats, layer);
        }
        // The bell's trigger sits 0.45 m below the rope's pivot. If the rope model is missing, it
        // is placed near the front of the shrine instead, so the bell can still be rung.
        var toll = _bell != null ? _H.InverseTransformPoint(_bell.transform.TransformPoint(new Vector3(0f, -0.45f, 0f)))
                                 : shr + toSpring * 0.7f + new Vector3(0, 1.1f, 0);
        Point("grotto_shrine_bell", toll, 0.45f, layer).AddComponent<ShrineBell>();

        // 3) the spore mushroom: a bright beni kinoko, silent unless
        //    somebody walks under it.
        var muTemplate = PropBuilder.Template("beni_kinoko_0", mats, layer, _H);
        if (muTemplate != null)
        {
            var m = Instantiate(muTemplate, _H, false);
            m.name = "grotto_spore_mushroom";
            m.transform.localPosition = GrottoShape.SporeMushroom;
            m.transform.localRotation = Quaternion.Euler(0f, 40f, 0f);
            m.transform.localScale = Vector3.one * 0.85f;
            m.SetActive(true);
            _spore = m.transform;
            _sporeBase = _spore.localPosition;
            _sporeScale = _spore.localScale;
            _sporeRot = _spore.localRotation;
        }
        _cloud = GrottoVfx.SporeCloud(_H, GrottoShape.SporeMushroom + new Vector3(0, 2.3f, 0));
        // 4) the tsuchinoko: the shy snake, built from segments by its rig.
        if (_tsuchiOn)
        {
            var t = new GameObject("grotto_tsuchinoko");
            t.transform.SetParent(_H, false);
            t.transform.localPosition = GrottoShape.TsuchinokoPerch;
            t.transform.localRotation = Quaternion.Euler(0f, 20f, 0f);
            var col = t.AddComponent<SphereCollider>();
            col.isTrigger = true; col.radius = 0.35f; col.center = new Vector3(0, 0.12f, 0);
            t.layer = LayerMask.NameToLayer("Default");
            t.AddComponent<Tsuchinoko>();
            _rig = t.AddComponent<TsuchiRig>();
            // If any body part fails to build, the creature is removed and marked as absent, so
            // the rest of the code never works on a half-built rig.
            if (!_rig.Build(mats, layer)) { Destroy(t); _tsuchiOn = false; }
            else _tsuchi = t.transform;
        }

        s.Report.Add($"grotto life: spring, shrine bell, spores {(_sporeOn ? "on" : "off")}, tsuchinoko {(_tsuchiOn ? "here" : "not here")}");
    }

    // ---------------------------------------------------------------------
    private static void MakeCandles(Transform shrine, MaterialLibrary mats, int layer)
    {
        var flame = PropBuilder.Template("grotto_flame", mats, layer, shrine);
        var flames = new List<Transform>();
        if (flame != null)
            foreach (var wick in CandleWicks)
            {
                var f = Instantiate(flame, shrine, false);
                f.name = "flame";
                f.transform.localPosition = wick;
                f.SetActive(true);
                foreach (var rr in f.GetComponentsInChildren<Renderer>(true)) rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                flames.Add(f.transform);
            }
        var lit = new GameObject("candle_light");
        lit.transform.SetParent(shrine, false);
        lit.transform.localPosition = new Vector3(0f, 0.75f, -0.38f);
        var l = lit.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.68f, 0.36f);
        l.range = 4.5f;
        l.intensity = 1.6f;
        l.shadows = LightShadows.None;
        lit.AddComponent<CandleFlicker>().Init(l, flames);
    }

    // ---------------------------------------------------------------------
    private GameObject Point(string name, Vector3 local, float radius, int layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_H, false);
        go.transform.localPosition = local;
        var c = go.AddComponent<SphereCollider>();
        c.isTrigger = true; c.radius = radius;
        go.layer = LayerMask.NameToLayer("Default");
        return go;
    }

    private ParticleSystem SporeCloud()
    {
        var go = new GameObject("grotto_spores");
        go.transform.SetParent(_H, false);
        go.transform.localPosition = GrottoShape.SporeMushroom + new Vector3(0f, 2.2f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 1.2f; main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(4.5f, 6.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
        main.startColor = new Color(0.95f, 0.82f, 0.9f, 0.32f);
        main.gravityModifier = 0.03f;
        main.maxParticles = 160;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        em.rateOverTime = 0f;
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)90), new ParticleSystem.Burst(0.4f, (short)50) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 1.2f;
        shape.rotation = new Vector3(-90f, 0f, 0f);   // point up
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.88f, 0.95f), 0f), new GradientColorKey(new Color(0.85f, 0.95f, 0.75f), 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.35f, 0.15f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var szl = ps.sizeOverLifetime;
        szl.enabled = true;
        szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.2f));
        var rend = go.GetComponent<ParticleSystemRenderer>();
        var glow = MaterialLibrary.Current?.Get("moss_glow");
        var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader != null)
        {
            var mat = new Material(shader) { name = "Sakura_spores" };
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = 3000;
            mat.SetColor("_BaseColor", Color.white);
            rend.sharedMaterial = mat;
        }
        else if (glow != null)
        {
            rend.sharedMaterial = glow;
        }
        return ps;
    }

    // ---------------------------------------------------------------------
    // the shared channel (players relay through the host)
    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // The handler is registered once per process through the static flag, so it forwards to
        // whichever GrottoLife was built most recently; a new run only replaces _current and never
        // registers a second handler.
        Net.On(Net.Msg.Grotto, (d, sender) => { if (_current != null) _current.Apply(d, sender); });
    }
    private static void Send(int kind, params object[] rest)
    {
        var raw = new object[2 + rest.Length];
        // Layout of every packet on this channel: index 0 is the channel byte, index 1 the kind,
        // and the packet's own fields follow from index 2. Apply reads them by these fixed
        // positions, so a sender and its receiver must agree on the order.
        raw[0] = (byte)Net.Msg.Grotto;
        raw[1] = kind;
        for (int i = 0; i < rest.Length; i++) raw[2 + i] = rest[i];
        // The catch request goes to the host only, so the decision is made in one place; every
        // other kind goes to all clients, the sender included, which is how the sender's own bell
        // and animation get played.
        if (kind == KindCatchAsk) Net.ToHost(raw);   // only the host decides
        else Net.ToAll(raw);
    }

    private void Apply(object[] d, int sender)
    {
        switch ((int)d[1])
        {
            case KindBell:
                if (_bell != null) _bell.Ring();
                GameSounds.Play("SFXI Jingle", _bell != null ? _bell.transform.position : _H.TransformPoint(GrottoShape.Shrine + Vector3.up));
                break;
            case KindSpore:
                // Only the first spore time is accepted. Any later packet, including the host's
                // own echo, is ignored, so the burst starts at one shared moment and never
                // restarts. Setting _sporeDone also keeps this client from starting a second burst
                // if it becomes host.
                if (_sporeAt < 0) { _sporeAt = (double)d[2]; _sporeDone = true; }
                break;
            case KindFlee:
                _tPhase = (int)d[2]; _tFrom = (int)d[3]; _tTo = (int)d[4]; _tStart = (double)d[5];
                if (_tsuchi != null) GameSounds.Play("SFXI BingBong 2", _tsuchi.position);
                if (_tsuchi != null) GrottoVfx.Puff(_tsuchi.position + Vector3.up * 0.05f, false);
                if (_rig != null) _rig.Startle();
                break;
            case KindCatchAsk:
                // The host checks again here because two players can ask in the same moment. Once
                // the first request is granted the phase reaches 3 and the second one fails. A
                // request that arrives while the creature is still moving is dropped.
                if (Host && _tsuchi != null && _tPhase < 3 && !Moving())
                {
                    Send(KindCaught);
                    Reward(_tsuchi.position);
                }
                break;
            case KindCaught:
            case KindGone:
                // Caught and gone are final states. The first one to arrive wins, and any later
                // packet of either kind changes nothing and plays no second sound or puff.
                if (_tPhase < 3)
                {
                    _tPhase = (int)d[1] == KindCaught ? 3 : 4;
                    if (_tsuchi != null) GameSounds.Play("SFXI BounceShroom Spawn 1", _tsuchi.position);
                    if (_tsuchi != null) Plugin.Log.LogInfo((int)d[1] == KindCaught ? "grotto: the tsuchinoko was caught" : "grotto: the tsuchinoko slipped into a crack");
                    if (_tsuchi != null) GrottoVfx.Puff(_tsuchi.position + Vector3.up * 0.1f, (int)d[1] == KindCaught);
                    if (_tsuchi != null) _tsuchi.gameObject.SetActive(false);
                }
                break;
            case KindState:
                // The host is the source of the state broadcast, so it never applies its own echo.
                // A client takes the spore time only if it has none yet. It copies the movement
                // fields only when the phase differs, so a repeat of the same state does not
                // restart a move that is already running.
                if (!Host)
                {
                    double at = (double)d[2];
                    // A value of -1 means the host has not started the burst, and it must not
                    // overwrite a time this client already holds.
                    if (at >= 0 && _sporeAt < 0) { _sporeAt = at; _sporeDone = true; }
                    int phase = (int)d[3];
                    // a late joiner must not watch a tsuchinoko that is already gone
                    if (phase >= 3 && _tPhase < 3 && _tsuchi != null) _tsuchi.gameObject.SetActive(false);
                    if (phase != _tPhase)
                    {
                        _tPhase = phase; _tFrom = (int)d[4]; _tTo = (int)d[5]; _tStart = (double)d[6];
                    }
                }
                break;
        }
    }

    private static void Reward(Vector3 at)
    {
        PhotonNetwork.InstantiateItemRoom(SakuraItems.Ready("SakuraOnigiri") ? "SakuraOnigiri" : "Granola Bar",
                                          at + Vector3.up * 0.3f, Quaternion.identity, false);
    }

    // ---------------------------------------------------------------------
    private void Update()
    {
        if (_s == null) return;
        var ch = Character.localCharacter;
        double now = Now;

        // Entering the grotto: once per run, the hero title card.
        if (!_titled && ch != null && !ch.data.dead && GrottoBuilder.Inside(ch.Center)
            && _H.InverseTransformPoint(ch.Center).z > 8.5f)
        {
            _titled = true;
            try
            {
                AudioClip clip = null;
                try { clip = MountainProgressHandler.Instance.tombProgressPoint.clip; } catch { }
                GUIManager.instance.SetHeroTitle(TitleCard, clip, false);
                Plugin.Log.LogInfo("grotto: title card 'THE GROTTO'");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"grotto title card: {e.Message}"); }
        }

        // the mushroom: the host owns the moment.
        if (_sporeOn && !_sporeDone && Host && _spore != null)
            foreach (var c in Character.AllCharacters)
                if (c != null && !c.data.dead && Vector3.Distance(c.Center, _spore.position) < 3.5f)
                {
                    _sporeDone = true;
                    // The start time is set 0.2 s ahead on the shared clock, so the shiver begins
                    // at the same moment on every client instead of partway through for those who
                    // receive the packet late.
                    Send(KindSpore, now + 0.2);   // give the host and late joiners time to agree
                    Plugin.Log.LogInfo("grotto: the red mushroom starts to tremble");
                    break;
                }

        // the burst: a shiver on the stem, then the pop of spores and the
        // cap settling back jiggling.
        if (_sporeAt > 0 && _spore != null)
        {
            // The value t counts seconds from the shared start time. From 0 to 2 s the cap
            // shivers, at 2 s the cloud is released, and from 2 to 7 s walking into the cloud
            // slows the player. A negative t means the start time has not arrived yet, so nothing
            // happens.
            float t = (float)(now - _sporeAt);
            if (t >= 0f && t < 2f)
            {
                // first frame of the shiver: the mushroom gives a soft little bounce
                if (t < 0.05f) GameSounds.Play("SFXI BounceShroom", _spore.position + Vector3.up * 2f);
                // a tremble that winds up and rings: growing sideways wobble,
                // a high sine rippling down the stem, and a squash as stored
                // energy lets go.
                float k = Mathf.Lerp(0.01f, 0.05f, t / 2f);
                _spore.localPosition = _sporeBase + new Vector3(
                    Mathf.Sin(t * 61f) * k,
                    0f,
                    Mathf.Cos(t * 47f) * k);
                // The squash adds a ripple whose frequency rises from 9 to 26 and whose amplitude
                // rises from 0.015 to 0.06, on top of a steady growth that reaches 0.05 at t=2.
                // Near t=2 the cap is about 10% wider and 8% shorter.
                float ring = Mathf.Sin(t * Mathf.Lerp(9f, 26f, t / 2f)) * Mathf.Lerp(0.015f, 0.06f, t / 2f)
                             + (t / 2f) * 0.05f;
                _spore.localScale = Vector3.Scale(_sporeScale,
                    new Vector3(1f + ring, 1f - ring * 0.8f, 1f + ring));
                _spore.localRotation = _sporeRot
                    * Quaternion.Euler(Mathf.Sin(t * 13f) * 3f * t, 0f, Mathf.Cos(t * 11f) * 3f * t);
            }
            else if (t >= 2f && !_cloudFired)
            {
                _cloudFired = true;
                _spore.localPosition = _sporeBase;
                _spore.localRotation = _sporeRot;
                _puffAt = Time.time;   // the gill breathes out and settles back
                if (_cloud != null) _cloud.Play();
                // a visible knot of rising motes, then the cloud pouring out
                GrottoVfx.SporeMotes(_spore.position + Vector3.up * 2.2f);
                GameSounds.Play("SFXI SporeShroom 1", _spore.position + Vector3.up * 2f);
            }
            // the release: the cap settles back the rest of the way over ~1.5s,
            // with a last small overshoot.
            if (_puffAt > 0 && _spore != null)
            {
                float rt = Time.time - _puffAt;
                // The squash is a damped cosine, -0.14 at rt=0, and falls to about 0.007 by 1.5 s,
                // at which point it is cut to 0 so the cap ends at its original scale.
                float squash = rt < 1.5f ? -0.14f * Mathf.Exp(-rt * 3.5f) * Mathf.Cos(rt * 16f) : 0f;
                _spore.localScale = Vector3.Scale(_sporeScale, new Vector3(1f - squash * 0.6f, 1f + squash, 1f - squash * 0.6f));
                if (rt >= 1.5f) _puffAt = -1f;
            }
            if (t >= 2f)
            {
                // everyone steps INTO the settling cloud up to 5 s in, not just
                // the host - a late jump into it counts.
                if (t < 7f && ch != null && !_sporeHitMe && Vector3.Distance(ch.Center, _spore.position + Vector3.up) < 3.2f)
                {
                    _sporeHitMe = true;
                    _slowUntil = Time.time + 7f;
                    Plugin.Log.LogInfo("grotto: sleepy spores - 7 s slower");
                }
            }
        }
        // The 0.85 multiplier is applied once when the slow starts and divided back out once when
        // it ends, with _slowed as the guard. Setting the modifier outright instead would throw
        // away any other change made to the same movementModifier in the meantime.
        if (ch != null && ch.refs != null && ch.refs.movement != null)
        {
            bool sporeSlowed = Time.time < _slowUntil;
            if (sporeSlowed && !_slowed) { ch.refs.movement.movementModifier *= 0.85f; _slowed = true; }
            else if (!sporeSlowed && _slowed) { ch.refs.movement.movementModifier /= 0.85f; _slowed = false; }
        }

        // the tsuchinoko: host-owned little movements under players' feet.
        Tsuchi(now);

        // The host repeats the full state every 10 s so a player who joins late picks up the spore
        // time and the tsuchinoko's phase. The first broadcast goes out on the first Update after
        // the host starts.
        if (Host && SessionRules.Online && Time.time > _nextState)
        {
            _nextState = Time.time + 10f;
            Send(KindState, _sporeAt, _tPhase, _tFrom, _tTo, _tStart);
        }
    }

    /// <summary>
    /// The extra 0.2 s covers the 0.1 s lead built into the start time, so the creature cannot be
    /// touched or sent off again right as it arrives. The test on _tFrom is always true, because
    /// the lowest value it can hold is -1.
    /// </summary>
    private bool Moving() => _tFrom >= -1 && _tTo >= 0 && Now - _tStart < MoveTime + 0.2;

    /// <summary>
    /// An index of -1 stands for the starting perch; any other index selects one of the flee rocks.
    /// </summary>
    private Vector3 Spot(int i) => i < 0 ? GrottoShape.TsuchinokoPerch : GrottoShape.TsuchinokoFlee[i];

    private void Tsuchi(double now)
    {
        if (_tsuchi == null || !_tsuchi.gameObject.activeSelf || _tPhase >= 3) return;
        if (_tTo >= 0)
        {
            // The position eases along smoothstep over the 4 s move. At u=0.5 the eased value e is
            // 0.5, and at u=0.25 it is about 0.16. The model's front points along local -Z, so the
            // yaw gets 180° added.
            float u = Mathf.Clamp01((float)((now - _tStart) / MoveTime));
            var a = Spot(_tFrom); var b = Spot(_tTo);
            float e = u * u * (3f - 2f * u);
            _tsuchi.localPosition = Vector3.Lerp(a, b, e);
            Vector3 dir = b - a;
            _tsuchi.localRotation = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + 180f, 0f);
        }
        else
        {
            _tsuchi.localPosition = Spot(-1);
            if (_tTo < 0) _tsuchi.localRotation = Quaternion.Euler(0f, 20f, 0f);
        }
        // the rig wriggles frantically while it is fleeing, and settles when
        // it reaches the rock.
        if (_rig != null) _rig.Moving = _tTo >= 0 && now - _tStart < MoveTime;
        // Only the host checks for players nearby, four times a second, and never while a move is
        // in progress.
        if (!Host || Time.time < _tNextCheck || Moving()) return;
        _tNextCheck = Time.time + 0.25f;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.data.dead) continue;
            float d = Vector3.Distance(c.Center, _tsuchi.position);
            // The creature is startled only by a standing player between 1 and 2.5 m away. A
            // player who crouches, or who is already within 1 m, can get close enough to catch it.
            if (d <= 2.5f && !c.data.isCrouching && d >= 1f)
            {
                // At the third disturbance the creature leaves for good instead of moving to
                // another rock.
                if (_tPhase >= 2) { Send(KindGone); return; }
                int from = _tTo;
                int next;
                // The seed comes from the shared time in tenths of a second. The loop keeps
                // drawing until it gets a rock other than the current one, so it never moves to
                // the rock it is already on. This loop needs at least two flee rocks, or it never
                // ends; with -1 as the starting point, any rock can be picked.
                var rg = new System.Random((int)(now * 10) ^ 0x75C4);
                do next = rg.Next(GrottoShape.TsuchinokoFlee.Length); while (next == from);
                // The move starts 0.1 s ahead of the host's clock, so every client begins it at
                // almost the same moment.
                Send(KindFlee, _tPhase + 1, from, next, now + 0.1);
                return;
            }
        }
    }

    /// <summary>
    /// Each flame cone licks on its own slow noise, and the point light follows
    /// their average height plus a faint fast flicker of its own.
    /// </summary>
    public sealed class CandleFlicker : MonoBehaviour
    {
        private Light _l;
        private List<Transform> _flames;
        private float _base;

        // called right after AddComponent, before any frame runs
        public void Init(Light l, List<Transform> flames) { _l = l; _flames = flames; _base = l.intensity; }

        private void Update()
        {
            float t = Time.time;
            float energy = 0f;
            for (int i = 0; i < _flames.Count; i++)
            {
                float a = Mathf.PerlinNoise(t * 3.1f + i * 7.3f, i * 1.9f);
                float b = Mathf.PerlinNoise(t * 1.7f + i * 3.1f, 5f + i);
                // Each flame's height is between 0.8 and 1.25, so the light's intensity stays
                // roughly between 1.0 and 1.2 times its base value, plus up to 0.08 of flicker.
                float h = 0.8f + a * 0.45f;
                _flames[i].localScale = new Vector3(1f - (a - 0.5f) * 0.25f, h, 1f - (a - 0.5f) * 0.25f);
                _flames[i].localRotation = Quaternion.Euler((b - 0.5f) * 14f, 0f, (a - 0.5f) * 14f);
                energy += h;
            }
            float e = _flames.Count > 0 ? energy / _flames.Count : 1f;
            if (_l != null)
                _l.intensity = _base * (0.75f + 0.3f * e + 0.08f * Mathf.PerlinNoise(t * 9f, 2f));
        }
    }

    /// <summary>
    /// The shrine's suzu: a log with a rope, hanging under the tengu's waist. It
    /// sways gently at rest, and a ring sends it swinging in both axes like a
    /// struck gong, which decays over a second or two. Sync is not needed: every
    /// client rings its own copy from its own bell packet.
    /// </summary>
    public sealed class SuzuSwing : MonoBehaviour
    {
        private float _ax, _vx;   // swing about X (fore-aft kick)
        private float _az, _vz;   // swing about Z (lateral kick)

        // called when the bell packet arrives; kicks both axes.
        public void Ring()
        {
            _vx += UnityEngine.Random.Range(130f, 170f);
            _vz += UnityEngine.Random.Range(-45f, 45f);
        }

        private void Update()
        {
            // The time step is capped at 0.05 s, so a long frame cannot make the spring
            // integration blow up. With k=26 the swing repeats about every 1.2 s, and the 1.6
            // damping removes most of it within a second or two.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            const float k = 26f, damp = 1.6f;
            _vx += (-k * _ax - damp * _vx) * dt;
            _vz += (-k * _az - damp * _vz) * dt;
            _ax += _vx * dt;
            _az += _vz * dt;
            float t = Time.time;
            transform.localRotation = Quaternion.Euler(
                _ax + Mathf.Sin(t * 0.8f) * 0.6f,
                0f,
                _az + Mathf.Sin(t * 0.53f + 1f) * 0.5f);
        }
    }

    /// <summary>
    /// The grotto's water spring: stand at it, hold the interact key, and your first
    /// drink of the run gives a small lasting bonus of extra stamina - enough to
    /// get up the climb comfortably. A hold-to-drink cast, the engine's own pattern.
    /// </summary>
    public sealed class Spring : MonoBehaviour, IInteractibleConstant
    {
        public bool IsInteractible(Character interactor) => interactor != null && interactor.IsLocal;
        public void Interact(Character interactor) { }
        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
        public float GetInteractTime(Character interactor) => 2f;
        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
        public bool holdOnFinish { get => false; }

        public void Interact_CastFinished(Character interactor)
        {
            GameSounds.Play("SFXI Drink 1", transform.position);
            // The bonus is tracked per client, not per character, and stays spent until Init runs
            // again. The cast still plays its sound afterwards but adds no stamina.
            if (GrottoLife._drank)
            {
                Plugin.Log.LogInfo("grotto: drank again (no bonus)");
                return;
            }
            GrottoLife._drank = true;
            interactor.AddExtraStamina(0.08f);
            Plugin.Log.LogInfo("grotto: drank from the spring, +8% extra stamina");
        }

        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText()
            => GrottoLife._drank ? "DRINK (REFRESHING)" : "DRINK FROM THE SPRING";
        public string GetName() => "Iwaya no Shimizu";
    }

    /// <summary>
    /// The suzu: interact rings the note for everyone. Three seconds between rings.
    /// </summary>
    public sealed class ShrineBell : MonoBehaviour, IInteractible
    {
        private float _next;
        public bool IsInteractible(Character interactor)
            => interactor != null && interactor.IsLocal && Time.time > _next;
        public void Interact(Character interactor)
        {
            // The 3 s cooldown is counted per client, so several players can each ring in turn
            // without waiting for one another.
            _next = Time.time + 3f;
            GrottoLife.Send(KindBell);
        }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "RING THE BELL";
        public string GetName() => "Hokora";
    }

    /// <summary>
    /// The tsuchinoko's interactable: touch it while it sits still and close by,
    /// and the host decides whether it is caught.
    /// </summary>
    public sealed class Tsuchinoko : MonoBehaviour, IInteractible
    {
        /// <summary>
        /// These checks only control when the prompt appears on this client; the actual decision
        /// belongs to the host.
        /// </summary>
        public bool IsInteractible(Character interactor) =>
            interactor != null && interactor.IsLocal
            && GrottoLife._current != null && GrottoLife._current._tPhase < 3
            && !GrottoLife._current.Moving()
            && Vector3.Distance(interactor.Center, transform.position) < 1.6f;

        public void Interact(Character interactor) => GrottoLife.Send(KindCatchAsk);
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position + Vector3.up * 0.12f;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "CATCH THE TSUCHINOKO";
        public string GetName() => "Tsuchinoko";
    }

    /// <summary>
    /// The tsuchinoko driven as a snake: a 6-segment body on joints that ride a
    /// lateral undulation (so the tail switches like a whip), plus the act - eyes
    /// with a slow blink, a tongue that flicks in short bursts, the head turning
    /// left and right, and a quick hop when it is startled.
    /// </summary>
    public sealed class TsuchiRig : MonoBehaviour
    {
        // Joint positions in the tsuchinoko's local space; the head rides the
        // first joint.
        private static readonly Vector3[] Joints =
        {
            new Vector3(0, 0.0855f, -0.120f), new Vector3(0, 0.0812f, -0.0533f),
            new Vector3(0, 0.0944f,  0.0133f), new Vector3(0, 0.0963f,  0.0800f),
            new Vector3(0, 0.0800f,  0.1467f), new Vector3(0, 0.0337f,  0.2133f),
            new Vector3(0, 0.0031f,  0.2800f),
        };
        private readonly Transform[] _seg = new Transform[6];
        private Transform _body;
        private Transform _head;
        private Transform _eyes;
        private Transform _tongue;
        public bool Moving;                 // body undulates harder while repositioning
        private float _phase;
        private float _amp;                 // current undulation amplitude (deg)
        private float _blinkAt;
        private float _flickAt;
        private float _hopAt = -9f;
        private float _look;                // head yaw left-right
        private float _lookTarget;
        private float _nextLook;
        private static readonly Vector3 EyePivot = new Vector3(0, 0.1315f, -0.209f);
        private static readonly Vector3 TonguePivot = new Vector3(0, 0.0995f, -0.243f);

        public bool Build(MaterialLibrary mats, int layer)
        {
            Transform Part(string model, Transform parent, Vector3 local)
            {
                var t = PropBuilder.Template(model, mats, layer, transform.parent);
                if (t == null) return null;
                var o = Instantiate(t, parent, false);
                o.name = model;
                o.transform.localPosition = local;
                o.SetActive(true);
                return o.transform;
            }

            var bodyGo = new GameObject("body");
            bodyGo.transform.SetParent(transform, false);
            _body = bodyGo.transform;
            // Six segments use the first six joints. The seventh joint exists only so the last
            // segment has a length to point along in Update.
            for (int i = 0; i < 6; i++)
            {
                var seg = Part("tsuchinoko_seg" + i, _body, Joints[i]);
                if (seg == null) return false;
                _seg[i] = seg;
            }
            var head = Part("tsuchinoko_head", _body, Joints[0]);
            if (head == null) return false;
            _head = head;
            _eyes = Part("tsuchinoko_eyes", _head, EyePivot - Joints[0]);
            _tongue = Part("tsuchinoko_tongue", _head, TonguePivot - Joints[0]);
            // The tongue starts scaled almost flat along Z, which keeps it hidden until it flicks.
            // A scale of exactly zero is avoided.
            if (_tongue != null) _tongue.localScale = new Vector3(1f, 1f, 0.01f);
            _blinkAt = Time.time + UnityEngine.Random.Range(1f, 3f);
            _flickAt = Time.time + UnityEngine.Random.Range(1f, 4f);
            return true;
        }

        // a little hop-startle when it is sent packing
        public void Startle() { _hopAt = Time.time; }

        private void Update()
        {
            if (_seg[0] == null) return;
            float dt = Time.deltaTime;
            float now = Time.time;

            // Calm: a loaf barely moving. Moving: a hard S-wiggle, the whole body.
            float ampTarget = Moving ? 22f : 5f;
            // The amplitude moves 60 degrees per second, so going from calm (5°) to fleeing (22°)
            // takes about 0.3 s.
            _amp = Mathf.MoveTowards(_amp, ampTarget, dt * 60f);
            _phase += dt * (Moving ? 11f : 1.6f);

            Vector3 pos = Joints[0];
            for (int i = 0; i < 6; i++)
            {
                // lateral (not vertical) undulation, growing toward the tail
                float wag = _amp * (0.35f + 0.16f * i) * Mathf.Sin(_phase - i * 0.95f);
                Quaternion q = Quaternion.Euler(0f, wag, 0f);
                _seg[i].localPosition = pos;
                _seg[i].localRotation = q;
                // breathing: a quiet swell while calm, none while in a hurry
                float breathe = Moving ? 0f : Mathf.Sin(now * 2.2f) * 0.025f * (i is 2 or 3 ? 1f : 0.5f);
                _seg[i].localScale = new Vector3(1f + breathe, 1f + breathe, 1f);
                // Each joint is placed by rotating the gap to the next joint by this segment's
                // wag. The angles add up along the body, so the tail swings furthest.
                pos += q * (Joints[i + 1] - Joints[i]);
            }

            // head: turns left and right every so often, tracks the first joint's wag
            if (now > _nextLook)
            {
                _nextLook = now + UnityEngine.Random.Range(1.2f, 3.5f);
                _lookTarget = Moving ? 0f : UnityEngine.Random.Range(-35f, 35f);
            }
            if (Moving) _lookTarget = 0f;
            _look = Mathf.Lerp(_look, _lookTarget, 1f - Mathf.Exp(-dt * 4f));
            float headWag = -_amp * 0.35f * Mathf.Sin(_phase);
            float sniff = Moving ? 0f : Mathf.Sin(now * 0.8f) * 6f;
            _head.localPosition = Joints[0];
            _head.localRotation = Quaternion.Euler(-4f + sniff * 0.3f, _look + headWag, sniff);

            // eyes: soft blink
            if (_eyes != null)
            {
                float bt = now - _blinkAt;
                float open = bt < 0f ? 1f : bt < 0.07f ? Mathf.Lerp(1f, 0.08f, bt / 0.07f)
                                    : bt < 0.16f ? Mathf.Lerp(0.08f, 1f, (bt - 0.07f) / 0.09f) : 1f;
                _eyes.localScale = new Vector3(1f, open, 1f);
                if (bt > 0.2f) _blinkAt = now + UnityEngine.Random.Range(2.5f, 5f);
            }

            // tongue: two fast in-out flicks, then a rest
            if (_tongue != null)
            {
                float ft = now - _flickAt;
                // Within the 0.4 s window the sine repeats every 0.2 s, which gives exactly two
                // flicks. Below 0.01 the scale is held, so it never collapses to zero.
                float k = ft < 0f ? 0f : ft < 0.4f ? Mathf.Sin(Mathf.PI * (ft % 0.2f) / 0.2f) : 0f;
                _tongue.localScale = new Vector3(1f, 1f, Mathf.Max(0.01f, k));
                _tongue.localRotation = Quaternion.Euler(Mathf.Sin(now * 40f) * 8f * k, 0f, 0f);
                if (ft > 0.45f) _flickAt = now + UnityEngine.Random.Range(3f, 6f);
            }

            // startle hop
            float hop = now - _hopAt;
            _body.localPosition = hop is >= 0f and < 0.3f
                ? new Vector3(0, Mathf.Sin(Mathf.PI * hop / 0.3f) * 0.09f, 0) : Vector3.zero;
        }
    }
}

// Stands in for the host game (PEAK's Assembly-CSharp): the island's map - MapHandler and its segments
// in the game's order, campfires, luggage and spawners, the progress titles, day and night, the rising
// fog, weather zones, vines and the surfaces that change how scouts climb or bounce.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment : byte
{
    Beach = 0, Tropics = 1, Alpine = 2, Caldera = 3, TheKiln = 4, Peak = 5,
    SEGMENT_2 = Tropics, SEGMENT_3 = Alpine,
}

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Roots, Alpine, Mesa, Volcano, Peak }
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
}

/// <summary>An interactible that is held for a while before it finishes.</summary>
public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    bool holdOnFinish { get; }
}

/// <summary>The island's stretches: which one the scouts are on, and which are shown.</summary>
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent;
        public GameObject _segmentCampfire;
        public DayNightProfile _dayNightProfile;
        public bool hasVariant;
        public GameObject wallNext, wallPrevious;
        public Transform reconnectSpawnPos;

        public Biome.BiomeType biome => _biome;
        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
        public DayNightProfile dayNightProfile => _dayNightProfile;
    }

    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];
    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    public Segment currentSegment;
    public bool initialized;

    public static bool ExistsAndInitialized => Instance != null && Instance.initialized;
    public static Segment CurrentSegmentNumber => Instance != null ? Instance.currentSegment : Segment.Beach;

    private void Start() { InitializeMap(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        currentSegment = Segment.Beach;
        ShowSegments();
        initialized = true;
    }

    /// <summary>The scouts move on to the segment: it and its neighbours are shown, the rest hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSegment(Segment s)
    {
        currentSegment = s;
        ShowSegments();
    }

    /// <summary>Goes to the segment and brings every scout to its start (the campfire before it).</summary>
    public static void JumpToSegment(Segment s)
    {
        var mh = Instance;
        if (mh == null || (int)s >= mh.segments.Length) return;
        mh.GoToSegment(s);
        var start = (int)s > 0 ? mh.segments[(int)s - 1].segmentCampfire : null;
        var fire = start != null ? start.GetComponentInChildren<Campfire>(true) : null;
        if (fire == null) return;
        foreach (var c in Character.AllCharacters)
            if (c != null && c.IsLocal) c.WarpPlayerRPC(fire.transform.position - fire.transform.forward * 3f + Vector3.up, false);
    }

    private void ShowSegments()
    {
        int cur = (int)currentSegment;
        for (int i = 0; i < segments.Length; i++)
        {
            var parent = segments[i].segmentParent;
            if (parent != null) parent.SetActive(i >= cur - 1 && i <= cur + 1);
        }
    }
}

/// <summary>A campfire: lit by a held interaction, it hands the run over to the next segment.</summary>
public class Campfire : MonoBehaviourPun, IInteractibleConstant
{
    public enum FireState { Off, Spent, Lit }

    public FireState state = FireState.Off;
    public Segment advanceToSegment;
    public float cookSeconds = 4f, cookRange = 2.5f;
    private readonly Dictionary<Item, float> _cooking = new Dictionary<Item, float>();

    public bool IsInteractible(Character interactor) => state == FireState.Off;
    public void Interact(Character interactor) { }
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => 1f;
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public bool holdOnFinish => false;

    public void Interact_CastFinished(Character interactor)
    {
        if (state != FireState.Off) return;
        state = FireState.Lit;
        if (MapHandler.Instance != null && MapHandler.CurrentSegmentNumber < advanceToSegment)
            MapHandler.Instance.GoToSegment(advanceToSegment);
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "LIGHT";

    // Items held over a lit fire cook, once every few seconds.
    private void Update()
    {
        if (state != FireState.Lit) return;
        foreach (var c in Character.AllCharacters)
        {
            var it = c != null ? c.data.currentItem : null;
            if (it == null || it.cooking == null || Vector3.Distance(it.transform.position, transform.position) > cookRange) continue;
            _cooking.TryGetValue(it, out var t);
            t += Time.deltaTime;
            if (t >= cookSeconds) { t = 0f; it.cooking.FinishCooking(); }
            _cooking[it] = t;
        }
    }
}

public interface ISpawner { }

/// <summary>Spawns items; what it spawns comes from GetObjectsToSpawn.</summary>
public class Spawner : MonoBehaviourPun, ISpawner
{
    public int spawnCount = 2;
    public Transform spawnSpot;

    /// <summary>Picks items that luggage can hold (those with loot data) from the item database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<GameObject> GetObjectsToSpawn()
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        var pool = db == null ? new List<Item>() : db.itemLookup.OrderBy(kv => kv.Key).Select(kv => kv.Value)
            .Where(i => i != null && i.GetComponent<LootData>() != null).ToList();
        var result = new List<GameObject>();
        for (int i = 0; i < spawnCount && pool.Count > 0; i++)
            result.Add(pool[UnityEngine.Random.Range(0, pool.Count)].gameObject);
        return result;
    }

    /// <summary>Instantiates what GetObjectsToSpawn answers, around the spawn spot.</summary>
    public List<GameObject> SpawnItems()
    {
        var spawned = new List<GameObject>();
        var at = spawnSpot != null ? spawnSpot : transform;
        var objects = GetObjectsToSpawn();
        for (int i = 0; i < objects.Count; i++)
        {
            if (objects[i] == null) continue;
            var pos = at.position + Vector3.up * 0.5f + at.right * ((i - (objects.Count - 1) * 0.5f) * 0.4f);
            var go = PhotonNetwork.InstantiateItemRoom(objects[i].name, pos, at.rotation);
            if (go != null) spawned.Add(go);
        }
        return spawned;
    }
}

/// <summary>A suitcase: opened by a held interaction, it spawns its items.</summary>
public class Luggage : Spawner, IInteractibleConstant
{
    public bool opened;

    public bool IsInteractible(Character interactor) => !opened;
    public void Interact(Character interactor) { }
    public bool IsConstantlyInteractable(Character interactor) => !opened;
    public float GetInteractTime(Character interactor) => 1f;
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public bool holdOnFinish => false;

    public void Interact_CastFinished(Character interactor)
    {
        if (!opened) photonView.RPC("OpenLuggageRPC", RpcTarget.All, true);
    }

    [PunRPC]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (opened) return;
        opened = true;
        if (spawnItems && PhotonNetwork.IsMasterClient) SpawnItems();
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "OPEN";
}

/// <summary>Spawns one item (its prefab) on start, when the room and ascent allow it.</summary>
public class SingleItemSpawner : MonoBehaviour
{
    public GameObject prefab;
    public bool isKinematic = true;
    public int playersInRoomRequirement;
    public int belowAscentRequirement = 99;

    private void Start()
    {
        if (prefab == null || !PhotonNetwork.IsMasterClient) return;
        if (PhotonNetwork.CurrentRoom.PlayerCount < playersInRoomRequirement || Ascents.currentAscent >= belowAscentRequirement) return;
        PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, isKinematic);
    }
}

/// <summary>Holds the amulet statue of a segment (its first child).</summary>
public class PropSpawner_AmuletStatues : MonoBehaviour { }

/// <summary>A chest where fallen scouts come back.</summary>
public class RespawnChest : MonoBehaviour { }

/// <summary>Shows the title of a stretch when the scouts reach it.</summary>
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public Biome.BiomeType biome;
        public string title = "";
        public AudioClip clip;
        public Segment segment;

        public string localizedTitle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => LocalizedText.GetText(title);
        }
    }

    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    public ProgressPoint tombProgressPoint;
    public int reachedSegment = -1;

    private void Update()
    {
        if (!MapHandler.ExistsAndInitialized || GUIManager.instance == null) return;
        int cur = (int)MapHandler.CurrentSegmentNumber;
        if (cur == reachedSegment) return;
        reachedSegment = cur;
        var point = progressPoints.FirstOrDefault(p => (int)p.segment == cur);
        if (point != null) GUIManager.instance.SetHeroTitle(point.localizedTitle, point.clip, false);
    }
}

[Serializable]
public class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}

[Serializable]
public class ShaderParametersColors
{
    public DayNightManager.ShaderParams parameter;
    public Color paramValue;
}

[Serializable]
public class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public AnimationCurve paramValue = new AnimationCurve();
}

/// <summary>The sky of a segment over the day.</summary>
public class DayNightProfile : ScriptableObject
{
    public Gradient sunGradient = new Gradient(), skyTopGradient = new Gradient(), skyMidGradient = new Gradient(),
        skyBottomGradient = new Gradient(), fogGradient = new Gradient();
    public float sunIntensity = 1f, moonIntensity = 0.2f;
    public ShaderParameters[] globalShaderFloats = new ShaderParameters[0];
    public ShaderParameters[] globalStaticShaderFloats = new ShaderParameters[0];
    public ShaderParametersColors[] globalStaticShaderColors = new ShaderParametersColors[0];
    public AnimatedShaderParameters[] animatedGlobalShaderFloats = new AnimatedShaderParameters[0];
}

/// <summary>The time of day (hours), the daylight and the sun of the current segment's profile.</summary>
public class DayNightManager : MonoBehaviour
{
    public enum ShaderParams { SkyFogAmount, BandFogAmount, FogColor, FogHeight, FogHeightOffset }

    public static DayNightManager instance;

    public Light sun;
    public float timeOfDay = 9f;
    public float dayStart = 5f, dayEnd = 21f;
    public float dayLengthInMinutes = 20f;
    public float dayNightBlend = 1f;

    public float timeOfDayNormalized => timeOfDay / 24f;

    private void Awake() { instance = this; }

    private void Update()
    {
        timeOfDay = (timeOfDay + Time.deltaTime * 24f / (dayLengthInMinutes * 60f)) % 24f;
        // Daylight: 1 between dawn and dusk, 0 at night, with an hour of twilight at each end.
        dayNightBlend = Mathf.Clamp01(Mathf.Min(timeOfDay - dayStart, dayEnd - timeOfDay) + 0.5f);
        var mh = MapHandler.Instance;
        int cur = (int)MapHandler.CurrentSegmentNumber;
        var profile = mh != null && cur < mh.segments.Length ? mh.segments[cur].dayNightProfile : null;
        if (sun == null || profile == null) return;
        sun.color = profile.sunGradient.Evaluate(timeOfDayNormalized);
        sun.intensity = Mathf.Lerp(profile.moonIntensity, profile.sunIntensity, dayNightBlend);
    }
}

/// <summary>The fog that rises over the island at its speed.</summary>
public class OrbFogHandler : MonoBehaviour
{
    public float speed = 0.3f;
    public float currentHeight = -50f;
    public bool isMoving = true;

    private void Update()
    {
        if (isMoving) currentHeight += speed * Time.deltaTime;
    }
}

/// <summary>Chills the scouts inside its box.</summary>
public class WindChillZone : MonoBehaviour
{
    public Vector3 size = new Vector3(100f, 100f, 100f);
    public float coldPerSecond = 0.01f;

    private void Update()
    {
        var box = new Bounds(transform.position, size);
        foreach (var c in Character.AllCharacters)
            if (c != null && box.Contains(c.Center))
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, coldPerSecond * Time.deltaTime);
    }
}

/// <summary>The visual of a storm over a stretch: rain or a sandstorm.</summary>
public class StormVisual : MonoBehaviour
{
    public enum StormType { Rain, Snow, Sandstorm }

    public StormType stormType;
    public Renderer quadRend;
}

/// <summary>Hurts, pushes or bounces a scout that touches it.</summary>
public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true, standable = true, useBounceCoroutine, preventFallDamageIfKnockback;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Injury;
    public float damage, knockback, ragdolledKnockback, knockbackTowardsFwdVector, superBouncePow = 1f;
    public float sinceGroundedOffset, bounceDotMinimum, staminaBackOnBounce, cooldown = 0.5f;
    public SFX_Instance bounceSFX;
    public Action<Character, CollisionModifier, Collider, Bodypart> onCollide;
    private readonly Dictionary<Character, float> _last = new Dictionary<Character, float>();

    /// <summary>A scout touched it: the effects, a push away (and along its forward), the sound.</summary>
    public void Collide(Character character, Collider collider, Bodypart part)
    {
        if (character == null || (_last.TryGetValue(character, out var t) && Time.time - t < cooldown)) return;
        _last[character] = Time.time;
        onCollide?.Invoke(character, this, collider, part);
        if (!applyEffects) return;
        if (damage > 0f) character.refs.afflictions.AddStatus(statusType, damage);
        if (knockback > 0f)
        {
            var away = (character.Center - transform.position).normalized;
            var dir = Vector3.Lerp(away, transform.forward, knockbackTowardsFwdVector).normalized;
            float power = character.data.fallSeconds > 0f ? ragdolledKnockback : knockback;
            foreach (var p in character.refs.ragdoll.partList) p.Rig.linearVelocity += dir * power;
            if (preventFallDamageIfKnockback) character.refs.movement.CapFallDamage(0f, 2f);
            if (staminaBackOnBounce > 0f) character.AddStamina(staminaBackOnBounce);
        }
        if (bounceSFX != null) bounceSFX.Play(transform.position);
    }
}

/// <summary>Changes how fast and how costly climbing is on its collider.</summary>
public class ClimbModifierSurface : MonoBehaviour
{
    public float speedMultiplier = 1f, staminaUsageMultiplier = 1f;
}

/// <summary>A vine hung between two points (a quadratic curve through its sag point), with
/// colliders along it; a scout can hold on to it and climb it.</summary>
public class JungleVine : MonoBehaviourPun, IInteractible
{
    public Transform colliderRoot;
    public float meshLength = 10f;
    public Vector3 from, to, mid;
    public float hang;
    public int colliderCount = 10;

    public float Length
    {
        get
        {
            float len = 0f;
            for (int i = 1; i <= 16; i++) len += Vector3.Distance(GetPosition((i - 1) / 16f), GetPosition(i / 16f));
            return len;
        }
    }

    /// <summary>The point at that share of the vine.</summary>
    public Vector3 GetPosition(float percent, int segment = 0, int segments = 0)
    {
        float t = Mathf.Clamp01(percent);
        // The control point of the curve that passes through mid at its middle.
        var control = 2f * mid - 0.5f * (from + to);
        return (1 - t) * (1 - t) * from + 2 * (1 - t) * t * control + t * t * to;
    }

    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from; this.to = to; this.hang = hang; this.mid = mid;
        transform.position = from;
        if (colliderRoot == null) return;
        for (int i = colliderRoot.childCount - 1; i >= 0; i--) DestroyImmediate(colliderRoot.GetChild(i).gameObject);
        for (int i = 0; i < colliderCount; i++)
        {
            Vector3 a = GetPosition(i / (float)colliderCount), b = GetPosition((i + 1) / (float)colliderCount);
            var seg = new GameObject("VineCollider" + i) { layer = gameObject.layer };
            seg.transform.SetParent(colliderRoot, false);
            seg.transform.SetPositionAndRotation((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, (b - a).normalized));
            var cap = seg.AddComponent<CapsuleCollider>();
            cap.radius = 0.15f;
            cap.height = Vector3.Distance(a, b);
        }
    }

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid) => ForceBuildVine(from, to, hang, mid);

    public bool IsInteractible(Character interactor) => interactor != null && !interactor.data.isVineClimbing
        && colliderRoot != null && colliderRoot.childCount > 0;

    /// <summary>The scout takes hold of the vine at its nearest point.</summary>
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor)) return;
        float best = 0f, bestD = float.MaxValue;
        for (int i = 0; i <= 20; i++)
        {
            float d = Vector3.Distance(GetPosition(i / 20f), interactor.Center);
            if (d < bestD) { bestD = d; best = i / 20f; }
        }
        interactor.refs.vineClimbing.Grab(this, best);
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => GetPosition(0.5f);
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "GRAB";
}

/// <summary>Where the fog sphere of a stretch stands and how it moves.</summary>
public class FogSphereOrigin : MonoBehaviour
{
    public float size = 500f, moveOnHeight, moveOnForward;
    public bool disableFog;
}

/// <summary>A lava river: its spline frames and how the lava runs.</summary>
public class LavaRiver : MonoBehaviour
{
    public List<Transform> frames = new List<Transform>();
    public float spawnVel, gravity, wallStick, drag, prefDistancePerFrame, maxLength;
}

/// <summary>A box of the map whose objects are shown or hidden together.</summary>
public class ChunkingVizBox : MonoBehaviour
{
    public List<GameObject> objects = new List<GameObject>();
}

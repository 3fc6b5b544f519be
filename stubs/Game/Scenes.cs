// Stands in for the host game (PEAK's Assembly-CSharp): its scenes, built in code when the engine
// stand-in loads them - the main menu, the airport with its check-in kiosk, and the islands Level_N
// with their map, campfires, luggage, progress titles, day and night, fog and the local scout - and
// GameStandIn.Install, which registers the game's assets and the scene builder.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Zorro.Core;

/// <summary>The main menu: playing solo goes to the airport.</summary>
public class MainMenu : MonoBehaviour
{
    public void PlaySoloClicked()
    {
        PhotonNetwork.OfflineMode = true;
        LoadingScreenHandler.Load("Airport");
    }
}

/// <summary>The airport's check-in kiosk: the master sends everyone to the island of the day.</summary>
public class AirportCheckInKiosk : MonoBehaviourPun, IInteractibleConstant
{
    /// <summary>The island of the day, among the baked levels.</summary>
    public static int DailyLevel()
    {
        int count = Math.Max(1, SingletonAsset<MapBaker>.Instance?.BiomeIDs.Count ?? 1);
        return DateTime.UtcNow.DayOfYear % count;
    }

    public void LoadIslandMaster(int ascent, string serializedRunSettings)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_" + DailyLevel(), ascent, serializedRunSettings);
    }

    [PunRPC]
    public void BeginIslandLoadRPC(string sceneName, int ascent, string serializedRunSettings)
    {
        Ascents.currentAscent = ascent;
        RunSettings.ApplySerializedRunSettings(serializedRunSettings);
        LoadingScreenHandler.Load(sceneName);
    }

    public bool IsInteractible(Character interactor) => interactor != null && interactor.IsLocal;
    public void Interact(Character interactor) { }
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => 0.5f;
    public void Interact_CastFinished(Character interactor) => LoadIslandMaster(Ascents.currentAscent, RunSettings.GetSerializedRunSettings());
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public bool holdOnFinish => false;
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "CHECK IN";
}

/// <summary>The host game's start: its assets, and the builder of its scenes.</summary>
public static class GameStandIn
{
    private static bool _installed;
    private static AudioClip _silence;

    /// <summary>The islands' segments in the game's order, with the biome each can have.</summary>
    private static readonly Dictionary<char, Biome.BiomeType> Letters = new Dictionary<char, Biome.BiomeType>
    {
        ['S'] = Biome.BiomeType.Shore, ['T'] = Biome.BiomeType.Tropics, ['R'] = Biome.BiomeType.Roots,
        ['A'] = Biome.BiomeType.Alpine, ['M'] = Biome.BiomeType.Mesa, ['V'] = Biome.BiomeType.Volcano,
        ['P'] = Biome.BiomeType.Peak,
    };

    private static readonly string[] SegmentNames = { "Beach", "Tropics", "Alpine", "Caldera", "TheKiln", "Peak" };

    private const float SegmentLength = 423f, SegmentRise = 279.7f;

    private const float PlateauBehind = 10f, PlateauAhead = 30f;

    /// <summary>On even levels each campfire's rock ends in a steep face this high, with a terrace this deep at its foot.</summary>
    private const float FaceDrop = 70f, FootDepth = 10f;

    private static int Terrain => LayerMask.NameToLayer("Terrain");

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Unity's AudioClip.Create with these arguments makes 4410 samples of one channel at 44100
        // Hz, a tenth of a second. No data is ever set into it, so every progress title and sound
        // effect given this clip plays silence, unlike the game, which plays its own recordings.
        _silence = AudioClip.Create("silence", 4410, 1, 44100, false);

        var db = ScriptableObject.CreateInstance<ItemDatabase>();
        db.name = "ItemDatabase";
        Resources.Register("ItemDatabase", db);
        BaseItems.Build(db);
        foreach (var item in db.itemLookup.Values)
            LocalizedText.mainTable["NAME_" + item.UIData.itemName] =
                Enumerable.Repeat(item.gameObject.name, Enum.GetValues(typeof(LocalizedText.Language)).Length).ToList();

        var baker = ScriptableObject.CreateInstance<MapBaker>();
        baker.name = "MapBaker";
        baker.BiomeIDs.AddRange(new[] { "STAVVP", "SRAVVP", "STMVVP", "SRMVVP" });
        Resources.Register("MapBaker", baker);

        var refs = ScriptableObject.CreateInstance<StaticReferences>();
        refs.name = "StaticReferences";
        refs.masterMixerGroup = new AudioMixerGroup("Master", null);
        Resources.Register("StaticReferences", refs);

        // The game's sound effects that the plug-in plays by name.
        foreach (var n in new[] { "SFXI Jingle", "SFXI Airhorn", "SFXI BingBong 2", "SFXI BounceShroom", "SFXI Bridge Break 3",
            "SFXI BounceShroom Spawn 1", "SFXI SporeShroom 1", "SFXI Drink 1", "SFX_Splash", "SFX_Splash_Frog", "SFXI Thorn 1",
            "SFXI Break Coconut 3", "SFXI Climb Rope Move 2", "SFXI Ghost FadeIn", "SFXI Ghost FadeOut", "SFXI Ghost Splode" })
        {
            var sfx = ScriptableObject.CreateInstance<SFX_Instance>();
            sfx.name = n;
            sfx.clips = new[] { _silence };
            Resources.Register("SFX/" + n, sfx);
        }
        // The game's own recordings that the plug-in plays by name: silent clips of their own.
        foreach (var n in new[] { "Au_Ambience_WindMedium", "Au_Ambience_WindRough", "Au_Ambience_Cavern", "Au_Waterfall_Middle", "Au_Waterfall_End", "AU_Ghost_Bell_Drone" })
            Resources.Register("Audio/" + n, AudioClip.Create(n, 44100 * 4, 1, 44100, false));
        // The game's materials that the plug-in clones by name, on the render pipeline's own shaders.
        foreach (var n in new[] { "M_Rock", "M_Forest_rock", "M_Petrified_Stone", "M_temple_stone_Dagger", "M_temple_tiles", "M_GiantTree",
            "M_Wood", "M_PeakBridge", "M_HappyGrass", "M_Gold", "Flag Checkpoint", "M_FoliagePack WillowFlower", "M_FoliagePack TreeLeaves 1",
            "M_Foliage_Bush 2", "M_leaves", "Wildflowers", "M_WaterTest", "M_Water_Onsen", "M_Water_swamp", "Waterfall_Spline", "M_LunchboxGlow" })
            Resources.Register("Materials/" + n, new Material(Shader.Find(n == "M_LunchboxGlow" ? "Universal Render Pipeline/Unlit" : "Universal Render Pipeline/Lit")) { name = n });

        SceneManager.ContentBuilder = Build;
    }

    private static void Build(string scene)
    {
        if (scene == "MainMenu" || scene == "Title")
        {
            Managers();
            new GameObject("MainMenu").AddComponent<MainMenu>();
            MainCamera(null);
        }
        else if (scene == "Airport")
        {
            Managers();
            Box(null, "Floor", new Vector3(0f, -1f, 0f), Quaternion.identity, new Vector3(100f, 2f, 100f), Terrain);
            var kiosk = new GameObject("AirportCheckInKiosk");
            kiosk.transform.position = new Vector3(0f, 0f, 6f);
            kiosk.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            kiosk.AddComponent<PhotonView>().sceneViewId = 10;
            kiosk.AddComponent<AirportCheckInKiosk>();
            SpawnCharacter(Vector3.zero, Quaternion.identity);
        }
        else if (scene.StartsWith("Level_") && int.TryParse(scene.Substring(6), out var level))
        {
            Managers();
            Island(level);
        }
    }

    private static void Managers()
    {
        var go = new GameObject("GameManagers");
        go.AddComponent<GUIManager>();
        go.AddComponent<GamefeelHandler>();
        go.AddComponent<SFX_Player>().defaultMixerGroup = SingletonAsset<StaticReferences>.Instance.masterMixerGroup;
    }

    private static void MainCamera(Transform parent)
    {
        var cam = new GameObject("MainCamera") { tag = "MainCamera" };
        if (parent != null) cam.transform.SetParent(parent, false);
        cam.AddComponent<Camera>();
    }

    /// <summary>An island: its segments rise one after the other along +Z, each from the plateau of the
    /// campfire before it up a ramp to its own campfire's plateau (on even levels, to the foot of the
    /// steep face under it).</summary>
    private static void Island(int level)
    {
        string ids = SingletonAsset<MapBaker>.Instance.BiomesOf(level);
        var map = new GameObject("Map");
        var misc = new GameObject("Misc");
        float extent = SegmentLength * (ids.Length + 1);
        foreach (var (name, x) in new[] { ("EdgeWall_Left", -130f), ("EdgeWall_Right", 154f) })
            Box(misc.transform, name, new Vector3(x, 0f, extent * 0.5f), Quaternion.identity, new Vector3(4f, SegmentRise * 20f, extent), LayerMask.NameToLayer("Map"));

        var mhGo = new GameObject("MapHandler");
        var mh = mhGo.AddComponent<MapHandler>();
        var progress = new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>();
        var segments = new List<MapHandler.MapSegment>();
        var points = new List<MountainProgressHandler.ProgressPoint>();
        var rng = new System.Random(level);
        Vector3 prev = new Vector3(0f, 0f, -80f);
        int viewId = 1000;
        for (int i = 0; i < ids.Length; i++)
        {
            var biome = Letters[ids[i]];
            var segment = (Segment)i;
            bool last = i == ids.Length - 1, steep = level % 2 == 0 && !last;
            var fire = new Vector3(i % 2 == 0 ? 0f : 16f, SegmentRise * (i + 1), SegmentLength * (i + 1));
            var flat = new Vector3(fire.x - prev.x, 0f, fire.z - prev.z).normalized;

            var parent = new GameObject(SegmentNames[i] + "_Segment");
            parent.transform.SetParent(map.transform, false);
            parent.transform.position = prev;
            // The ramp from the far edge of the plateau before to the near edge of this one (or of the terrace at its foot).
            var a = prev + flat * PlateauAhead;
            var b = fire - flat * PlateauBehind - (steep ? flat * FootDepth + Vector3.up * FaceDrop : Vector3.zero);
            var rot = Quaternion.LookRotation(b - a, Vector3.up);
            Box(parent.transform, "Ground", (a + b) * 0.5f - rot * Vector3.up * 1f, rot, new Vector3(60f, 2f, (b - a).magnitude + 0.5f), Terrain);
            foreach (var (name, share, count) in new[] { ("LuggageSmall", 0.3f, 1), ("LuggageBig", 0.6f, 2) })
            {
                var lug = new GameObject(name);
                lug.transform.SetParent(parent.transform, false);
                lug.transform.position = Vector3.Lerp(a, b, share) + rot * new Vector3(-12f, 0f, 0f);
                lug.transform.rotation = rot;
                lug.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.5f, 0.5f);
                lug.AddComponent<PhotonView>().sceneViewId = viewId++;
                lug.AddComponent<Luggage>().spawnCount = count;
            }
            if (i > 0 && !last)
            {
                var statues = new GameObject("AmuletStatues");
                statues.transform.SetParent(parent.transform, false);
                statues.transform.position = Vector3.Lerp(a, b, 0.8f) + rot * new Vector3(10f, 0f, 0f);
                statues.AddComponent<PropSpawner_AmuletStatues>();
                var statue = new GameObject("AmuletStatue");
                statue.transform.SetParent(statues.transform, false);
                statue.AddComponent<RespawnChest>();
                statue.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            }
            Weather(map.transform, biome, i, (prev + fire) * 0.5f);

            GameObject campRoot = null;
            if (!last)
            {
                campRoot = new GameObject(SegmentNames[i] + "_Campfire");
                campRoot.transform.SetParent(map.transform, false);
                campRoot.transform.SetPositionAndRotation(fire, Quaternion.LookRotation(flat));
                // The fire's own rock: a plateau from a little behind it to well ahead, where the next stretch begins;
                // where it is steep, a block whose near side is a sheer face down to a terrace at its foot.
                float rock = steep ? FaceDrop : 2f;
                Box(campRoot.transform, "RockFinal", fire + flat * ((PlateauAhead - PlateauBehind) * 0.5f) - Vector3.up * (rock * 0.5f), Quaternion.LookRotation(flat),
                    new Vector3(40f, rock, PlateauAhead + PlateauBehind), Terrain);
                if (steep)
                    Box(campRoot.transform, "WallFoot", fire - flat * (PlateauBehind + FootDepth * 0.5f) - Vector3.up * (FaceDrop + 1f), Quaternion.LookRotation(flat),
                        new Vector3(40f, 2f, FootDepth), Terrain);
                var fireGo = new GameObject("Campfire");
                fireGo.transform.SetParent(campRoot.transform, false);
                fireGo.AddComponent<SphereCollider>().radius = 0.6f;
                fireGo.AddComponent<PhotonView>().sceneViewId = viewId++;
                fireGo.AddComponent<Campfire>().advanceToSegment = (Segment)(i + 1);
                var spawner = new GameObject("BackpackSpawner");
                spawner.transform.SetParent(campRoot.transform, false);
                spawner.transform.localPosition = new Vector3(2.5f, 0.2f, -1.5f);
                spawner.AddComponent<SingleItemSpawner>().prefab = Resources.Load<GameObject>("0_Items/Backpack");
            }

            var sky = ScriptableObject.CreateInstance<DayNightProfile>();
            sky.name = biome + " Profile";
            segments.Add(new MapHandler.MapSegment
            {
                _biome = biome, _segmentParent = parent, _segmentCampfire = campRoot, _dayNightProfile = sky,
                hasVariant = rng.Next(2) == 0, reconnectSpawnPos = campRoot != null ? campRoot.transform : null,
            });
            if (points.All(p => p.biome != biome))
                points.Add(new MountainProgressHandler.ProgressPoint { biome = biome, segment = segment, title = biome.ToString().ToUpperInvariant(), clip = _silence });
            prev = fire;
        }
        mh.segments = segments.ToArray();
        mh.biomes = segments.Select(s => s.biome).Distinct().ToList();
        for (int i = 1; i < mh.segments.Length; i++)
        {
            mh.segments[i - 1].wallNext = mh.segments[i].segmentParent;
            mh.segments[i].wallPrevious = mh.segments[i - 1].segmentParent;
        }
        progress.progressPoints = points.ToArray();
        progress.tombProgressPoint = new MountainProgressHandler.ProgressPoint { biome = Biome.BiomeType.Roots, title = "THE TOMB", clip = _silence };

        var day = new GameObject("DayNightManager").AddComponent<DayNightManager>();
        var sun = new GameObject("Sun");
        sun.transform.SetParent(day.transform, false);
        day.sun = sun.AddComponent<Light>();
        new GameObject("OrbFog").AddComponent<OrbFogHandler>();
        new GameObject("Ambience").AddComponent<AmbienceAudio>();

        // The scout stands beside the first campfire, looking up the island.
        var first = mh.segments[0].segmentCampfire.transform;
        SpawnCharacter(first.position - first.forward * 4f + first.right * 2f, first.rotation);
    }

    /// <summary>The weather over a stretch: rain over the jungles, a sandstorm over the mesa, wind chill up high.</summary>
    private static void Weather(Transform map, Biome.BiomeType biome, int index, Vector3 at)
    {
        if (biome != Biome.BiomeType.Tropics && biome != Biome.BiomeType.Roots && biome != Biome.BiomeType.Mesa && biome != Biome.BiomeType.Alpine) return;
        var go = new GameObject(SegmentNames[index] + "_Weather");
        go.transform.SetParent(map, false);
        go.transform.position = at;
        if (biome == Biome.BiomeType.Alpine) { go.AddComponent<WindChillZone>().size = new Vector3(300f, 200f, 300f); return; }
        var storm = go.AddComponent<StormVisual>();
        storm.stormType = biome == Biome.BiomeType.Mesa ? StormVisual.StormType.Sandstorm : StormVisual.StormType.Rain;
        var quad = new GameObject("Quad");
        quad.transform.SetParent(go.transform, false);
        quad.AddComponent<MeshFilter>();
        storm.quadRend = quad.AddComponent<MeshRenderer>();
    }

    private static GameObject Box(Transform parent, string name, Vector3 center, Quaternion rotation, Vector3 size, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(center, rotation);
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>The local scout: its parts, body, slots and the camera at its head.</summary>
    public static Character SpawnCharacter(Vector3 position, Quaternion rotation)
    {
        int layer = LayerMask.NameToLayer("Character");
        var go = new GameObject("Character [" + PhotonNetwork.LocalPlayer.NickName + "]") { layer = layer };
        go.SetActive(false);
        go.transform.SetPositionAndRotation(position, rotation);
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        view.ViewID = PhotonNetwork.LocalPlayer.ActorNumber * 1000 + 1;
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterVineClimbing>();
        go.AddComponent<CharacterItems>();
        var ragdoll = go.AddComponent<CharacterRagdoll>();
        var animations = go.AddComponent<CharacterAnimations>();
        go.AddComponent<CharacterInput>();
        go.AddComponent<Player>();
        var character = go.AddComponent<Character>();
        character.characterName = PhotonNetwork.LocalPlayer.NickName ?? "Scout";

        foreach (var (type, local, radius) in new[]
        {
            (BodypartType.Hip, new Vector3(0f, 0.95f, 0f), 0.2f), (BodypartType.Torso, new Vector3(0f, 1.3f, 0f), 0.25f),
            (BodypartType.Head, new Vector3(0f, 1.65f, 0f), 0.15f), (BodypartType.Arm_R, new Vector3(0.25f, 1.35f, 0f), 0.08f),
            (BodypartType.Hand_L, new Vector3(-0.3f, 1f, 0.15f), 0.06f), (BodypartType.Hand_R, new Vector3(0.3f, 1f, 0.15f), 0.06f),
            (BodypartType.Foot_L, new Vector3(-0.12f, 0.08f, 0.05f), 0.08f), (BodypartType.Foot_R, new Vector3(0.12f, 0.08f, 0.05f), 0.08f),
        })
        {
            var part = new GameObject(type.ToString()) { layer = layer };
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = local;
            part.AddComponent<SphereCollider>().radius = radius;
            var rig = part.AddComponent<Rigidbody>();
            rig.mass = 50f;   // a dynamic ragdoll part; the one-body stand-in shares its velocity with the others
            var bp = part.AddComponent<Bodypart>();
            bp.partType = type;
            bp.Rig = rig;
            ragdoll.partList.Add(bp);
        }
        var storm = new GameObject("StormAudio");
        storm.transform.SetParent(go.transform, false);
        animations.stormAudio = storm.AddComponent<StormAudio>();
        animations.stormAudio.loopRainHeavy = storm.AddComponent<AudioSource>();
        animations.stormAudio.loopRainSoft = storm.AddComponent<AudioSource>();
        MainCamera(ragdoll.partList.First(p => p.partType == BodypartType.Head).transform);
        go.SetActive(true);
        return character;
    }
}

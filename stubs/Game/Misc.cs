// Stands in for the host game (PEAK's Assembly-CSharp): Zorro.Core's singletons and option type, the
// game's helpers (HelperFunctions, LocalizedText, RunSettings, Ascents), its HUD, sound and feel
// managers, and the small global states the plug-in reads. Each keeps and answers its own state.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace Zorro.Core
{
    /// <summary>A scene component of which one is live; the last one woken is the Instance.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }

        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>An asset of which one is registered with Resources; Instance finds it there.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = Resources.LoadAll<T>("").FirstOrDefault();
                return _instance;
            }
        }
    }

    /// <summary>A value that may be absent.</summary>
    public struct Optionable<T>
    {
        private T _value;

        public bool IsSome { get; private set; }
        public bool IsNone => !IsSome;
        public T Value => IsSome ? _value : throw new InvalidOperationException("Optionable has no value");

        public static Optionable<T> Some(T value) => new Optionable<T> { _value = value, IsSome = true };
        public static Optionable<T> None => default;

        public override string ToString() => IsSome ? "Some(" + _value + ")" : "None";
    }
}

/// <summary>Layer masks and line checks through the engine's physics.</summary>
public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap }

    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
    public static LayerMask AllPhysical = LayerMask.GetMask("Default", "Terrain", "Map", "Character", "Item");

    public static LayerMask GetMask(LayerType layerType)
    {
        return layerType == LayerType.TerrainMap ? terrainMapMask : AllPhysical;
    }

    /// <summary>The first hit on the line from one point to another; an empty hit when the line is
    /// clear. (The stand-in checks the centre line; the radius is not widened into a sphere.)</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        Physics.Linecast(from, to, out var hit, GetMask(layerType), triggerInteraction);
        return hit;
    }

    /// <summary>Look values (yaw, pitch in degrees) that face the given direction.</summary>
    public static Vector2 DirectionToLook(Vector3 direction)
    {
        if (direction.sqrMagnitude < 1e-8f) return Vector2.zero;
        direction.Normalize();
        float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float pitch = Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
        return new Vector2(yaw, pitch);
    }
}

/// <summary>The game's string tables: a key's texts, one per language.</summary>
public static class LocalizedText
{
    public enum Language { English, French, Italian, German, Spanish, Japanese }

    public static Language CurrentLanguage = Language.English;
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    /// <summary>The text of a key in the current language; the key itself when it has none.</summary>
    public static string GetText(string key)
    {
        if (key != null && mainTable.TryGetValue(key.ToUpperInvariant(), out var texts)
            && texts != null && (int)CurrentLanguage < texts.Count && !string.IsNullOrEmpty(texts[(int)CurrentLanguage]))
            return texts[(int)CurrentLanguage];
        return key;
    }
}

/// <summary>The settings of a run, handed from the airport to the island as text.</summary>
public static class RunSettings
{
    public static Dictionary<string, string> Settings = new Dictionary<string, string>();

    public static string GetSerializedRunSettings() =>
        string.Join(";", Settings.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));

    public static void ApplySerializedRunSettings(string serialized)
    {
        Settings.Clear();
        if (string.IsNullOrEmpty(serialized)) return;
        foreach (var pair in serialized.Split(';'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) Settings[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
    }
}

/// <summary>The ascent (difficulty step) the current run was started on.</summary>
public static class Ascents
{
    public static int currentAscent;
}

/// <summary>Whether the active scene is one the players play in.</summary>
public static class GameHandler
{
    public static bool IsInGameplayScene
    {
        get
        {
            var name = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
            return name == "Airport" || name.StartsWith("Level_");
        }
    }
}

/// <summary>True while a scene is being loaded behind the loading screen.</summary>
public static class LoadingScreenHandler
{
    public static bool loading;

    public static void Load(string sceneName)
    {
        loading = true;
        try { UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName); }
        finally { loading = false; }
    }
}

/// <summary>The baked island table: the biome letters of each level (S Shore, T Tropics, R Roots,
/// A Alpine, M Mesa, V Volcano, P Peak), Level_N taking entry N modulo the count.</summary>
public class MapBaker : SingletonAsset<MapBaker>
{
    public List<string> BiomeIDs = new List<string>();

    public string BiomesOf(int level) => BiomeIDs.Count == 0 ? "" : BiomeIDs[((level % BiomeIDs.Count) + BiomeIDs.Count) % BiomeIDs.Count];
}

/// <summary>The game's mixer groups.</summary>
public class StaticReferences : SingletonAsset<StaticReferences>
{
    public AudioMixerGroup masterMixerGroup;
}

/// <summary>The HUD: the big hero title shown when a new stretch is reached.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public TextMeshProUGUI heroText;
    public AudioClip heroClip;
    public float heroUntil;
    public float heroSeconds = 5f;

    private void Awake()
    {
        instance = this;
        if (heroText == null)
        {
            var t = new GameObject("HeroText");
            t.transform.SetParent(transform, false);
            heroText = t.AddComponent<TextMeshProUGUI>();
        }
    }

    public void SetHeroTitle(string text, AudioClip clip, bool small = false)
    {
        heroText.text = text;
        heroClip = clip;
        heroUntil = Time.time + heroSeconds;
        Debug.Log("Hero title: " + text);
    }

    private void OnGUI()
    {
        if (Time.time <= heroUntil && !string.IsNullOrEmpty(heroText.text))
            GUI.Label(new Rect(0f, 80f, Screen.width, 60f), heroText.text);
    }
}

/// <summary>Camera shake: the shakes running now, summed into one amount.</summary>
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    private readonly List<(float amount, float until, float scale)> _shakes = new List<(float, float, float)>();

    public float CurrentShake
    {
        get
        {
            _shakes.RemoveAll(s => s.until < Time.time);
            return _shakes.Sum(s => s.amount);
        }
    }

    private void Awake() { instance = this; }

    public void AddPerlinShake(float amount, float duration, float scale)
    {
        _shakes.Add((amount, Time.time + duration, scale));
    }
}

/// <summary>How an SFX_Instance plays: volume, pitch and range.</summary>
[Serializable]
public class SFX_Settings
{
    public float volume = 1f;
    public float pitch = 1f;
    public float pitch_Variation = 0.1f;
    public float range = 40f;
}

/// <summary>A sound effect: a set of clips, one of which is played.</summary>
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public SFX_Settings settings = new SFX_Settings();

    public void Play(Vector3 position = default)
    {
        if (SFX_Player.instance != null) { SFX_Player.instance.PlaySFX(this, position); return; }
        if (clips.Length == 0) return;
        var go = new GameObject("SFX " + name);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        source.volume = settings.volume;
        source.Play();
        Destroy(go, source.clip != null ? source.clip.length + 0.1f : 0f);
    }
}

/// <summary>Plays sound effects on short-lived sources at a point.</summary>
public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public AudioMixerGroup defaultMixerGroup;

    private void Awake() { instance = this; }

    public AudioSource PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null,
        SFX_Settings overrideSettings = null, float volumeMultiplier = 1f, bool loop = false)
    {
        if (sfx == null || sfx.clips == null || sfx.clips.Length == 0) return null;
        var settings = overrideSettings ?? sfx.settings;
        var go = new GameObject("SFX " + sfx.name);
        go.transform.position = position;
        if (followTransform != null) go.transform.SetParent(followTransform, true);
        var source = go.AddComponent<AudioSource>();
        source.clip = sfx.clips[UnityEngine.Random.Range(0, sfx.clips.Length)];
        source.outputAudioMixerGroup = defaultMixerGroup;
        source.volume = settings.volume * volumeMultiplier;
        source.pitch = settings.pitch + UnityEngine.Random.Range(-settings.pitch_Variation, settings.pitch_Variation);
        source.maxDistance = settings.range;
        source.loop = loop;
        source.Play();
        if (!loop && source.clip != null) Destroy(go, source.clip.length + 0.1f);
        return source;
    }
}

/// <summary>The island's music: the sunrise, sunset and climb music of each biome.</summary>
public class AmbienceAudio : MonoBehaviour
{
    public AudioClip climbStingerTropics, climbStingerRoots, climbStingerAlpine, climbStingerMesa;
    public AudioClip tropicsSunrise, tropicsSunset, rootsSunrise, rootsSunset;
    public AudioClip alpineSunrise, alpineSunset, desertSunrise, desertSunset;
}

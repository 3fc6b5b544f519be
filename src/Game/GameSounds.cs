using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game;

// The game's own recordings, looked up by name - SFX_Instance assets and AudioClips the game
// already ships: the mod carries none of them. Lookup is lazy and over loaded objects,
// because the assets appear once their scenes have loaded and not a frame earlier.
public static class GameSounds
{
    // The single volume trim every emitter of the mod reads.
    public const float Mod = 0.45f;
    static Dictionary<string, AudioClip> _clips;
    static Dictionary<string, SFX_Instance> _sfx;
    static AudioMixerGroup _ambience;
    static bool _ambienceSearched;

    public static AudioClip Clip(string name)
    {
        if (_clips == null)
        {
            _clips = new Dictionary<string, AudioClip>();
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && !_clips.ContainsKey(c.name)) _clips[c.name] = c;
        }
        // The cache is built once, so clips loaded after the first call are not found until Reset.
        return _clips.TryGetValue(name, out AudioClip a) ? a : null;
    }

    public static SFX_Instance Sfx(string name)
    {
        if (_sfx == null)
        {
            _sfx = new Dictionary<string, SFX_Instance>();
            foreach (SFX_Instance s in Resources.FindObjectsOfTypeAll<SFX_Instance>())
                if (s != null && !_sfx.ContainsKey(s.name)) _sfx[s.name] = s;
        }
        return _sfx.TryGetValue(name, out SFX_Instance i) ? i : null;
    }

    // A whole SFX_Instance: its own clips, falloff and pitch. Routed through the game's SFX
    // player with the mod's trim, or played directly when there is no player.
    public static bool Play(string sfx, Vector3 at)
    {
        SFX_Instance fx = Sfx(sfx);
        // An instance with no clips would play nothing, so it reports false.
        if (fx == null || fx.clips == null || fx.clips.Length == 0) return false;
        try
        {
            if (SFX_Player.instance != null)
                SFX_Player.instance.PlaySFX(fx, at, null, null, Mod);
            else fx.Play(at);
            return true;
        }
        catch { return false; }
    }

    // The mixer group the game's ambience plays through. Taken from a running source whose
    // clip is an "Au_Ambience" recording; searched again on each call until one is found.
    public static AudioMixerGroup Ambience()
    {
        if (_ambienceSearched) return _ambience;
        // False here whenever no group is cached yet, so the loop below runs again on the next
        // call.
        _ambienceSearched = _ambience != null;
        foreach (AudioSource s in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            // A source without a mixer group is skipped, so only a routed ambience source can
            // supply the group.
            if (s == null || s.clip == null || !s.clip.name.StartsWith("Au_Ambience")) continue;
            if (s.outputAudioMixerGroup == null) continue;
            _ambience = s.outputAudioMixerGroup;
            _ambienceSearched = true;
            break;
        }
        return _ambience;
    }

    // One spatial loop at a place in the slot, as a named child of the given parent.
    public static AudioSource Loop(Transform parent, string name, Vector3 local, string clip,
        float volume, float minDist, float maxDist)
    {
        AudioClip a = Clip(clip);
        if (a == null)
        {
            Plugin.Log.LogWarning("game sound missing: " + clip);
            return null;
        }
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var src = go.AddComponent<AudioSource>();
        src.clip = a;
        src.loop = true;
        src.spatialBlend = 1f;
        src.minDistance = minDist;
        src.maxDistance = maxDist;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.volume = volume * Mod;
        src.dopplerLevel = 0f;
        // Through the game's ambience group when it has one.
        AudioMixerGroup grp = Ambience();
        if (grp != null) src.outputAudioMixerGroup = grp;
        // A random start within the first 90% of the clip keeps several loops of the same clip out
        // of phase.
        src.time = UnityEngine.Random.Range(0f, a.length * 0.9f);
        src.Play();
        return src;
    }

    // A scene reload gets fresh assets, so the caches are dropped with the slot.
    public static void Reset()
    {
        _clips = null;
        _sfx = null;
        _ambience = null;
        _ambienceSearched = false;
        _sfxGroup = null;
    }

    static AudioMixerGroup _sfxGroup;

    // The mixer group the game's SFX player writes to, or the game's master group when there
    // is no SFX player.
    public static AudioMixerGroup SfxGroup()
    {
        // A null result is not cached, so the lookup repeats until it finds a group.
        if (_sfxGroup != null) return _sfxGroup;
        try
        {
            if (SFX_Player.instance != null && SFX_Player.instance.defaultMixerGroup != null)
                _sfxGroup = SFX_Player.instance.defaultMixerGroup;
            else _sfxGroup = Zorro.Core.SingletonAsset<StaticReferences>.Instance?.masterMixerGroup;
        }
        catch { _sfxGroup = null; }
        return _sfxGroup;
    }

    // The single routing path for a mod-owned emitter. `ambience` puts it on the ambience
    // group (falling back to the SFX group); otherwise it goes to the SFX group.
    public static AudioSource Route(AudioSource a, bool ambience = false)
    {
        if (a == null) return a;
        // With neither group found the source keeps its current group.
        AudioMixerGroup g = ambience ? (Ambience() ?? SfxGroup()) : SfxGroup();
        if (g != null) a.outputAudioMixerGroup = g;
        return a;
    }

    // A one-shot burst rate limit: at most 4 bursts may start within 1.2 seconds of
    // unscaled time, so a rapid series of one-shots caps instead of stacking. Loops are exempt.
    static readonly float[] _recent = new float[6]; // unscaledTime of recent burst starts
    static int _recentAt;

    static bool Budget()
    {
        float now = Time.unscaledTime;
        int live = 0;
        // The ring holds 6 starts but only those younger than 1.2 seconds count; a refused burst
        // is not recorded.
        foreach (float t in _recent) if (now - t < 1.2f) live++;
        if (live >= 4) return false;
        _recent[_recentAt] = now;
        // The oldest slot is overwritten next, so each of the 6 entries is reused in turn.
        _recentAt = (_recentAt + 1) % _recent.Length;
        return true;
    }

    // A one-shot through an existing emitter; routes it first if it has no group yet.
    public static void OneShot(AudioSource src, AudioClip clip, float volume)
    {
        // Volumes at or below 0.001 are dropped before the budget, so they never use up a slot.
        if (src == null || clip == null || volume <= 0.001f || !Budget()) return;
        if (src.outputAudioMixerGroup == null) Route(src, false);
        // Volume 3 with the 0.45 trim gives 1.35, clamped to 1.
        src.PlayOneShot(clip, Mathf.Clamp01(volume * Mod));
    }

    // A one-shot at a place in the slot: fire-and-forget, destroyed after its clip, routed
    // like everything else.
    public static void At(AudioClip clip, Vector3 pos, float volume, float maxDist = 45f)
    {
        if (clip == null || volume <= 0.001f || !Budget()) return;
        var go = new GameObject("sakura_oneshot");
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 2f;
        src.maxDistance = maxDist;
        src.dopplerLevel = 0f;
        src.volume = Mathf.Clamp01(volume * Mod);
        Route(src, false);
        src.Play();
        // The extra 0.2 seconds lets the clip finish before the object is destroyed.
        Object.Destroy(go, clip.length + 0.2f);
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// The sanctuary's sounds: looped wind, water from streams and falls,
/// spatial temple chimes and a temple bell from across the clearing; it also
/// mutes the vanilla climb music and hides the outside weather in the slot.
public sealed class SanctuaryAmbience : MonoBehaviour
{
  private SanctuaryState _s;
  private AudioSource _wind, _temple;
  private readonly List<(Vector3 world, bool fall)> _water = new List<(Vector3 world, bool fall)>();
  private readonly AudioSource[] _waterSrc = new AudioSource[4];
  private AudioClip _fallClip;
  private float _nextWater, _nextChime, _nextBell, _nextMusic, _windOn;
  private AmbienceAudio _musicMuted;   // the one whose music we silenced (armed)
  private bool _rainSearched;
  private readonly List<StormVisual> _rain = new List<StormVisual>();
  private bool _rainHidden;

  public void Init(SanctuaryState s, List<Vector3> waterLocal)
  {
    _s = s;
    var falls = new HashSet<Vector3>();
    // Only points listed as falls get the waterfall sound; all other water sounds as a stream.
    foreach (var f in s.Layout.Water.Falls) falls.Add(f.Item2);  // the real falls carry the real sound
    // Stored in world space while fall membership is tested on the local point, so both must be in
    // the same local frame.
    foreach (Vector3 w in waterLocal) _water.Add((s.Frame.ToWorld(w), falls.Contains(w)));
  }

  private AudioSource Src(string name, bool spatial, float maxDist, bool ambience)
  {
    var go = new GameObject(name);
    go.transform.SetParent(transform, false);
    var a = go.AddComponent<AudioSource>();
    a.playOnAwake = false;
    a.spatialBlend = spatial ? 1f : 0f;
    a.rolloffMode = AudioRolloffMode.Linear;
    a.minDistance = 3f;
    a.maxDistance = maxDist;
    // No doppler, so moving past a source never bends its pitch.
    a.dopplerLevel = 0f;
    GameSounds.Route(a, ambience);
    return a;
  }

  private void Start()
  {
    _wind = Src("wind", false, 10f, ambience: true);
    var wind = GameSounds.Clip("Au_Ambience_WindMedium");  // the game's own medium wind
    _wind.clip = wind != null ? wind : SanctuaryAudio.Wind;
    _wind.loop = true;
    // Starts silent and rises through _windOn.
    _wind.volume = 0f;
    _wind.Play();
    _fallClip = GameSounds.Clip("Au_Waterfall_Middle");
    for (int i = 0; i < _waterSrc.Length; i++)
    {
      _waterSrc[i] = Src("water" + i, true, 40f, ambience: true);
      _waterSrc[i].loop = true;
    }
    _temple = Src("temple", true, 120f, ambience: false);
    _nextChime = Time.time + 20f;
    _nextBell = Time.time + 90f;
  }

  private void Update()
  {
    var cam = Camera.main;
    if (cam == null || _s == null) return;
    if (Time.time > _nextMusic)
    {
      _nextMusic = Time.time + 2f;
      SlotMusic();
    }

    float amb = Plugin.Ambience.Value ? Plugin.AmbientVolume.Value : 0f;
    Vector3 local = _s.Frame.ToLocal(cam.transform.position);
    bool inSlot = SanctuaryRuntime.InSlot;
    bool inside = GrottoBuilder.CameraInside();

    // wind: strongest high and toward the back; silent indoors
    float high = Mathf.InverseLerp(30f, 120f, local.y);
    // The bounds run backwards, so back climbs from 0 at 20 m before the end point to 1 at 90 m
    // before it.
    float back = Mathf.InverseLerp(_s.Layout.EndPoint.z - 20f, _s.Layout.EndPoint.z - 90f, local.z);
    // Scaled down again below 30 m height, so the wind fades to zero at ground level.
    float target = inSlot && !inside ? Mathf.Lerp(0.05f, 0.4f, high) * back * Mathf.Clamp01(local.y / 30f) : 0f;
    // the wind only eases toward its target
    _windOn = Mathf.MoveTowards(_windOn, target, Time.deltaTime * 0.08f);
    _wind.volume = amb * Plugin.WindVolume.Value * _windOn * GameSounds.Mod;

    // the four nearest water sources, falls and streams
    if (Time.time > _nextWater)
    {
      _nextWater = Time.time + 1f;
      Vector3 pos = cam.transform.position;
      // Sorts in place once a second; the four nearest then take the four sources.
      _water.Sort((a, b) => (a.world - pos).sqrMagnitude.CompareTo((b.world - pos).sqrMagnitude));
      for (int i = 0; i < _waterSrc.Length; i++)
      {
        var src = _waterSrc[i];
        if (i >= _water.Count || !inSlot) { src.Stop(); continue; }
        var (world, fall) = _water[i];
        var fClip = fall ? (_fallClip != null ? _fallClip : SanctuaryAudio.Waterfall) : SanctuaryAudio.Stream;
        // A new clip starts at a random point in its first 90% so nearby sources do not play in
        // step.
        if (src.clip != fClip) { src.clip = fClip; src.time = Random.value * fClip.length * 0.9f; }
        src.transform.position = world;
        src.maxDistance = fall ? 40f : 24f;
        src.volume = amb * Plugin.WaterVolume.Value * (fall ? 0.2f : 0.18f) * GameSounds.Mod;
        if (!src.isPlaying && amb > 0f) src.Play();
      }
    }

    // Chimes and bell are skipped when ambience is off or outside the slot.
    if (amb <= 0f || !inSlot) return;
    var temple = _s.Frame.ToWorld(_s.Layout.EndPoint + new Vector3(0f, 6f, 20f));
    float dist = Vector3.Distance(cam.transform.position, temple);

    if (Time.time > _nextChime)
    {
      if (dist < 70f && !inside)
      {
        // chimes around the temple when close
        _nextChime = Time.time + Random.Range(25f, 45f);
        _temple.transform.position = temple + Random.insideUnitSphere * 8f;
        GameSounds.OneShot(_temple, SanctuaryAudio.Chimes, amb * Plugin.TempleVolume.Value * 0.18f);
      }
      else if (_s.Layout.Theme == "lanterns" && local.z > 20f && local.y < 200f && !inside)
      {
        _nextChime = Time.time + Random.Range(70f, 140f);
        // near the listener, fainter
        _temple.transform.position = cam.transform.position
          + Random.insideUnitSphere * 14f;
        GameSounds.OneShot(_temple, SanctuaryAudio.Chimes, amb * Plugin.TempleVolume.Value * 0.07f);
      }
      else _nextChime = Time.time + 5f;
    }

    // the temple bell from across the clearing, once every few minutes
    if (Time.time > _nextBell)
    {
      // The next bell is planned before the distance test, so a missed bell still waits the full
      // interval.
      _nextBell = Time.time + Random.Range(160f, 280f);
      if (dist > 260f || inside) return;
      _temple.transform.position = temple;
      // Widened for the bell only, then set back to the chime range of 120.
      _temple.maxDistance = 320f;
      GameSounds.OneShot(_temple, SanctuaryAudio.Bell,
        amb * Plugin.TempleVolume.Value * Mathf.Lerp(0.08f, 0.3f, Mathf.InverseLerp(260f, 50f, dist)));
      _temple.maxDistance = 120f;
    }
  }

  // The slot music: unless TFA runs or vanilla music is kept, the vanilla
  // climb music of this slot is cleared once per AmbienceAudio.
  private void SlotMusic()
  {
    if (!_s.Tfa && !Plugin.KeepVanillaMusic.Value)
    {
      var amb = Object.FindFirstObjectByType<AmbienceAudio>();
      // Each AmbienceAudio is cleared once; a newly loaded one is cleared again.
      if (amb != null && amb != _musicMuted)
      {
        _musicMuted = amb;
        int which = SanctuaryRuntime.SlotIndex;
        // Slot index 1 clears the tropics and roots music; any other index clears alpine and
        // mesa/desert.
        if (which == 1) { amb.climbStingerTropics = null; amb.climbStingerRoots = null;
                          amb.tropicsSunrise = null; amb.tropicsSunset = null;
                          amb.rootsSunrise = null; amb.rootsSunset = null; }
        else { amb.climbStingerAlpine = null; amb.climbStingerMesa = null;
               amb.alpineSunrise = null; amb.alpineSunset = null;
               amb.desertSunrise = null; amb.desertSunset = null; }
        Plugin.Log.LogInfo($"slot music: the vanilla climb music of slot {which + 1} is not played over the sanctuary");
      }
    }

    // Neighbour weather: the scene's storm visuals are found once and hidden
    // while the camera is in the sanctuary's covered reach.
    if (!_rainSearched)
    {
      // Searched once; visuals created later are not picked up.
      _rainSearched = true;
      foreach (var v in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        if (v != null && (_s.Tfa ? v.stormType == StormVisual.StormType.Rain
                                  : v.stormType != StormVisual.StormType.Sandstorm))
          _rain.Add(v);
    }
    var local = _s.Frame.ToLocal((Camera.main != null ? Camera.main.transform : null)
      ? Camera.main.transform.position : Vector3.zero);
    // hidden in the slot with its own weather, short of the grotto's end
    bool hide = SanctuaryRuntime.InSlot && SanctuaryRuntime.OwnWeather && local.z < _s.Layout.EndPoint.z - 8f;
    // Reapplied every pass while hidden, in case something re-enables the renderers.
    if (hide != _rainHidden || hide)
    {
      foreach (var v in _rain)
      {
        if (v == null) continue;
        foreach (var r in v.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = !hide;
        if (v.quadRend != null && hide) v.quadRend.enabled = false;
      }
      var stormAudio = Character.observedCharacter ? Character.observedCharacter.refs.animations.stormAudio : null;
      // Only when the observed character's rain visual is one of the hidden ones.
      if (stormAudio && hide && stormAudio.rainVisual != null && _rain.Contains(stormAudio.rainVisual))
      {
        // silence the rain loops at once
        if (stormAudio.loopRainHeavy != null) stormAudio.loopRainHeavy.volume = 0f;
        if (stormAudio.loopRainSoft != null) stormAudio.loopRainSoft.volume = 0f;
        // Cleared so the storm audio no longer drives the rain loops back up.
        stormAudio.rainVisual = null;
      }
      if (hide != _rainHidden)
        Plugin.Log.LogInfo(hide ? $"neighbour weather hidden in the sanctuary ({_rain.Count} storm visuals)"
          : "neighbour weather shown again");
      _rainHidden = hide;
    }
  }
}

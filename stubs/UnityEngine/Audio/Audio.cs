// Stands in for the Unity engine: AudioClip keeps its samples; AudioSource keeps its settings and tracks
// playback on the game clock (Time.time), so isPlaying and time follow the clip's length and pitch.
// Nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name, AudioMixer mixer) { this.name = name; audioMixer = mixer; }
        public AudioMixer audioMixer { get; private set; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            // A lengthSamples of zero or below gives an empty clip here (samples 0, no data,
            // length 0), unlike Unity, which throws an ArgumentException for it just as it does
            // for channels and frequency.
            return new AudioClip { name = name, samples = Math.Max(0, lengthSamples), channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples) * channels] };
        }

        // offsetSamples counts sample frames; data is interleaved by channel.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing, _paused;
        float _startedAt, _offset, _pausedAt, _next;
        readonly List<float> _oneShotsEnd = new List<float>();

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        float _volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => _blend; set => _blend = Mathf.Clamp01(value); }
        float _blend;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Rate => Mathf.Abs(pitch);
        float Elapsed => ((_paused ? _pausedAt : Time.time) - _startedAt) * Rate + _offset;

        public bool isPlaying
        {
            get
            {
                float now = Time.time;
                _oneShotsEnd.RemoveAll(e => e <= now);
                if (_oneShotsEnd.Count > 0) return true;
                if (!_playing || _paused || clip == null) return false;
                if (!loop && Elapsed >= clip.length) { _playing = false; return false; }
                return true;
            }
        }

        public float time
        {
            get
            {
                if (!isPlaying && !_paused || !_playing) return _next;
                if (clip == null || clip.length <= 0f) return 0f;
                float t = Elapsed;
                return loop ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set
            {
                float v = clip != null ? Mathf.Clamp(value, 0f, clip.length) : Mathf.Max(0f, value);
                if (_playing) { _offset = v; _startedAt = _paused ? _pausedAt : Time.time; }
                else _next = v;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            _offset = _next < clip.length ? _next : 0f;
            _next = 0f;
            _playing = true; _paused = false; _startedAt = Time.time;
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            // volumeScale is ignored here. Only the shot's end time is kept: the clip length
            // divided by the absolute pitch, so a 2 s clip at pitch 2 ends 1 s on. Unity also
            // scales that shot's loudness by volumeScale.
            _oneShotsEnd.Add(Time.time + clip.length / Mathf.Max(Rate, 1e-4f));
        }
        public void Stop() { _playing = false; _paused = false; _next = 0f; _oneShotsEnd.Clear(); }
        public void Pause() { if (_playing && !_paused) { _paused = true; _pausedAt = Time.time; } }
        public void UnPause() { if (_paused) { _paused = false; _startedAt += Time.time - _pausedAt; } }
    }
}

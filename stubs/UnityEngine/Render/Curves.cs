// Stands in for the Unity engine: Gradient and AnimationCurve keep their keys and evaluate them
// (linear or fixed colour blend; hermite curves between keyframes).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = Pick(_colors, time, k => k.time, k => (Vector4)k.color, Color.white);
            c.a = Pick(_alphas, time, k => k.time, k => new Vector4(k.alpha, 0f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f)).x;
            return c;
        }

        Vector4 Pick<T>(T[] keys, float t, Func<T, float> timeOf, Func<T, Vector4> valueOf, Vector4 none)
        {
            if (keys.Length == 0) return none;
            if (t <= timeOf(keys[0])) return valueOf(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                float t0 = timeOf(keys[i - 1]), t1 = timeOf(keys[i]);
                if (t > t1) continue;
                // Only Fixed is checked, so PerceptualBlend is blended linearly like Blend here,
                // unlike Unity, which blends it in perceptual space.
                if (mode == GradientMode.Fixed) return valueOf(keys[i]);
                float f = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
                return Vector4.Lerp(valueOf(keys[i - 1]), valueOf(keys[i]), f);
            }
            return valueOf(keys[keys.Length - 1]);
        }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        Keyframe[] _keys;

        public AnimationCurve() { _keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        public Keyframe[] keys { get => (Keyframe[])_keys.Clone(); set => _keys = value.OrderBy(k => k.time).ToArray(); }
        public int length => _keys.Length;
        public Keyframe this[int index] => _keys[index];

        public int AddKey(Keyframe key)
        {
            if (_keys.Any(k => k.time == key.time)) return -1;
            keys = _keys.Concat(new[] { key }).ToArray();
            return Array.FindIndex(_keys, k => k.time == key.time);
        }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            var last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
    }
}

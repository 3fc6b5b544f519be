// Stands in for the Unity engine: UnityEngine.Rendering (render-state enums, GraphicsSettings, Volume and
// VolumeProfile with their parameters) and URP (UnityEngine.Rendering.Universal: the pipeline asset with
// its renderer data list, camera data, post-processing components). Settings are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset _pipeline;
        static bool _made;
        // The game runs on URP: the default pipeline is a URP asset holding one forward renderer.
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // In Unity, a project with no pipeline set reads null here; this stub builds a URP
            // asset on the first read, and any set, even to null, stops that.
            get { if (!_made) { _made = true; _pipeline = Universal.UniversalRenderPipelineAsset.Create(new Universal.UniversalRendererData()); } return _pipeline; }
            set { _made = true; _pipeline = value; }
        }
        /// <summary>
        /// This stub always returns the default pipeline; in Unity, a pipeline set in
        /// QualitySettings.renderPipeline takes its place when there is one.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract void CopyFrom(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override void CopyFrom(VolumeParameter other) { if (other is VolumeParameter<T> p) { m_Value = p.m_Value; overrideState = p.overrideState; } }
        public static explicit operator T(VolumeParameter<T> p) => p.m_Value;
        public override string ToString() => $"{value} ({(overrideState ? "Override" : "Default")})";
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        // The parameters, found from the component's own fields.
        internal IEnumerable<VolumeParameter> parameters =>
            GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).Select(f => (VolumeParameter)f.GetValue(this));
        internal void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            // OfType also matches subclasses of T, whereas URP's VolumeProfile.TryGet matches only
            // components whose type is exactly T.
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile _profile;
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        // Asking for profile gives this volume its own copy of the shared one, as the engine does.
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        _profile.name = sharedProfile.name + " (Instance)";
                        foreach (var c in sharedProfile.components)
                        {
                            var n = _profile.Add(c.GetType());
                            n.active = c.active;
                            foreach (var (a, b) in n.parameters.Zip(c.parameters, (a, b) => (a, b))) a.CopyFrom(b);
                        }
                    }
                }
                return _profile;
            }
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthPrimingMode { Disabled = 0, Auto = 1, Forced = 2 }
    public enum RenderingMode { Forward = 0, ForwardPlus = 2, Deferred = 1 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum FilmGrainLookup { Thin1 = 0, Thin2 = 1, Medium1 = 2, Medium2 = 3, Medium3 = 4, Medium4 = 5, Medium5 = 6, Medium6 = 7, Large01 = 8, Large02 = 9, Custom = 10 }

    public abstract class ScriptableRendererData : ScriptableObject { }

    public sealed class UniversalRendererData : ScriptableRendererData
    {
        public DepthPrimingMode depthPrimingMode { get; set; } = DepthPrimingMode.Disabled;
        public RenderingMode renderingMode { get; set; } = RenderingMode.Forward;
    }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];
        int m_DefaultRendererIndex;

        public static UniversalRenderPipelineAsset Create(ScriptableRendererData rendererData = null)
        {
            var a = CreateInstance<UniversalRenderPipelineAsset>();
            a.name = "UniversalRenderPipelineAsset";
            a.m_RendererDataList = new[] { rendererData ?? CreateInstance<UniversalRendererData>() };
            return a;
        }
        public int msaaSampleCount { get; set; } = 1;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    /// <summary>
    /// URP's Bloom has more settings, such as clamp and a dirt texture; only these four exist in
    /// this stub.
    /// </summary>
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new VolumeParameter<FilmGrainLookup>(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}

// Stands in for the Unity engine: Camera, Light, RenderSettings, QualitySettings, Screen, ScreenCapture and
// Graphics. Settings are kept; there is no renderer, so rendering clears the target and draws nothing.
using System;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }

        // Every camera on an object, in the order they were added; kept by the attach and detach hooks.
        static readonly System.Collections.Generic.List<Camera> All = new System.Collections.Generic.List<Camera>();
        internal override void OnAttached() => All.Add(this);
        internal override void OnDetached() => All.Remove(this);
        static Camera[] Enabled() =>
            All.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.scene.isLoaded).ToArray();
        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main => Enabled().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Enabled();
        public static int allCamerasCount => Enabled().Length;

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; depthTextureMode = other.depthTextureMode;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // No scene is drawn: the target is cleared as the camera's clear flags say, and nothing else.
        public void Render()
        {
            if (targetTexture == null || clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing) return;
            targetTexture.Clear(backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // Unity applies a new resolution after the current frame, but this stub changes width
            // and height at once and raises sizes below 1 to 1.
            Screen.width = Math.Max(1, width); Screen.height = Math.Max(1, height); fullScreenMode = fullscreenMode;
        }
    }

    public static class ScreenCapture
    {
        // The screen shows nothing, so a capture is an opaque black picture of the screen's size.
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var t = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
            t.Fill(new Color32(0, 0, 0, 255));
            return t;
        }
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            var t = CaptureScreenshotAsTexture(superSize);
            // The file is written at once, while Unity writes the screenshot at the end of the
            // frame.
            File.WriteAllBytes(filename, t.EncodeToPNG());
            Object.DestroyImmediate(t);
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled by nearest pixel; the material draws nothing more.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination does nothing here, whereas Unity then blits to the screen.
            if (dest == null) return;
            if (source == null || source.w == 0 || source.h == 0) { dest.Clear(Color.clear); return; }
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
        }
    }
}

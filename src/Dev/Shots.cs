/*
 * Captures pictures for the dev tests into a shots folder under the BepInEx root. Screen(name,
 * stand, look) is a coroutine that warps the local character, aims its view and grabs the screen.
 * Take renders at once from a temporary camera copied from the main one into a render texture,
 * reads it back and frees everything in finally. Screen(name) only asks Unity to save the screen.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SakuraSanctuary.Dev;

public static class Shots
{
    public static IEnumerator Screen(string name, Vector3 stand, Vector3 look)
    {
        var me = Character.localCharacter;
        if (me == null) yield break;
        DevTools.WarpLocal(stand);
        yield return new WaitForSecondsRealtime(2.5f);
        var d = look - me.Head;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Yaw from atan2(x, z) is 0 when facing +z; pitch is elevation over horizontal distance,
        // so a point 3 m ahead and 3 m up gives 45.
        float pitch = Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        // The angle is written on 20 consecutive frames before capturing, so the view has frames
        // to take it up.
        for (int i = 0; i < 20; i++) { me.data.lookValues = new Vector2(yaw, pitch); yield return null; }
        // Unity's CaptureScreenshotAsTexture needs the frame finished rendering, hence waiting for
        // end of frame.
        yield return new WaitForEndOfFrame();
        var tex = ScreenCapture.CaptureScreenshotAsTexture();
        Directory.CreateDirectory(ShotFolder);
        File.WriteAllBytes(Path.Combine(ShotFolder, name + ".png"), tex.EncodeToPNG());
        Object.Destroy(tex);
        Plugin.Log.LogInfo($"Screen: {name}");
    }
    /// <summary>
    /// Reading Folder creates the directory; ShotFolder is only a path, which is why the writers
    /// call CreateDirectory.
    /// </summary>
    public static string Folder => Directory.CreateDirectory(Path.Combine(BepInEx.Paths.BepInExRootPath, "SakuraSanctuary")).FullName;
    public static string ShotFolder => Path.Combine(Folder, "shots");

    /// <summary>Renders a picture from a separate camera at <paramref name="eye"/> looking at <paramref name="target"/> and writes it as a PNG.</summary>
    public static string Take(string name, Vector3 eye, Vector3 target, int width = 1600, int height = 900, float fov = 60f, bool post = true,
        bool hide = false, bool traits = false, bool smallScreen = false, bool leaveLoose = false)
    {
        Directory.CreateDirectory(ShotFolder);
        var path = Path.Combine(ShotFolder, name + ".png");
        var go = new GameObject("SakuraShotCam");
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            var cam = go.AddComponent<Camera>();
            var main = Camera.main;
            if (main != null) cam.CopyFrom(main);
            // Disabled, the camera renders only on the explicit Render call below.
            cam.enabled = false;
            cam.transform.SetPositionAndRotation(eye,
                Quaternion.LookRotation((target - eye).sqrMagnitude > 1e-4f ? target - eye : Vector3.forward, Vector3.up));
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 8000f;
            var acd = cam.GetComponent<UniversalAdditionalCameraData>() ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            acd.renderPostProcessing = post;
            var mainAcd = main != null ? main.GetComponent<UniversalAdditionalCameraData>() : null;
            // With the trigger on the shot camera, post-processing volumes are chosen by the
            // shot's position, not the player's.
            if (mainAcd != null) { acd.volumeLayerMask = mainAcd.volumeLayerMask; acd.volumeTrigger = cam.transform; }
            acd.requiresDepthOption = CameraOverrideOption.On;
            acd.requiresColorOption = CameraOverrideOption.On;
            cam.depthTextureMode |= DepthTextureMode.Depth;
            rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            cam.targetTexture = rt;
            // hide: the local character's own renderers stay out of the picture.
            var hidden = hide && Character.localCharacter != null
                ? Character.localCharacter.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray() : new Renderer[0];
            // Only renderers that were on are collected, so ones already off stay off when they
            // are turned back on.
            foreach (var r in hidden) r.enabled = false;
            cam.Render();
            foreach (var r in hidden) r.enabled = true;
            // ReadPixels reads from RenderTexture.active, so it is swapped to rt and restored
            // afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Plugin.Log.LogInfo($"Shot: {path}");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Shot {name} failed: {e.Message}"); }
        finally
        {
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
            if (tex != null) Object.Destroy(tex);
            Object.Destroy(go);
        }
        // The path comes back even when the shot failed and no file was written.
        return path;
    }

    public static void Screen(string name)
    {
        Directory.CreateDirectory(ShotFolder);
        // Unity writes this file later in the frame, not during the call.
        ScreenCapture.CaptureScreenshot(Path.Combine(ShotFolder, name + ".png"));
    }
}

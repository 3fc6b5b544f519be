/*
 * Loads assets compiled into the plugin assembly as manifest resources, keyed by the prefixes
 * tex., icon. and snd. Textures and icons are decoded once and kept in one shared cache. Sounds
 * are parsed from WAV bytes into a new clip on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace SakuraSanctuary.Core;

public static class Embedded
{
    /// <summary>
    /// Icons are stored under an icon. prefix, so they cannot collide with textures of the same
    /// name.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

    public static byte[] Bytes(string logicalName)
    {
        using var s = typeof(Embedded).Assembly.GetManifestResourceStream(logicalName);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public static Texture2D Texture(string name, bool linear = false, TextureWrapMode wrap = TextureWrapMode.Clamp)
    {
        // Unity's null check also matches destroyed textures, so a texture destroyed elsewhere is
        // loaded again.
        if (Textures.TryGetValue(name, out var cached) && cached != null) return cached;
        var data = Bytes("tex." + name);
        if (data == null) { Plugin.Log.LogWarning("Missing embedded texture " + name); return null; }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "Sakura_" + name };
        ImageConversion.LoadImage(t, data, false);
        t.wrapMode = wrap;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        // A positive mip bias picks smaller mips sooner and softens detail, with foliage names
        // getting the lighter 0.4; this applies when Plugin.SoftTextures is null or true.
        if (Plugin.SoftTextures == null || Plugin.SoftTextures.Value)
            t.mipMapBias = name.Contains("blossom") || name.Contains("leaves") ? 0.4f : 0.8f;
        t.Compress(true);
        // Uploads the mips and then drops the CPU copy, so the texture is no longer readable.
        t.Apply(true, true);
        Textures[name] = t;
        return t;
    }

    public static Texture2D Icon(string name)
    {
        if (Textures.TryGetValue("icon." + name, out var cached) && cached != null) return cached;
        var data = Bytes("icon." + name);
        if (data == null) { Plugin.Log.LogWarning("Missing embedded icon " + name); return null; }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SakuraIcon_" + name };
        ImageConversion.LoadImage(t, data, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        // Icons stay readable and have no mips.
        t.Apply(false, false);
        Textures["icon." + name] = t;
        return t;
    }

    public static AudioClip Sound(string name)
    {
        var data = Bytes("snd." + name);
        if (data == null || data.Length < 44) return null;
        // Minimal RIFF/WAVE PCM16 reader; fmt chunk then data chunk.
        int pos = 12;
        int channels = 1, rate = 44100, bits = 16, dataStart = -1, dataLen = 0;
        // Walks the chunks from byte 12, past the RIFF header. The fmt fields sit at fixed offsets
        // into their chunk, and an odd chunk size is followed by a pad byte.
        while (pos + 8 <= data.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            int size = BitConverter.ToInt32(data, pos + 4);
            if (id == "fmt ") { channels = BitConverter.ToInt16(data, pos + 10); rate = BitConverter.ToInt32(data, pos + 12); bits = BitConverter.ToInt16(data, pos + 22); }
            else if (id == "data") { dataStart = pos + 8; dataLen = Math.Min(size, data.Length - dataStart); break; }
            pos += 8 + size + (size & 1);
        }
        // Without a fmt chunk, the defaults of one channel, 44100 Hz and 16 bits apply.
        if (dataStart < 0 || bits != 16 || channels < 1) { Plugin.Log.LogWarning("Unreadable embedded sound " + name); return null; }
        // Only the first channel of each frame is kept, giving a mono clip: 4000 stereo bytes give
        // 1000 frames, read every 4 bytes.
        int frames = dataLen / (2 * channels);
        var samples = new float[frames];
        // Dividing by 32768 maps each sample into -1..1.
        for (int i = 0; i < frames; i++) samples[i] = BitConverter.ToInt16(data, dataStart + i * 2 * channels) / 32768f;
        var clip = AudioClip.Create("sakura_rec_" + name, frames, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    public static IEnumerable<string> Names() => typeof(Embedded).Assembly.GetManifestResourceNames();
}

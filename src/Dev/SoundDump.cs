/*
 * Writes two tab-separated listings to the Shots folder after a short real-time delay: every
 * loaded AudioClip with its length, channel count and sample rate into sounds.txt, and every
 * SFX_Instance with its clip names into sfx.txt. Both lists are sorted by name and reported
 * through the driver's notes.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>Writes the names of the game's audio clips and SFX_Instance assets to text files.</summary>
    public static class SoundDump
    {
        public static IEnumerator Run(AutoDriver d)
        {
            yield return new WaitForSecondsRealtime(3f);
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, and
            // sorting by name keeps the file order stable between runs.
            var clips = Resources.FindObjectsOfTypeAll<AudioClip>().Where(c => c != null).OrderBy(c => c.name).ToList();
            var lines = clips.Select(c => $"{c.name}\t{c.length:F2}s\t{c.channels}ch\t{c.frequency}");
            string path = Path.Combine(Shots.Folder, "sounds.txt");
            // The folder is created before writing; File.WriteAllLines would fail if it were
            // missing.
            Directory.CreateDirectory(Shots.Folder);
            File.WriteAllLines(path, lines);
            d.Note($"sounddump: {clips.Count} clips -> {path}");

            var banks = Resources.FindObjectsOfTypeAll<SFX_Instance>().Where(s => s != null).OrderBy(s => s.name).ToList();
            File.WriteAllLines(Path.Combine(Shots.Folder, "sfx.txt"),
                banks.Select(s => s.name + "\t" + (s.clips != null ? string.Join(",", s.clips.Where(c => c != null).Select(c => c.name)) : "")));
            d.Note($"sounddump: {banks.Count} SFX_Instance assets");
        }
    }
}

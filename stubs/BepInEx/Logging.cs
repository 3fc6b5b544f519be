// Stand-in for BepInEx.Logging: a named log source writing "[Level  :Source] message" to the
// console and appending it to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console and file here; a BepInEx source only raises events for
        /// its listeners to write.
        /// </summary>
        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }
    }
}

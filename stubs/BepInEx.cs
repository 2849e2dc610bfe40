// Working replacement for BepInEx: the plug-in attribute, its config file and its log source.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// Version is dropped here; BepInEx's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigEntry<T> {
        public T Value { get; set; }
    }

    public class ConfigFile {
        readonly string path;

        public ConfigFile(string path) {
            this.path = path;
        }

        /// <summary>
        /// Unlike BepInEx, which loads the file once and rewrites it on save, this rereads it on
        /// every call and writes only a missing key with a one-line description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int sectionLine = lines.FindIndex(line => line.Trim() == "[" + section + "]");
            for (int i = sectionLine + 1; sectionLine >= 0 && i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++) {
                string[] parts = lines[i].Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim() == key) {
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(parts[1].Trim(), typeof(T)) };
                }
            }
            if (sectionLine < 0) {
                lines.AddRange(new[] { "[" + section + "]", "" });
                sectionLine = lines.Count - 2;
            }
            lines.InsertRange(sectionLine + 1, new[] { "# " + description, key + " = " + defaultValue });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

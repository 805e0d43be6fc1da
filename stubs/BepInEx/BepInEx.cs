/*
 * Stand-in for the BepInEx 5 loader: the plug-in attributes, BaseUnityPlugin with its Logger and
 * Config, the chainloader's plug-in table, the config file and Harmony's UnpatchSelf, which BepInEx
 * ships (through HarmonyX) and the plain Harmony package lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }

        public DependencyFlags Flags { get; private set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>
    /// Reads its GUID and name from the BepInPlugin attribute; Config is the file
    /// BepInEx/config/GUID.cfg under the current directory, the game folder.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without the BepInPlugin attribute gets its full type name as GUID here,
            // whereas BepInEx's BaseUnityPlugin constructor throws when that attribute is missing.
            string guid = metadata == null ? GetType().FullName : metadata.GUID;
            Logger = new Logging.ManualLogSource(metadata == null ? GetType().Name : metadata.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Path.Combine(Paths.GameRootPath, "BepInEx"), Path.Combine("config", guid + ".cfg")));
        }

        protected Logging.ManualLogSource Logger { get; private set; }

        public Configuration.ConfigFile Config { get; private set; }
    }

    public static class Paths
    {
        public static string GameRootPath
        {
            // This stub returns the current directory, whereas BepInEx takes GameRootPath from the
            // game executable's folder, so the two differ when the process starts elsewhere.
            get { return Directory.GetCurrentDirectory(); }
        }
    }

    /// <summary>
    /// HarmonyX's UnpatchSelf, as an extension: removes every patch made under this Harmony's id.
    /// </summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loaded plug-ins by GUID; the host example fills it.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        public void LogDebug(object data)
        {
            Log("Debug", data);
        }

        private void Log(string level, object data)
        {
            // Messages go straight to the console here, whereas BepInEx passes each one to its
            // registered log listeners.
            Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value only changes this object here, whereas in BepInEx the setter also saves
        /// the config file when SaveOnConfigSet is on, its default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Bind reads "Key = value" under "[Section]"; a missing key is written with its default and
    /// its description, as BepInEx does.
    /// </summary>
    public sealed class ConfigFile
    {
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            if (TryRead(section, key, out text))
            {
                try
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            string setting = "[" + section + "]" + Environment.NewLine + Environment.NewLine
                + "## " + description + Environment.NewLine
                + "# Setting type: " + typeof(T).Name + Environment.NewLine
                + "# Default value: " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture).ToLowerInvariant() + Environment.NewLine
                + key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture).ToLowerInvariant() + Environment.NewLine + Environment.NewLine;
            // Each missing key is appended as its own section block, whereas BepInEx rewrites the
            // whole file with one header per section.
            File.AppendAllText(ConfigFilePath, setting);
            return new ConfigEntry<T>(defaultValue);
        }

        private bool TryRead(string section, string key, out string value)
        {
            value = null;
            if (!File.Exists(ConfigFilePath)) return false;
            string current = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    current = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (current != section || line.StartsWith("#", StringComparison.Ordinal) || equals < 0) continue;
                if (line.Substring(0, equals).Trim() != key) continue;
                value = line.Substring(equals + 1).Trim();
                return true;
            }
            return false;
        }
    }
}

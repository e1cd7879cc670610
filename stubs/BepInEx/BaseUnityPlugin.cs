// Stand-in for BepInEx: the plug-in base class, its attributes and the config folder.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plugin class without BepInPlugin still works in this stub, with its names taken from its
    /// type. BepInEx itself throws InvalidOperationException when such a plugin is constructed.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        [NonSerialized] ManualLogSource _logger;
        [NonSerialized] ConfigFile _config;
        [NonSerialized] PluginInfo _info;

        // Built on first use, so they are ready inside Awake (which AddComponent calls).
        public PluginInfo Info => _info ??= new PluginInfo(MetadataHelper.GetMetadata(GetType()), this);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);

        public ConfigFile Config => _config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().FullName) + ".cfg"), true, Info.Metadata);
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
            => (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin), false);

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
    }

    public static class Paths
    {
        static string _configPath;

        // Stand-in setting: tests point it at a temporary folder. Defaults to BepInEx/config under
        // the current directory.
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }
}

// Stand-in for the BepInEx 6 IL2CPP loader: plug-in metadata, the chainloader that creates and
// loads plug-ins, their log sources, and HarmonyX's PatchAll(Type). The config files are in
// Config.cs. A working replacement, small: it loads the plug-in types that the host hands it.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin)
            => (BepInPlugin)Attribute.GetCustomAttribute(plugin.GetType(), typeof(BepInPlugin));
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the host may point it elsewhere before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>What the loader does for each plug-in it finds.</summary>
        public abstract TPlugin LoadPlugin(Type pluginType);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject _manager;

        protected BasePlugin()
        {
            // As the loader does: a log source named after the plug-in and a config file named after its GUID.
            var meta = MetadataHelper.GetMetadata(this);
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to the loader's own object, which lives as long as the game.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            return (T)(object)_manager.AddComponent(typeof(T));
        }
    }

    public class IL2CPPChainloader : Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public override BasePlugin LoadPlugin(Type pluginType)
        {
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
            var meta = MetadataHelper.GetMetadata(plugin);
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), handed on to Lib.Harmony's processing of the class's attributes.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

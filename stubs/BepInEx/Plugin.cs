// Stand-in for BepInEx's plug-in base, its attributes and the loader (Chainloader), and for the one
// HarmonyX member that Lib.Harmony lacks (UnpatchSelf).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.Loading ?? new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins as the real loader does: one GameObject holds them, each is added as a
    /// component (Awake), and Start follows on the first frame.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        internal static PluginInfo Loading;

        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));

        public static BaseUnityPlugin Load(Type type)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            Loading = info;
            try { return (BaseUnityPlugin)ManagerObject.AddComponent(type); }
            finally { Loading = null; }
        }

        /// <summary>Destroys every plug-in (OnDestroy) and forgets them, as quitting the game does.</summary>
        public static void Unload()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

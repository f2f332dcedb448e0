// Stand-in for BepInEx's loader: Paths, plug-in attributes, PluginInfo, BaseUnityPlugin, Chainloader and logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; private set; } = Path.Combine(BepInExRootPath, "plugins");
        internal static void SetRoot(string root)
        {
            root = Path.GetFullPath(root);
            // Both roots become the one given folder here, while in BepInEx BepInExRootPath is the
            // BepInEx folder inside the game root.
            GameRootPath = BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub takes no minimum version, unlike BepInEx's attribute, so a loaded dependency
        /// of any version satisfies it.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = new BepInIncompatibility[0];
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        internal static PluginInfo Of(Type t)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
            if (meta == null) return null;
            return new PluginInfo
            {
                Metadata = meta, Type = t, Location = t.Assembly.Location,
                Dependencies = t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Incompatibilities = t.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray()
            };
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = PluginInfo.Of(GetType()) ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + ": it has no BepInPlugin attribute.");
            if (Chainloader.PluginInfos.TryGetValue(Info.Metadata.GUID, out var known) && known.Type == GetType()) Info = known;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource s_log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// The plug-ins are the types handed in here; BepInEx instead finds them by scanning the
        /// assemblies in its plugins folder, which this stub only creates.
        /// </summary>
        public static void Start(string root, params Type[] pluginTypes)
        {
            Paths.SetRoot(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            var infos = new List<PluginInfo>();
            foreach (Type t in pluginTypes)
            {
                PluginInfo i = PluginInfo.Of(t);
                if (i == null) s_log.LogWarning($"Skipping type [{t.FullName}] as no metadata attribute is specified");
                else infos.Add(i);
            }
            s_log.LogInfo($"{infos.Count} plugin{(infos.Count == 1 ? "" : "s")} to load");
            foreach (PluginInfo info in Sorted(infos))
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid)) { s_log.LogWarning($"Skipping [{info}] because a plugin with the same GUID is already loaded"); continue; }
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0) { s_log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}"); continue; }
                var clash = info.Incompatibilities.Where(x => PluginInfos.ContainsKey(x.IncompatibilityGUID)).ToList();
                if (clash.Count > 0) { s_log.LogError($"Could not load [{info}] because it is incompatible with: {string.Join(", ", clash.Select(x => x.IncompatibilityGUID))}"); continue; }
                s_log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    s_log.LogError($"Error loading [{info}]: {(e is System.Reflection.TargetInvocationException te ? te.InnerException : e)}");
                }
            }
            s_log.LogMessage("Chainloader startup complete");
        }

        // Dependencies (hard or soft) among the given plug-ins load first; otherwise the given order is kept.
        static List<PluginInfo> Sorted(List<PluginInfo> infos)
        {
            var done = new List<PluginInfo>();
            var visiting = new HashSet<PluginInfo>();
            void Visit(PluginInfo i)
            {
                if (done.Contains(i) || !visiting.Add(i)) return;
                foreach (BepInDependency d in i.Dependencies)
                    foreach (PluginInfo dep in infos) if (dep.Metadata.GUID == d.DependencyGUID) Visit(dep);
                done.Add(i);
            }
            foreach (PluginInfo i in infos) Visit(i);
            return done;
        }

        public static void Stop()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public interface ILogSource : IDisposable { }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            // Each line goes straight to EngineLoop.Print rather than through BepInEx's log
            // listeners, and a level not named here, such as several flags at once, prints as
            // Info.
            string lv = level switch
            {
                LogLevel.Fatal => "Fatal", LogLevel.Error => "Error", LogLevel.Warning => "Warning", LogLevel.Message => "Message",
                LogLevel.Debug => "Debug", _ => "Info"
            };
            EngineLoop.Print($"[{lv,-7}:{SourceName,10}] {data}");
        }
        /// <summary>
        /// There is no LogFatal or LogDebug here, unlike BepInEx's ManualLogSource.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() { }
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is not added to a Sources list, as BepInEx's Logger does, and its Dispose
        /// does nothing.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

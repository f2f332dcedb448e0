namespace PeonsPeasants;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

internal static class PeonsSync
{
    /// <summary>
    /// IsLocked: only admins change the synced values. ModRequired false lets players without the
    /// mod join. The version is PeonsBuild.Version, as in Plugin.
    /// </summary>
    internal static readonly ServerSync.ConfigSync Instance =
        new ServerSync.ConfigSync(Plugin.Guid) {
            DisplayName = Plugin.Name, CurrentVersion = PeonsBuild.Version, ModRequired = false, IsLocked = true
        };

    // The entries that stay on the machine: what a client's town wears and
    // what a machine writes to its own log. Everything else is the server's.
    static readonly HashSet<string> LocalKeys = new HashSet<string> {
        PeonsConfig.NpcSection + "|Meshy Bodies", PeonsConfig.NpcSection + "|Body Turn", PeonsConfig.NpcSection + "|NPC Diagnostics",
        PeonsConfig.NpcSection + "|Write Hammer Tools", PeonsConfig.VendorSection + "|Vendor Diagnostics"
    };
    internal static bool IsLocal(ConfigDefinition d) { return LocalKeys.Contains(d.Section + "|" + d.Key); }

    /// <summary>
    /// Must run after every Bind: only entries already in cfg.Keys are synced, and one bound later
    /// stays on each machine.
    /// </summary>
    internal static void Init(ConfigFile cfg) {
        // AddConfigEntry is generic: each entry is added with the type it
        // was bound with.
        s_cfg = cfg;
        MethodInfo add = typeof(ServerSync.ConfigSync).GetMethod("AddConfigEntry");
        int n = 0, kept = 0;
        foreach (ConfigDefinition d in new List<ConfigDefinition>(cfg.Keys)) {
            if (IsLocal(d)) { kept++; continue; }
            ConfigEntryBase e = cfg[d];
            add.MakeGenericMethod(e.SettingType).Invoke(Instance, new object[] { e });
            n++;
        }
        Plugin.Log.LogInfo($"[sync] {n} settings are the server's (locked: admins only), {kept} stay on this machine");
        try {
            s_watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath),
                Path.GetFileName(cfg.ConfigFilePath)) {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, IncludeSubdirectories = false, EnableRaisingEvents = true
            };
            s_watcher.Changed += OnFile;
            s_watcher.Created += OnFile;
            s_watcher.Renamed += OnFile;
        } catch (Exception e) { Plugin.Log.LogWarning($"[sync] the cfg is not watched ({e.Message}): edits are read at the next start"); }
    }

    static ConfigFile s_cfg;
    static FileSystemWatcher s_watcher;
    static volatile bool s_changed;
    static DateTime s_changedAt;
    /// <summary>
    /// Runs on a watcher thread, so it only sets flags; Tick does the reload on the main thread.
    /// Each event moves s_changedAt forward, so a burst waits for its last write.
    /// </summary>
    static void OnFile(object sender, FileSystemEventArgs e) { s_changedAt = DateTime.UtcNow; s_changed = true; }

    // Held back half a second: a save can come in several writes, and a read
    // in the middle of them sees an empty or cut file.
    internal static void Tick() {
        // For example, writes at 0.0 s and 0.3 s are read at the first Tick from 0.8 s on.
        if (!s_changed || (DateTime.UtcNow - s_changedAt).TotalSeconds < 0.5) return;
        s_changed = false;
        // The flag is cleared first, so an event this returns on is dropped, not retried. Only the
        // side holding the true values reloads, so a client never reads its own file over the
        // server's values.
        if (s_cfg == null || !File.Exists(s_cfg.ConfigFilePath) || !Instance.IsSourceOfTruth) return;
        try {
            s_cfg.Reload();
            Plugin.Log.LogInfo("[sync] the cfg changed on disk and was read again"
                               + (ZNet.instance != null && ZNet.instance.IsServer() ? ": the players get the new values" : ""));
        } catch (Exception e) { Plugin.Log.LogWarning($"[sync] the cfg could not be read again: {e.Message}"); }
    }
}

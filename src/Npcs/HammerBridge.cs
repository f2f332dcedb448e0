using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using PeonsPeasants.Vendors;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The bridge to Infinity Hammer. With the mod installed it writes infinity_tools_peonspeasants.yaml
    /// with one tool per placeable role, listing what that role sells. The file is only rewritten while
    /// its first line is still our marker, so a hand edited copy is never touched. If Infinity Hammer has
    /// no default tool file yet, it is seeded first, so its own tools are not hidden by ours.
    /// </summary>
    internal static class HammerBridge
    {
        internal const string Guid = "infinity_hammer";
        /// <summary>
        /// This is looked up in the chainloader on every read, so it reflects the plugins loaded at
        /// the moment of the call.
        /// </summary>
        internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// The file sits directly in the BepInEx config folder, next to Infinity Hammer's own
        /// infinity_tools.yaml.
        /// </summary>
        internal static string ToolFilePath => Path.Combine(Paths.ConfigPath, HammerTools.FileName);

        /// While we hold the file (first line is our marker), it is rewritten whenever its content changes.
        internal static void EnsureToolFile()
        {
            // With Infinity Hammer absent or the option off, nothing is touched at all, including
            // its default file.
            if (!Installed || !PeonsConfig.WriteHammerTools.Value) { return; }
            try
            {
                // Seeding runs before our file is written. It catches its own errors, so a failure
                // there never stops our tool file from being written.
                EnsureInfinityHammerDefaultTools();
                string content = HammerTools.Build(RoleTools());
                string path = ToolFilePath;
                if (File.Exists(path))
                {
                    string onDisk = File.ReadAllText(path);
                    // Ordinal prefix test on the whole file, so the marker must be the very first
                    // characters. If HammerTools.Build ever stops starting its output with this
                    // marker, the next run treats our own file as hand edited and never rewrites
                    // it again.
                    if (!onDisk.StartsWith(HammerTools.ManagedMarker, StringComparison.Ordinal))
                    {
                        Plugin.Log.LogInfo("[place] infinity_tools_peonspeasants.yaml has been taken over by hand (no '# Managed by Peons & Peasants' first line): left alone");
                        return;
                    }
                    // Exact string match, line endings included. An unchanged file is not
                    // rewritten, so its timestamp only moves when the roles or their stock change.
                    if (onDisk == content) { return; }
                }
                // Reached when the file is absent, or when it still carries the marker and differs
                // from the new content.
                File.WriteAllText(path, content);
                Plugin.Log.LogInfo($"[place] wrote the Infinity Hammer townsfolk tools to {path}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[place] could not write the Infinity Hammer tool file (pp_here still places people): {e.Message}"); }
        }

        /// <summary>
        /// One tool per placeable role, with the role's icon and the names of its stock
        /// (the prefab name where a row has no display name).
        /// </summary>
        internal static List<RoleTool> RoleTools()
        {
            var tools = new List<RoleTool>();
            // When no vendor table is loaded, Placeable is handed null in place of the role keys.
            foreach (string role in RoleCatalog.Placeable(VendorTable.Current != null ? VendorTable.Current.roles.Keys : null))
            {
                List<VendorRow> stock = VendorTable.Stock(role);
                var t = new RoleTool { Role = role, Icon = RoleCatalog.Icon(role) };
                foreach (VendorRow row in stock)
                {
                    // Stock keeps the order VendorTable.Stock returns. For example, a row with
                    // name "" and prefab "X" is listed as "X".
                    t.Sells.Add(string.IsNullOrEmpty(row.name) ? row.prefab : row.name);
                }
                // A role with no stock still gets a tool, with an empty Sells list.
                tools.Add(t);
            }
            return tools;
        }

        /// <summary>
        /// When this install has no non-empty Infinity Hammer default tool file (neither in the config folder
        /// nor in its tools subfolder), get one written. If Infinity Hammer's ToolManager with a parameterless
        /// static CreateFile can be found, that is called; otherwise, or if that wrote nothing, a known copy of
        /// its default tools is written, into the tools subfolder when it exists.
        /// </summary>
        private static void EnsureInfinityHammerDefaultTools()
        {
            try
            {
                string defaultPath = Path.Combine(Paths.ConfigPath, "infinity_tools.yaml");
                string toolsSubdirPath = Path.Combine(Paths.ConfigPath, "tools", "infinity_tools.yaml");
                // A zero-length file counts as missing in either place. This is re-checked after
                // CreateFile, so success is judged by what is on disk, not by the call returning.
                bool HasDefault() => (File.Exists(defaultPath) && new FileInfo(defaultPath).Length > 0)
                    || (File.Exists(toolsSubdirPath) && new FileInfo(toolsSubdirPath).Length > 0);
                if (HasDefault()) { return; }

                // Preferred: have Infinity Hammer write its own default file.
                bool writtenByTheirCode = false;
                Type workerType = null;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // GetType can throw on some loaded assemblies. The catch keeps the scan going,
                    // and the first assembly that has either type name ends it.
                    try { workerType = asm.GetType("InfinityTools.ToolManager") ?? asm.GetType("InfinityHammer.ToolManager"); }
                    catch { workerType = null; }
                    if (workerType != null) { break; }
                }
                System.Reflection.MethodInfo create = workerType?.GetMethod("CreateFile", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // Only a parameterless CreateFile is invoked, and with a null target because it
                // was looked up as static. A CreateFile with any parameters falls through to the
                // bundled copy.
                if (create != null && create.GetParameters().Length == 0)
                {
                    // This runs Infinity Hammer's own code. The fallback below still runs if
                    // CreateFile returns without leaving a non-empty file.
                    create.Invoke(null, null);
                    writtenByTheirCode = HasDefault();
                    if (writtenByTheirCode) { Plugin.Log.LogInfo("[place] Infinity Hammer's own CreateFile made its default infinity_tools.yaml"); }
                }
                if (!writtenByTheirCode)
                {
                    // The tools subfolder is used only when that folder already exists. Otherwise
                    // the copy goes straight into the config folder, and CreateDirectory then has
                    // nothing to create.
                    string destPath = Directory.Exists(Path.GetDirectoryName(toolsSubdirPath)) ? toolsSubdirPath : defaultPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    // Reached only when both places are missing or empty, so at most an empty file
                    // is overwritten here, never a default that has content.
                    File.WriteAllText(destPath, HammerTools.DefaultInfinityHammerToolsYaml);
                    Plugin.Log.LogInfo("[place] wrote Infinity Hammer's default infinity_tools.yaml, so its own tools are not hidden by ours");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[place] could not check or seed the default infinity_tools.yaml: {e.Message}"); }
        }
    }
}

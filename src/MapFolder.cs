/*
 * Finds the folder that holds a given map file by checking candidate directories in a fixed order:
 * two directories read by reflection from static properties of a world-config store type, then the
 * directory named by the Directory key of a config file. Places rebuilds that ordered list on
 * every call, DirectoryFor picks the first entry that contains the file, FileFor turns it into a
 * full path, and Describe spells out the search order for messages. The type and property lookup
 * runs only once and is cached, but the property values are read afresh each time. Read failures
 * are logged as warnings and count as a missing folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace PeonsPeasants
{
    internal static class MapFolder
    {
        /// <summary>
        /// Walks Places in order and returns the first directory that contains fileName, with a
        /// label such as "name (dir)"; when none matches, label becomes "no map folder" and the
        /// result is null.
        /// </summary>
        internal static string DirectoryFor(string fileName, out string label)
        {
            foreach (var p in Places())
                if (File.Exists(Path.Combine(p.Dir, fileName)))
                {
                    label = $"{p.Label} ({p.Dir})";
                    return p.Dir;
                }
            label = "no map folder";
            return null;
        }

        internal static string DirectoryFor(string fileName) => DirectoryFor(fileName, out _);

        internal static string FileFor(string fileName)
        {
            string dir = DirectoryFor(fileName);
            // A null directory passes through as null instead of being combined into a path.
            return dir == null ? null : Path.Combine(dir, fileName);
        }

        internal static string Describe()
        {
            var shown = new List<string>();
            foreach (var p in Places()) shown.Add($"{p.Label} ({p.Dir})");
            // With all three folders present, the text reads "A (d1), then B (d2), then C (d3)",
            // which matches the order DirectoryFor searches in.
            return shown.Count > 0
                ? string.Join(", then ", shown)
                : "no map folder (neither Better Worlds nor Better Continents' Directory setting)";
        }

        internal sealed class Place
        {
            internal string Dir;
            internal string Label;
        }

        /// <summary>
        /// The order sets priority: a file found in both the world folder and the templates folder
        /// resolves to the world folder. An entry is added only when its lookup gives a non-null
        /// directory that exists.
        /// </summary>
        internal static List<Place> Places()
        {
            var list = new List<Place>();
            string bw = BetterWorldsWorldDirectory();
            if (bw != null) list.Add(new Place { Dir = bw, Label = "Better Worlds' world folder" });
            string bwT = BetterWorldsTemplatesDirectory();
            if (bwT != null) list.Add(new Place { Dir = bwT, Label = "Better Worlds' templates folder" });
            string bc = BetterContinentsDirectory();
            if (bc != null) list.Add(new Place { Dir = bc, Label = "Better Continents' map folder" });
            return list;
        }

        /// <summary>
        /// s_bwTried ensures the type lookup runs at most once, even when it fails, so a missing
        /// type is not searched for on every call; the cached properties can stay null.
        /// </summary>
        private static bool s_bwTried;
        private static PropertyInfo s_bwActive, s_bwGlobal;

        internal static string BetterContinentsDirectory()
        {
            try
            {
                string cfg = Path.Combine(Paths.ConfigPath, "BetterContinents.cfg");
                if (!File.Exists(cfg)) return null;
                foreach (string raw in File.ReadAllLines(cfg))
                {
                    string line = raw.Trim();
                    // The prefix test is only a quick filter. The next check requires the text
                    // before '=' to be exactly "Directory", so a key like "DirectoryX" is skipped.
                    if (!line.StartsWith("Directory", StringComparison.Ordinal)) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 0 || line.Substring(0, eq).Trim() != "Directory") continue;
                    string dir = line.Substring(eq + 1).Trim();
                    // The first exact Directory key ends the search: an empty value or a
                    // nonexistent directory returns null without looking at later lines.
                    return dir.Length > 0 && Directory.Exists(dir) ? dir : null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[maps] BetterContinents.cfg could not be read: {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Reads the cached property as a static property; active picks the world folder, otherwise
        /// the templates folder.
        /// </summary>
        private static string BetterWorldsProperty(bool active)
        {
            try
            {
                if (!s_bwTried)
                {
                    s_bwTried = true;
                    var t = AccessTools.TypeByName("BetterWorlds.Director.Core.WorldConfigStore");
                    if (t != null)
                    {
                        s_bwActive = AccessTools.Property(t, "ActiveWorldDir");
                        s_bwGlobal = AccessTools.Property(t, "GlobalDir");
                        if (s_bwActive == null || s_bwGlobal == null)
                            Plugin.Log?.LogWarning("[maps] Better Worlds' WorldConfigStore has no ActiveWorldDir/GlobalDir as 0.11.0 has them: its folders are not looked in");
                    }
                }
                // A missing property, a non-string or empty value, or a directory that doesn't
                // exist all yield null.
                return (active ? s_bwActive : s_bwGlobal)?.GetValue(null) is string d
                       && d.Length > 0 && Directory.Exists(d)
                    ? d : null;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(
                    $"[maps] Better Worlds' folders could not be read: {(e.InnerException ?? e).Message}");
                return null;
            }
        }

        internal static string BetterWorldsWorldDirectory() => BetterWorldsProperty(true);

        internal static string BetterWorldsTemplatesDirectory() => BetterWorldsProperty(false);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// Turns the argument list of a console command into something a test can read without Unity.
    /// Values are read from `key=value` arguments.
    /// </summary>
    internal static class PlaceArgs
    {
        /// <summary>
        /// Every argument after the command's own name, as key to value. Keys fold case. Later
        /// repeats of a key win, so a script's trailing argument is the one that is used.
        /// </summary>
        internal static Dictionary<string, string> KeyValues(string[] args)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (args == null) return d;
            // Index 0 is the command's own name.
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                int eq = a.IndexOf('=');
                // Only the first '=' splits, so a value may hold more. A leading '=' has no key
                // and falls through as a bare word; "k=" stores an empty value.
                if (eq > 0) { d[a.Substring(0, eq)] = a.Substring(eq + 1); continue; }
                // A word that is not `k=v` is kept under a key nothing else uses, so that it is
                // not lost in silence.
                if (a.Length > 0) d["#" + i.ToString(CultureInfo.InvariantCulture)] = a;
            }
            return d;
        }

        /// <summary>
        /// A finite number written in invariant culture; anything else is no statement.
        /// </summary>
        internal static bool TryFloat(Dictionary<string, string> kv, string key, out float value)
        {
            value = 0f;
            return kv != null && kv.TryGetValue(key, out string s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// "true", "yes", "female", "woman", "1", "f", "y" for true; "false", "no", "male", "man",
        /// "0", "m", "n" for false; anything else, or nothing at all, is no statement.
        /// </summary>
        internal static bool TryBool(Dictionary<string, string> kv, string key, out bool value)
        {
            value = false;
            if (kv == null || !kv.TryGetValue(key, out string s) || s == null) return false;
            // Trimmed and case-folded, so " F " counts as true.
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "female": case "woman": case "1": case "f": case "y":
                    value = true; return true;
                case "false": case "no": case "male": case "man": case "0": case "m": case "n":
                    value = false; return true;
                default:
                    return false;
            }
        }

        internal static string Get(Dictionary<string, string> kv, string key)
        {
            // Null both when the key is absent and when kv is null.
            return kv != null && kv.TryGetValue(key, out string v) ? v : null;
        }

        /// <summary>
        /// Trim, underscores to spaces, control and angle characters removed, and at most 32
        /// characters long.
        /// </summary>
        internal static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // An underscore lets a name typed as one word hold spaces.
            s = s.Replace('_', ' ').Trim();
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
            }
            // Trimmed again because removed characters can leave spaces at the ends: "< Bob >"
            // becomes "Bob".
            s = sb.ToString().Trim();
            // TrimEnd drops a space left exposed by the cut.
            return s.Length <= 32 ? s : s.Substring(0, 32).TrimEnd();
        }

        /// <summary>
        /// The roam word for what was typed: "stand" (also "still"), "pace" or "wander"; null for
        /// anything else.
        /// </summary>
        internal static string Roam(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "stand": case "still":         return "stand";
                case "pace":                        return "pace";
                case "wander":                      return "wander";
                default:                            return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace PeonsPeasants.Npcs
{
    // Which body asset a person wears: the plain one of their body key, or its alternate look.
    internal static class BodyChoice
    {
        // Every worn body there is an asset for.
        internal static readonly Dictionary<string, string> Assets = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "commoner_m", "commoner_m" }, { "commoner_f", "commoner_f" },
            { "apron_m", "apron_m" }, { "apron_f", "apron_f" },
            { "robe_m", "robe_m" }, { "robe_f", "robe_f" },
            { "hireling_m", "hireling_m" }, { "hireling_f", "hireling_f" },
            { "tool_m", "tool_m" }, { "tool_f", "tool_f" },
            { "noble_m", "noble_m" }, { "noble_f", "noble_f" },
            { "smith_m", "smith_m" }, { "smith_f", "smith_f" },
            { "crier_m", "crier_m" }, { "crier_f", "crier_f" }
        };

        // An alternate look of a body. About half of the people of that body wear it, picked by their id, so a settlement is never
        // all of either.
        internal static readonly Dictionary<string, string> Alternates = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "commoner_m", "commoner_m_b" }, { "commoner_f", "commoner_f_b" },
            { "apron_f", "apron_f_b" }, { "apron_m", "apron_m_b" }, { "robe_m", "robe_m_b" },
            { "hireling_m", "hireling_m_b" }
        };

        internal static bool Handles(string bodyKey) => bodyKey != null && Assets.ContainsKey(bodyKey);

        // Not string.GetHashCode: a fixed FNV-1a with a final mix, the same on every machine.
        internal static uint Hash(string id)
        {
            uint h = 2166136261u;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(id ?? ""))
            {
                h ^= b;
                h *= 16777619u;
            }
            h ^= h >> 16;
            h *= 0x85ebca6bu;
            h ^= h >> 13;
            h *= 0xc2b2ae35u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// The low bit of the hash picks the look, so the same id always wears the same one on
        /// every machine. A null or empty id never wears the alternate.
        /// </summary>
        internal static bool WearsAlternate(string npcId)
            => !string.IsNullOrEmpty(npcId) && (Hash(npcId) & 1) == 1;

        // What the body key is to wear, `has` allowing: the alternate for those who wear it (or when the plain asset is missing), else
        // the plain asset, else null when neither is installed or the key has no asset.
        internal static string Choose(string bodyKey, string npcId, Func<string, bool> has)
        {
            // Keys without an entry here get null. Keys without an alternate, as robe_f, always
            // get the plain asset.
            if (!Assets.TryGetValue(bodyKey ?? "", out string asset))
                return null;
            // A null `has` counts every asset as installed.
            bool plain = has == null || has(asset);
            if (Alternates.TryGetValue(bodyKey, out string alt) && (has == null || has(alt)))
            {
                // With the plain asset missing and the alternate installed, everyone of that key
                // wears the alternate.
                if (WearsAlternate(npcId) || !plain)
                    return alt;
            }
            return plain ? asset : null;
        }
    }
}

/*
 * Gives townsfolk a given name and works out which work loop a role shows and which body asset to
 * draw it from. A name comes from the male or female list, indexed by a hash of the id. WorkChoice
 * looks up the loop an asset carries, and lets a trade's own loop override it only when the asset
 * carries some loop. ClipAsset then picks an asset that carries the wanted loop, trying the
 * wearer's own sex first.
 */
using System;
using System.Collections.Generic;

namespace PeonsPeasants.Npcs;

/// The given names townsfolk go by, picked steadily from their id.
internal static class TownsfolkNames
{
    /// <summary>
    /// Names are picked by index, so reordering, adding or removing names changes the names already
    /// given.
    /// </summary>
    internal static readonly string[] Men =
        {"Arne","Asger","Aslak","Bjarne","Bodvar","Brand","Dagfinn","Eilif","Einar","Erling","Eskil","Eyvind",
         "Finnr","Frode","Geir","Gorm","Grim","Gunnar","Haakon","Halfdan","Hallvard","Harald","Helge","Hjalmar",
         "Ingvar","Ivar","Jarle","Kettil","Knut","Leif","Magnar","Njal","Odd","Olaf","Orm","Ragnar","Rolf","Sigurd",
         "Sindre","Snorri","Steinar","Svein","Thorald","Torstein","Trygve","Ulf","Vidar",
         "Alard","Bennet","Colin","Edric","Godwin","Hamon","Jocelin","Osric","Piers","Robin","Walter","Wat"};
    /// <summary>
    /// The two lists differ in length, and each is indexed modulo its own length.
    /// </summary>
    internal static readonly string[] Women =
        {"Aase","Alfhild","Astrid","Bergljot","Bodil","Dagny","Eir","Embla","Freydis","Frida","Gerd","Gro","Gudrun",
         "Gunhild","Halla","Helga","Hilde","Ingeborg","Ingrid","Jorunn","Kari","Liv","Magnhild","Ragna","Ragnhild",
         "Rannveig","Runa","Sigrid","Signy","Solveig","Svanhild","Thora","Thyra","Tove","Turid","Ulla","Unn","Vigdis",
         "Yrsa","Agnes","Alys","Beatrix","Edith","Elswith","Emma","Isolde","Joan","Mabel","Matilda","Maud","Rose","Sibyl"};

    internal static string For(string id, bool female)
    {
        var pool = female ? Women : Men;
        // A null id is hashed as the empty string, and the hash taken modulo the pool's length
        // keeps the index in range.
        return pool[BodyChoice.Hash(id ?? "") % (uint)pool.Length];
    }
}

/// Which work loop a trade shows, and which body asset carries it.
internal static class WorkChoice
{
    /// The loop an asset carries, if any.
    internal static string LoopOf(string asset)
        => asset != null && LoopOfAsset.TryGetValue(asset, out var l) ? l : null;

    /// The loop a role works in, where its asset carries a loop at all.
    internal static string LoopFor(string role, string asset)
        => LoopOf(asset) is string d ? (TradeLoops.TryGetValue(role ?? "", out var l) ? l : d) : null;

    /// <summary>
    /// An asset counts as female when its name ends in _f or contains _f_, so apron_f_b is female
    /// and apron_m_b is not.
    /// </summary>
    internal static bool IsFemale(string asset)
        => asset != null && (asset.EndsWith("_f", StringComparison.Ordinal) || asset.IndexOf("_f_", StringComparison.Ordinal) >= 0);

    /// The work loop each asset carries.
    internal static readonly Dictionary<string, string> LoopOfAsset =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"smith_m", "hammer"},
            {"smith_f", "hammer"},
            {"apron_m", "wipe"},
            {"apron_f", "wipe"},
            {"apron_m_b", "saw"},
            {"apron_f_b", "saw"},
            {"tool_m", "hoe"},
            {"tool_f", "fish"},
            {"commoner_m", "sweep"},
            {"commoner_f", "sweep"},
            {"commoner_m_b", "sweep"},
            {"commoner_f_b", "sweep"},
            {"crier_m", "cry_news"},
            {"crier_f", "cry_news"},
            {"hireling_m", "weapon_check"},
            {"hireling_f", "weapon_check"},
            {"hireling_m_b", "weapon_check"},
            {"noble_m", "swagger"},
            {"noble_f", "swagger"},
            {"robe_m", "read_book"},
            {"robe_f", "read_book"},
            {"robe_m_b", "write"},
        };

    /// The loop each trade works in.
    internal static readonly Dictionary<string, string> TradeLoops =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Carpenter","saw"},{"Shipwright","saw"},{"Bowyer","saw"},
            {"Blacksmith","hammer"},{"BlacksmithGuildmaster","hammer"},{"Weaponsmith","hammer"},{"Armorer","hammer"},
            {"Fisherman","fish"},{"Farmer","hoe"},
            {"Cook","wipe"},{"Butcher","wipe"},{"Waiter","wipe"},{"Barkeeper","wipe"},{"TavernKeeper","wipe"},
            {"AnimalTrainer","sweep"},{"HarborMaster","write"},{"Artist","write"},
        };

    /// The assets that carry each loop, male and female.
    internal static readonly Dictionary<string, KeyValuePair<string,string>> LoopSource =
        new Dictionary<string, KeyValuePair<string,string>>(StringComparer.Ordinal)
        {
            {"hammer", Pair("smith_m","smith_f")}, {"saw", Pair("apron_m_b","apron_f_b")},
            {"wipe", Pair("apron_m","apron_f")}, {"fish", Pair("tool_f","tool_f")}, {"hoe", Pair("tool_m","tool_m")},
            {"sweep", Pair("commoner_m","commoner_f")}, {"cry_news", Pair("crier_m","crier_f")},
            {"weapon_check", Pair("hireling_m","hireling_f")}, {"swagger", Pair("noble_m","noble_f")},
            {"read_book", Pair("robe_m","robe_f")}, {"write", Pair("robe_m_b","robe_m_b")},
        };

    static KeyValuePair<string,string> Pair(string m, string f)
        => new KeyValuePair<string,string>(m, f);

    /// The asset to draw a role's loop from: its own where it already carries that loop, else one of
    /// the loop's sources, its own sex first, where hasWork allows.
    internal static string ClipAsset(string role, string asset, Func<string, bool> hasWork)
    {
        // Example, a Carpenter in commoner_m: that asset carries sweep, but the trade asks for
        // saw. Saw's sources are apron_m_b and apron_f_b, and since the asset is male, apron_m_b
        // is tried first.
        var l = LoopFor(role, asset);
        // The asset stays as it is when it carries no loop, already carries the wanted loop, or
        // the loop has no listed source.
        if (l == null || l == LoopOf(asset) || !LoopSource.TryGetValue(l, out var pair)) return asset;
        var own = IsFemale(asset) ? pair.Value : pair.Key;
        var other = IsFemale(asset) ? pair.Key : pair.Value;
        // With no hasWork the own-sex source is used unchecked. Otherwise the other sex is tried
        // next, and the asset itself is the last resort.
        return hasWork == null || hasWork(own) ? own : hasWork(other) ? other : asset;
    }
}

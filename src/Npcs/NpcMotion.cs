using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The roam keys of a seeded NPC, written from its row: what NpcStroll.Learn reads back.
    /// </summary>
    internal static class NpcMotion
    {
        internal static void Write(ZDO z, NpcTable table, NpcDef d)
        {
            // The core of a town is its zone; outside it, a range unit is a country one.
            TownDef town = table != null ? table.Town(d.Town) : null;
            bool inCore = town != null && town.Contains(new Vector3(d.X, 0f, d.Z));
            RoamRules.FromRanges(d.Move, d.Home, d.Walk, inCore, out RoamKind kind, out float metres);
            // A placed person asks for its own range, and one placed to stand stands.
            if (d.RoamMetres > 0f) metres = d.RoamMetres;
            if (d.Still) kind = RoamKind.Stand;
            // The routes book's walkers walk its ways, where their post reaches them.
            RouteBook book = RouteBookStore.Current;
            if (!d.Still && book != null && book.Walkers.TryGetValue(d.Id, out RouteWalker w) && book.PostReaches(w, d.X, d.Z))
                kind = w.World ? RoamKind.World : RoamKind.Town;
            z.Set(NpcKeys.RoamRev, RoamRules.Revision);
            z.Set(NpcKeys.RoamKind, (int)kind);
            z.Set(NpcKeys.Roam, metres);
            z.Set(NpcKeys.RoamHome, z.GetPosition());
        }
    }
}

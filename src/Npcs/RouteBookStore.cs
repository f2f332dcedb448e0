using System;
using System.Collections.Generic;
using System.IO;

namespace PeonsPeasants.Npcs
{
    // The routes book of a world: the ways townsfolk walk, worked out in advance.
    //
    // peonspeasants-routes.json holds four lists. A NODE is a point of a town (its centre or another point) with where it is. An EDGE
    // is a way between two nodes, given as its points, and whether it is a road. An EXTRA is a generic townsperson the book could add.
    // A WALKER is a person who walks: a town wanderer, or a world walker who goes from town to town.
    //
    // The file is looked for in the world's own save folder first, then in a map folder, and a world uses it only if it was made for
    // the landmass and era of the world's NPC table. No routes book, or one for another world: no wanderers and no world walkers.
    internal static class RouteBookStore
    {
        internal const string FileName = "peonspeasants-routes.json";

        /// <summary>
        /// Cached book and the world name it was loaded for. A load that failed or was refused also
        /// leaves the name set, so it is not retried until the world name changes.
        /// </summary>
        private static RouteBook _current;
        private static string _world;
        private static bool _reported;

        // When set, used instead of the world's book.
        internal static RouteBook Override;

        internal static RouteBook Current
        {
            get
            {
                // Wins even when there is no NPC table or no world.
                if (Override != null)
                    return Override;

                var table = NpcTable.Current;
                if (table == null)
                {
                    // Forgetting the world here makes the book load again once a table appears.
                    _world = null;
                    _current = null;
                    return null;
                }

                var world = ZNet.World;
                if (world == null)
                    return null;
                if (_world != world.m_worldName)
                    Load(world, table);
                return _current;
            }
        }

        private static void Load(World world, NpcTable table)
        {
            // Set before anything can fail, so a broken file is read once per world, not on every
            // access.
            _world = world.m_worldName;
            _current = null;
            _reported = false;

            try
            {
                string path = Path.Combine(world.GetSaveDirectory(world.m_fileSource), FileName);
                // A file in the world's own folder always wins over one in a map folder.
                string file = File.Exists(path) ? path : MapFolder.FileFor(FileName);
                if (file == null)
                {
                    Report($"[routes] world \"{_world}\": no {FileName} in its folder or a map folder (looked in: {MapFolder.Describe()}): no town wanderers, no world walkers");
                    return;
                }

                var book = RouteBook.From(Read(File.ReadAllText(file)));
                // Exact, case-sensitive match. A missing landmass or era in the file reads as "",
                // which only matches a table with the same empty value.
                if (!string.Equals(book.Landmass, table.Landmass, StringComparison.Ordinal) ||
                    !string.Equals(book.Era, table.Era, StringComparison.Ordinal))
                {
                    Report($"[routes] {file} is for {book.Landmass}/{book.Era}, this world's NPC table is {table.Landmass}/{table.Era}: not used");
                    return;
                }

                // A walker that is neither in the table nor one of the book's extras is left out, and counted.
                int unknown = 0;
                var extraIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var extra in book.Extras)
                    extraIds.Add(extra.Id);
                // Walks a copy of the keys, because removing from the dictionary while enumerating
                // it throws.
                foreach (var id in new List<string>(book.Walkers.Keys))
                    if (!table.ById.ContainsKey(id) && !extraIds.Contains(id))
                    {
                        book.Walkers.Remove(id);
                        unknown++;
                    }

                _current = book;
                // Extras the book no longer lists leave the world.
                NpcSeeder.RemoveExtras(extraIds.Contains);
                int worldWalkers = 0;
                foreach (var w in book.Walkers.Values)
                    if (w.World) worldWalkers++;
                Report($"[routes] world \"{_world}\": {book.Nodes.Count} nodes, {book.Edges.Count} edges, {book.Walkers.Count - worldWalkers - book.Extras.Count} town wanderers and {worldWalkers} world walkers from {file}"
                    + (book.Extras.Count > 0 ? $" ({book.Extras.Count} generic townsfolk it could add)" : "")
                    + (unknown > 0 ? $" ({unknown} NPCs the table does not have, left out)" : ""));
            }
            catch (Exception e)
            {
                _current = null;
                // Logged as an error on every failed load, not through Report.
                Plugin.Log.LogError($"[routes] could not read the routes file of world \"{_world}\": {e.Message}");
            }
        }

        /// <summary>
        /// Only the first line after a Load is logged. Later calls for the same world are dropped.
        /// </summary>
        private static void Report(string line)
        {
            // Once per loaded world.
            if (_reported)
                return;
            _reported = true;
            Plugin.Log.LogInfo(line);
        }

        // Format 1. A file of any other format is refused.
        internal static RouteData Read(string json)
        {
            var root = NpcJson.Obj(NpcJson.Parse(json));
            // A missing "format" reads as 0 and is refused too.
            if (NpcJson.Int(root, "format", 0) != 1)
                throw new FormatException("the routes file is not format 1");

            var data = new RouteData { Landmass = NpcJson.Str(root, "landmass", ""), Era = NpcJson.Str(root, "era", "") };

            foreach (var nv in NpcJson.Arr(root.TryGetValue("nodes", out var no) ? no : null))
            {
                var n = NpcJson.Obj(nv);
                // Only kind "centre" marks a centre, so any other or missing kind is a plain town
                // point.
                data.Nodes.Add((NpcJson.Str(n, "id", ""), NpcJson.Str(n, "town", ""),
                    NpcJson.Str(n, "kind", "") == "centre",
                    (float)NpcJson.Num(n, "x", 0), (float)NpcJson.Num(n, "z", 0)));
            }

            foreach (var ev in NpcJson.Arr(root.TryGetValue("edges", out var eo) ? eo : null))
            {
                var e = NpcJson.Obj(ev);
                var pts = NpcJson.Arr(e.TryGetValue("pts", out var p) ? p : null);
                var xz = new float[pts.Count];
                for (int i = 0; i < xz.Length; i++)
                    xz[i] = pts[i] is double d ? (float)d : 0f;
                data.Edges.Add((NpcJson.Str(e, "a", ""), NpcJson.Str(e, "b", ""),
                    NpcJson.Str(e, "kind", "") == "road", xz));
            }

            foreach (var xv in NpcJson.Arr(root.TryGetValue("extras", out var xo) ? xo : null))
            {
                var x = NpcJson.Obj(xv);
                data.Extras.Add(new RouteExtra
                {
                    Id = NpcJson.Str(x, "id", ""), Town = NpcJson.Str(x, "town", ""),
                    Name = NpcJson.Str(x, "name", ""), Female = NpcJson.Bool(x, "female", false),
                    X = (float)NpcJson.Num(x, "x", 0), Z = (float)NpcJson.Num(x, "z", 0)
                });
            }

            foreach (var wv in NpcJson.Arr(root.TryGetValue("walkers", out var wo) ? wo : null))
            {
                var w = NpcJson.Obj(wv);
                data.Walkers.Add(new RouteWalker
                {
                    Id = NpcJson.Str(w, "id", ""), Town = NpcJson.Str(w, "town", ""),
                    Role = NpcJson.Str(w, "role", ""),
                    World = NpcJson.Str(w, "kind", "") == "world", Piece = NpcJson.Int(w, "piece", 0)
                });
            }

            return data;
        }
    }
}

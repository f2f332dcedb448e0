/*
 * Keeps the hand-placed townsfolk for the current world in a JSON file beside the world save and
 * applies the server's requests to that list. Load reads the file and puts each entry into the
 * NpcTable through ToDef. Place, Set and Remove change the in-memory list and save it through a
 * temporary file; only after a successful save do they update the table and the spawned objects
 * through NpcSeeder, and on a failed save the list is put back. _file, _path and _table are shared
 * state set by Load. RemoveAt and EditAt pick the placed person nearest a point, and List sorts
 * them by distance or id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PeonsPeasants.Vendors;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// The people an admin placed by hand: peonspeasants-placed.json in the world's save folder.
    internal static class PlacedPeople
    {
        internal const string FileName = "peonspeasants-placed.json";

        /// <summary>
        /// Null after a failed read; Writable checks this, so every change is refused for the rest
        /// of the session.
        /// </summary>
        private static PlacedFile _file;
        private static string _path;
        /// <summary>
        /// The table Load filled. All compares it by reference with NpcTable.Current, so a list
        /// loaded for an earlier table is not shown once another table is current.
        /// </summary>
        private static NpcTable _table;

        internal static IReadOnlyList<PlacedPerson> All => NpcTable.Current != null && _file != null && ReferenceEquals(NpcTable.Current, _table)
            ? (IReadOnlyList<PlacedPerson>)_file.People
            : Array.Empty<PlacedPerson>();

        /// A file that will not read is left exactly as it is, and placing is off for the session.
        internal static void Load(string worldDir, NpcTable table)
        {
            // Set before reading, so All can match the current table even when the file is
            // missing.
            _table = table;
            _path = Path.Combine(worldDir, FileName);
            // A missing file leaves this empty and writable; only an exception while reading turns
            // placing off.
            _file = new PlacedFile();
            try
            {
                if (File.Exists(_path))
                    _file = PlacedFile.Parse(File.ReadAllText(_path));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[place] {_path} could not be read ({e.Message}): placing is off for this session, and the file is left as it is");
                _file = null;
                return;
            }
            // Loaded people go into the same table as the world's file NPCs, as NpcDefs.
            foreach (var p in _file.People)
                table.Put(ToDef(p, table));
            if (_file.People.Count > 0)
                Plugin.Log.LogInfo($"[place] {_file.People.Count} people placed by hand, from {_path}");
        }

        private static bool Writable => _file != null && _path != null;

        /// <summary>
        /// The file is written to a .tmp beside it and then swapped in with File.Replace, or moved
        /// into place if no file exists yet. Exceptions are not caught here; TrySave reports them.
        /// </summary>
        private static void Save()
        {
            string tmp = _path + ".tmp";
            // Creates the world folder if it does not exist yet, so the first save in a new world
            // does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(tmp, _file.ToJson());
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }

        /// A placed person as an NpcDef, the record the seeder reads.
        internal static NpcDef ToDef(PlacedPerson p, NpcTable table)
        {
            RoleSpec spec = RoleCatalog.Spec(p.Role);
            // A stored roam that is missing or not recognised falls back to the role's default.
            string roam = PlaceArgs.Roam(p.Roam) ?? RoleCatalog.DefaultRoam(p.Role);
            // Roam maps as follows: "wander" gives Move wander over 30 m; "pace" gives Move stand,
            // not Still, within 6 m; "stand" gives Move stand and Still. A stored body is used
            // only if BodyChoice handles it, otherwise the role default. AbsoluteY keeps the saved
            // Y as the height.
            return new NpcDef
            {
                Id = p.Id,
                Role = p.Role,
                Town = p.Town ?? "",
                Name = p.Name,
                Title = RoleCatalog.Title(p.Role, p.Female),
                Family = spec.Family,
                Kit = spec.Kit,
                Body = BodyChoice.Handles(p.Body) ? p.Body : RoleCatalog.BodyKey(p.Role, p.Female),
                Female = p.Female,
                Move = roam == "wander" ? "wander" : "stand",
                Ground = "floor",
                Placed = true,
                AbsoluteY = true,
                Still = roam == "stand",
                RoamMetres = roam == "wander" ? 30f : 6f,
                X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw,
            };
        }

        /// <summary>
        /// The same placeable list pp_roles prints, so a role the server accepts is one the list
        /// shows.
        /// </summary>
        internal static List<string> PlaceableRoles() => RoleCatalog.Placeable(VendorTable.Current?.roles.Keys);

        // ---------------------------------------------------------------- the commands

        /// `role=` or the first word is the role.
        internal static string Place(Dictionary<string, string> kv, out bool ok)
        {
            ok = false;
            NpcTable table = NpcTable.Current;
            if (table == null) return "No world is running here.";
            if (!Writable) return $"{FileName} could not be read this session, so nobody can be placed (see the server's log).";

            // role= wins over the first word, matching what pp_here sends.
            string want = PlaceArgs.Get(kv, "role") ?? PlaceArgs.Get(kv, "#1");
            // Null when the wanted role matches none of the placeable roles, including when no
            // role was given.
            string role = RoleCatalog.Find(want, PlaceableRoles());
            if (role == null)
                return $"Unknown role '{want}'. pp_roles lists them.";
            if (!PlaceArgs.TryFloat(kv, "x", out float x) || !PlaceArgs.TryFloat(kv, "z", out float z))
                return "Needs x= and z= (the hammer tool fills them in).";
            // No height: just above the ground. A known height (y=) is used as it is.
            float y = PlaceArgs.TryFloat(kv, "y", out float wantedY) ? wantedY : NpcSeeder.GroundHeightAt(x, z) + 0.05f;
            // Facing defaults to 0 when no a= is given, as with hammer tool placement.
            float facing = PlaceArgs.TryFloat(kv, "a", out float wantedA) ? wantedA : 0f;

            // The id is taken first because the default sex and default name are derived from it.
            string id = _file.NewId();
            // female= is used only if it parses; otherwise the sex follows from the id.
            bool female = PlaceArgs.TryBool(kv, "female", out bool wantedFemale) ? wantedFemale : RoleCatalog.FemaleFor(id);

            // The body always starts as the role's default for that sex. The town is the one
            // containing x,z, or empty when there is none.
            var p = new PlacedPerson
            {
                Id = id,
                Role = role,
                Female = female,
                Name = PlaceArgs.CleanName(PlaceArgs.Get(kv, "name")) is string nn && nn.Length > 0 ? nn : TownsfolkNames.For(id, female),
                Body = RoleCatalog.BodyKey(role, female),
                Roam = PlaceArgs.Roam(PlaceArgs.Get(kv, "roam")) ?? RoleCatalog.DefaultRoam(role),
                Town = table.TownAt(new Vector3(x, 0, z))?.Id ?? "",
                X = x, Y = y, Z = z, Yaw = facing,
            };
            _file.People.Add(p);
            // Saved before the table or the world is touched, so a failed save leaves nothing else
            // to roll back.
            if (!TrySave(out string why))
            {
                _file.People.Remove(p); // what is in memory stays what is on disk
                return why;
            }
            NpcDef def = ToDef(p, table);
            table.Put(def);
            // Spawn returns an empty string or a short suffix explaining why nobody appeared yet;
            // it is appended to the reply.
            string seeded = Spawn(table, def);
            ok = true;
            return $"Placed {p.Id}: {p.DisplayName} ({role}{(p.Town.Length > 0 ? ", " + p.Town : "")}, {p.Roam})" + seeded + ".";
        }

        /// The Peon remove tool's server half: the first use names the person nearest the spot and
        /// sends their id back; a use that confirms that id removes them.
        internal static string RemoveAt(Dictionary<string, string> kv, out bool ok, out string armed)
        {
            ok = false;
            armed = "";
            if (NpcTable.Current == null) return "No world is running here.";
            if (!PlaceArgs.TryFloat(kv, "x", out float x) || !PlaceArgs.TryFloat(kv, "z", out float z))
                return "Needs x= and z= (the hammer tool fills them in).";
            // Only hand-placed people within PlacedPick.Reach of the point are considered; null
            // when none are.
            PlacedPerson near = PlacedPick.Nearest(All, x, z, PlacedPick.Reach);
            if (near == null)
                return $"Nobody placed by hand within {PlacedPick.Reach:0} m of ({F(x)}, {F(z)}).";
            // The ordinal comparison means confirm must equal the id of whoever is nearest now. A
            // second use near someone else arms that person instead of removing the first.
            if (!string.Equals(PlaceArgs.Get(kv, "confirm"), near.Id, StringComparison.Ordinal))
            {
                armed = near.Id;
                return $"Place again on {near.DisplayName} ({near.Id}) within {PlacedPick.ConfirmSeconds:0} s to REMOVE them.";
            }
            // Removal goes through Remove, so its file-read check and its save rollback apply here
            // too.
            return Remove(near.Id, out ok);
        }

        internal static string Remove(string id, out bool ok)
        {
            ok = false;
            NpcTable table = NpcTable.Current;
            if (table == null) return "No world is running here.";
            if (!Writable) return $"{FileName} could not be read this session, so nobody can be removed (see the server's log).";
            // Only the placed file is searched; the table lookup below only changes the message.
            PlacedPerson p = _file.Find(id);
            if (p == null)
            {
                // The ?? "" keeps a missing id from passing null to ContainsKey.
                if (table.ById.ContainsKey(id ?? ""))
                    return $"{id} comes from the world's NPC file: only people placed by hand can be removed.";
                return $"Nobody placed by hand is called {id}.";
            }
            _file.People.Remove(p);
            if (!TrySave(out string why))
            {
                _file.People.Add(p); // still here; DestroyById removed no ZDO, so the world is unchanged
                return why;
            }
            // Only after the save succeeds are the table entry and any spawned objects removed. A
            // count of 0 means they had not been spawned yet.
            table.Remove(p.Id);
            int destroyed = NpcSeeder.DestroyById(p.Id);
            ok = true;
            return $"Removed {p.Id}: {p.DisplayName}{(destroyed > 0 ? "." : " (not seeded yet).")}";
        }

        /// The Peon edit tool's server half: the person nearest the spot, and how to change them.
        internal static string EditAt(Dictionary<string, string> kv, out bool ok)
        {
            ok = false;
            if (NpcTable.Current == null) return "No world is running here.";
            if (!PlaceArgs.TryFloat(kv, "x", out float x) || !PlaceArgs.TryFloat(kv, "z", out float z))
                return "Needs x= and z= (the hammer tool fills them in).";
            // Same search as RemoveAt, but nothing is armed and nothing changes.
            PlacedPerson p = PlacedPick.Nearest(All, x, z, PlacedPick.Reach);
            if (p == null)
                return $"Nobody placed by hand within {PlacedPick.Reach:0} m of ({F(x)}, {F(z)}).";
            ok = true;
            // ok is true here, yet RPC_Ask still leaves this read out of the log.
            return Describe(p) + "\nChange with: pp_set " + p.Id + " name=<name> role=<role> female=0/1 body=<body> roam=stand|pace|wander";
        }

        internal static string Set(Dictionary<string, string> kv, out bool ok)
        {
            ok = false;
            NpcTable table = NpcTable.Current;
            if (table == null) return "No world is running here.";
            if (!Writable) return $"{FileName} could not be read this session, so nobody can be changed (see the server's log).";

            // id= wins over the first word.
            string id = PlaceArgs.Get(kv, "id") ?? PlaceArgs.Get(kv, "#1");
            PlacedPerson p = _file.Find(id);
            if (p == null)
            {
                if (table.ById.ContainsKey(id ?? ""))
                    return $"{id} comes from the world's NPC file: only people placed by hand can be changed.";
                return $"Nobody placed by hand is called {id}.";
            }
            // Everything set, or nothing: a bad word changes nothing, and no bit is left behind for
            // the next save to write down.
            var was = new PlacedPerson
            {
                Id = p.Id, Role = p.Role, Name = p.Name, Female = p.Female, Body = p.Body,
                Roam = p.Roam, Town = p.Town, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw,
            };
            // A body that is the role's default follows the role and sex
            bool ownBody = p.Body == RoleCatalog.BodyKey(p.Role, p.Female);
            // Names of the changed fields, used for the reply; it stays empty when no known key
            // was given.
            var set = new List<string>();

            // Undo puts the snapshot object back in p's slot in the list. p itself keeps its
            // partial changes but is no longer in the list, so later lookups find the snapshot.
            string Undo(string message)
            {
                _file.People[_file.People.IndexOf(p)] = was;
                return message;
            }

            if (PlaceArgs.Get(kv, "role") is string want)
            {
                string role = RoleCatalog.Find(want, PlaceableRoles());
                // Role is the first field changed, so there is nothing to restore yet and Undo is
                // not needed.
                if (role == null) return $"Unknown role '{want}'. pp_roles lists them.";
                p.Role = role;
                set.Add("role");
            }
            if (kv.ContainsKey("female"))
            {
                if (!PlaceArgs.TryBool(kv, "female", out bool f)) return Undo("female= takes 0 or 1.");
                p.Female = f;
                set.Add("sex");
            }
            // A name that cleans to empty gets the id-based default for the possibly new sex.
            if (PlaceArgs.Get(kv, "name") is string n)
            {
                n = PlaceArgs.CleanName(n);
                p.Name = n.Length > 0 ? n : TownsfolkNames.For(p.Id, p.Female);
                set.Add("name");
            }
            // Without body=, a body that was the old role-and-sex default is recomputed. For
            // example, switching female=1 moves a default male body to the female default, while a
            // hand-picked body stays.
            if (PlaceArgs.Get(kv, "body") is string body)
            {
                if (!BodyChoice.Handles(body))
                    return Undo($"Unknown body '{body}'. Bodies: {string.Join(", ", BodyChoice.Assets.Keys.OrderBy(k => k, StringComparer.Ordinal))}.");
                p.Body = body;
                set.Add("body");
            }
            else if (ownBody)
                p.Body = RoleCatalog.BodyKey(p.Role, p.Female);
            if (PlaceArgs.Get(kv, "roam") is string roam)
            {
                string r = PlaceArgs.Roam(roam);
                if (r == null) return Undo("roam= takes stand, pace or wander.");
                p.Roam = r;
                set.Add("roam");
            }
            // Returns before saving, so the file is not rewritten.
            if (set.Count == 0)
                return $"Nothing to change: pp_set {p.Id} name=<name> role=<role> female=0/1 body=<body> roam=stand|pace|wander";

            // A failed save restores the snapshot the same way Undo does.
            if (!TrySave(out string why))
            {
                int i = _file.People.IndexOf(p);
                _file.People[i] = was;
                return why;
            }
            // The spawned person is destroyed first so they come back with the new role, body and
            // roam. In ground not yet generated, Spawn only reports when they will appear.
            NpcSeeder.DestroyById(p.Id);
            NpcDef def = ToDef(p, table);
            table.Put(def);
            string seeded = Spawn(table, def);
            ok = true;
            return $"Changed {string.Join(", ", set)}: {Describe(p)}" + seeded;
        }

        internal static string List(Dictionary<string, string> kv, out bool ok)
        {
            // Listing always counts as success, even when the list is empty.
            ok = true;
            IReadOnlyList<PlacedPerson> all = All;
            if (all.Count == 0) return "Nobody has been placed by hand in this world.";
            // With no x the request was typed by hand without a local player, or with "all".
            bool everyone = string.Equals(PlaceArgs.Get(kv, "#1"), "all", StringComparison.OrdinalIgnoreCase)
                            || !kv.ContainsKey("x"); // a hand-typed command rather than the client's spot
            // Radius defaults to 50 m. x and z fall back to 0 when missing, which only happens
            // when everyone is listed and distance is not used.
            float radius = PlaceArgs.TryFloat(kv, "r", out float r) ? r : 50f;
            PlaceArgs.TryFloat(kv, "x", out float x);
            PlaceArgs.TryFloat(kv, "z", out float z);
            var rows = all
                .Select(p =>
                {
                    // Distance in the ground plane only; height is ignored.
                    float d = Mathf.Sqrt((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z));
                    return (p, d);
                })
                .Where(t => everyone || t.d <= radius)
                .OrderBy(t => everyone ? 0f : t.d)
                .ThenBy(t => t.p.Id, StringComparer.Ordinal)
                .ToList();
            var lines = new List<string>
            {
                everyone
                    ? $"{rows.Count} placed by hand in this world:"
                    : $"{rows.Count} of {all.Count} placed by hand within {radius:0} m:",
            };
            // At most 60 rows are shown; 75 matches give 60 lines and "... and 15 more".
            foreach ((PlacedPerson p, float d) in rows.Take(60))
                lines.Add($"  {p.Id,-12} {p.DisplayName,-36} {p.Role,-20} {p.Roam,-7}"
                          + (everyone ? $" at ({F(p.X)}, {F(p.Z)})" : $" {d,6:0.0} m"));
            if (rows.Count > 60) lines.Add($"  ... and {rows.Count - 60} more");
            return string.Join("\n", lines);
        }

        // ---------------------------------------------------------------- after a placed man changes

        private static bool TrySave(out string why)
        {
            // Any save exception becomes the reply text. The log names the full path, while the
            // reply names only the file.
            why = null;
            try
            {
                Save();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[place] could not save {_path}: {e.Message}");
                why = $"The server could not save {FileName}: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string on success or when the game systems are not up, otherwise a
        /// suffix for the reply. A failure to seed does not undo the save.
        /// </summary>
        private static string Spawn(NpcTable table, NpcDef d)
        {
            try
            {
                if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
                    return "";
                // The zone comes from X and Z through NpcTable.ZoneOf; only a generated zone is
                // seeded now.
                var zone = new Vector2s(NpcTable.ZoneOf(d.X), NpcTable.ZoneOf(d.Z));
                if (!ZoneSystem.instance.IsZoneGenerated(zone))
                    return " (they appear when that ground is first visited)";
                if (NpcSeeder.CreateStander(table, d) == null)
                    return " (but could not be seeded: see the server's log)";
                return "";
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[place] seeding {d.Id}: {e}");
                return " (but could not be seeded: see the server's log)";
            }
        }

        /// <summary>
        /// A one-line summary; the town part is left out when the person has none.
        /// </summary>
        private static string Describe(PlacedPerson p)
            => $"{p.Id}: {p.DisplayName} - role {p.Role}, {(p.Female ? "female" : "male")}, body {p.Body}, roam {p.Roam}"
               + (string.IsNullOrEmpty(p.Town) ? "" : $", town {p.Town}") + $", at ({F(p.X)}, {F(p.Y)}, {F(p.Z)}) facing {F(p.Yaw)}";

        /// <summary>
        /// At most one decimal, culture-invariant: 12.34 gives "12.3" and 5.0 gives "5".
        /// </summary>
        private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

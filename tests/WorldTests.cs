/*
 * Drives the loaded plug-in through typed console lines and direct static calls. It checks how the
 * world's NPC file is seeded zone by zone, how a new world takes its file from a map folder, the
 * debug and placing commands, edits to hand-placed people, role naming, and the tool YAML written
 * for the hammer. NpcSeeder.AllZdos is the common measure: tests count or search its objects by
 * the town and id keys. Worlds are started from TestWorld's example files unless a test builds its
 * own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeonsPeasants.Npcs;
using Xunit;

namespace PeonsPeasants.Tests
{
    // J3, J6, J7, J8 through the loaded plug-in, and the rules of seeding, placing and the hammer tools.
    public class WorldTests
    {
        /// <summary>
        /// Counts seeded objects whose town string matches. An object without the key reads as ""
        /// and never counts.
        /// </summary>
        private static int Seeded(string town) => NpcSeeder.AllZdos().Count(z => z.GetString(NpcKeys.Town, "") == town);

        [Fact]
        public void NpcFileIsSeededAsThePlayerNearsItsZones()
        {
            // The player starts by ashby, so its 3 NPCs are seeded at once while brimholt, 280 m
            // west, gets none.
            using var w = new TestWorld(TestWorld.Npcs).Start();
            Assert.Equal(3, Seeded("ashby"));
            Assert.Equal(0, Seeded("brimholt"));
            // Going to -200, 40 brings brimholt's zone near. Only 2 of its 3 NPCs appear, because
            // brimholt.pier's post at 300, 0 lies in another zone.
            w.Do("goto -200 40");
            Assert.Equal(2, Seeded("brimholt"));
            // At 250, 0 the pier's zone is reached, but its post is reported as under water and
            // not made. That leaves 3 male bodies (smith, crier, merchant) and 2 female ones
            // (baker, tanner).
            string said = w.Do("goto 250 0", "pp_npc status");
            Assert.Contains("brimholt.pier would stand under water", said);
            Assert.Contains("NPC objects in the world: 3 PeonsPeasants_Stander, 2 PeonsPeasants_StanderFemale", said);
        }

        [Fact]
        public void NewWorldTakesTheMapFoldersFileAndSeedingCanBeSwitchedOff()
        {
            // This world is built but not started yet, so it can still be new when the map
            // folder's file appears.
            using var w = new TestWorld();
            // A world saved before its NPC file came.
            using var old = new TestWorld(root: w.Root);
            // The second world shares the root. It is started and quit now, so its save predates
            // any NPC file, and the start also makes the config folder that the next writes need.
            old.Start().Host.Quit();
            string map = Path.Combine(w.Root, "map");
            Directory.CreateDirectory(map);
            File.WriteAllText(Path.Combine(map, NpcTable.FileName), TestWorld.Npcs);
            // The BetterContinents cfg points Directory at the map folder, and that is where the
            // new world's NPC file is copied from.
            File.WriteAllText(Path.Combine(w.Root, "config", "BetterContinents.cfg"), "[General]\nDirectoryName = x\nDirectory = " + map + "\n");
            // This replaces the plug-in's cfg before the start, so seeding is off from the first
            // frame.
            File.WriteAllText(w.Cfg, "[1 NPCs]\nSeed Town NPCs = false\n");
            w.Start();
            Assert.Contains("table: 6 NPCs in 2 towns", w.Do("pp_npc status"));
            Assert.Contains("is new: NPC file copied from", w.Log.ToString());
            Assert.True(File.Exists(Path.Combine(w.Dir, NpcTable.FileName)));
            // The table is loaded with 6 NPCs, yet nothing is seeded.
            Assert.Empty(NpcSeeder.AllZdos());

            // The older world is reopened and is not new, so it takes no file and reports an empty
            // table.
            old.Start();
            Assert.Contains("table: 0 NPCs in 0 towns", old.Do("pp_npc status"));
            Assert.Contains("was made before its NPC file", old.Log.ToString());
        }

        [Fact]
        public void SeedingSkipsIdsAlreadyInTheWorld()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            NpcTable table = NpcTable.Current;
            int before = NpcSeeder.AllZdos().Count;
            // A zone laid again gets no second copy of its NPCs.
            NpcSeeder.SeedZone(0, 0);
            Assert.Equal(before, NpcSeeder.AllZdos().Count);
            // A post measured from the water level is not on bare terrain, so it is not skipped.
            Assert.NotNull(NpcSeeder.CreateStander(table, new NpcDef { Id = "boat", Ground = "deck", Y = 2f, X = 300f, Z = 0f }));
        }

        [Fact]
        public void NpcCommandsSpawnListRoamClearAndReport()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            // The spawned NPC gets the role Tester and an id of the form "test." plus a number.
            string said = w.Do("pp_npc spawn female Test Anna", "pp_npc list 10", "pp_npc roam 40", "pp_npc status");
            Assert.Contains("(Tester) at", said);
            Assert.Matches(@"test\.\d+ +Test Anna the tester", said);
            Assert.Contains("stander(s) within 40 m; moving about is on:", said);
            Assert.Contains("1 PeonsPeasants_StanderFemale (test)", said);
            Assert.Contains("table: 6 NPCs in 2 towns", said);
            // clear removes only the spawned test NPC. A motion word it does not know gets the
            // usage line.
            said = w.Do("pp_npc clear", "pp_npc_at stander 1 x 3 0", "pp_npc_motion bundle all", "pp_npc_motion sideways");
            Assert.Contains("removed 1 test NPC(s)", said);
            Assert.Contains("pp_npc_at:", said);
            Assert.Contains("pp_npc_motion: 0 body(ies) now play the bundle's motions; bodies made from now on", said);
            Assert.Contains("pp_npc_motion <bundle|valheim> [metres|all]", said);
        }

        [Fact]
        public void PlacingCommandsPlaceChangeListRemoveAndSurviveARestart()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            // Two placements succeed: placed.1 at the player and placed.2 at 10, 10. Wizard is
            // refused as a role. pp_place is refused until devcommands, and then refused again
            // without x=. pp_edit_at names placed.2, the person at 10, 10.
            string said = w.Do("pp_here Blacksmith name=Eir female=1", "pp_here Wizard", "pp_place role=Baker x=10 z=10",
                "devcommands", "pp_place role=Baker z=10", "pp_place role=Baker x=10 z=10 roam=stand", "pp_list",
                "pp_set placed.1 roam=wander", "pp_edit_at x=10 z=10");
            // The Blacksmith takes the town it stands in and its default roam of pace.
            Assert.Contains("Placed placed.1: Eir the blacksmith (Blacksmith, ashby, pace)", said);
            Assert.Contains("Unknown role 'Wizard'", said);
            Assert.Contains("'pp_place' is a cheat command", said);
            Assert.Contains("pp_place needs role=, x= and z=", said);
            Assert.Contains("2 of 2 placed by hand within 50 m", said);
            Assert.Contains("Changed roam: placed.1: Eir the blacksmith", said);
            Assert.Contains("Change with: pp_set placed.2", said);
            Assert.Contains(NpcSeeder.AllZdos(), z => z.GetString(NpcKeys.Id, "") == "placed.2");
            // The first remove_at only arms the nearest person and asks for a repeat within 6 s.
            said = w.Do("pp_remove_at x=10 z=10");
            Assert.Contains("within 6 s to REMOVE them", said);
            Assert.Contains(NpcSeeder.AllZdos(), z => z.GetString(NpcKeys.Id, "") == "placed.2");
            // The repeat removes placed.2. ashby.smith is refused because it comes from the
            // world's NPC file, not from a hand placement.
            said = w.Do("pp_remove_at x=10 z=10", "pp_remove ashby.smith", "pp_roles");
            Assert.Contains("Removed placed.2", said);
            Assert.Contains("comes from the world's NPC file", said);
            Assert.Contains("Tanner                 the tanner                 sells Leather scraps", said);
            Assert.DoesNotContain(NpcSeeder.AllZdos(), z => z.GetString(NpcKeys.Id, "") == "placed.2");

            w.Host.Quit();
            // After a restart, only placed.1 is left, and it keeps the wander roam that pp_set
            // gave it.
            w.Start();
            said = w.Do("pp_list all");
            Assert.Contains("1 placed by hand in this world", said);
            Assert.Contains("placed.1     Eir the blacksmith", said);
            Assert.Contains(NpcSeeder.AllZdos(), z => z.GetString(NpcKeys.Id, "") == "placed.1" && z.GetInt(NpcKeys.RoamKind, 0) == (int)RoamKind.Wander);
        }

        [Fact]
        public void PlacedPeopleRefuseBadWordsAndUndoAHalfDoneChange()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            w.Do("pp_here Tanner name=Hal female=0");
            var kv = new Dictionary<string, string> { ["#1"] = "placed.1", ["name"] = "Odd", ["roam"] = "fly" };
            // One bad word refuses the whole change, so the name "Odd" is not applied either.
            Assert.Equal("roam= takes stand, pace or wander.", PlacedPeople.Set(kv, out bool ok));
            Assert.False(ok);
            Assert.Equal("Hal", PlacedPeople.All.Single().Name);
            // An unknown body leaves the female change undone as well.
            Assert.StartsWith("Unknown body 'ghost'", PlacedPeople.Set(new Dictionary<string, string> { ["#1"] = "placed.1", ["female"] = "1", ["body"] = "ghost" }, out _));
            Assert.False(PlacedPeople.All.Single().Female);
            Assert.StartsWith("Nothing to change", PlacedPeople.Set(new Dictionary<string, string> { ["#1"] = "placed.1" }, out _));
            Assert.Equal("Nobody placed by hand is called nobody.", PlacedPeople.Remove("nobody", out _));
            // Nobody lies within 4 m of 90, 90.
            Assert.StartsWith("Nobody placed by hand within 4 m", PlacedPeople.RemoveAt(new Dictionary<string, string> { ["x"] = "90", ["z"] = "90" }, out _, out _));
            // A confirm for someone else arms the nearest instead of removing.
            PlacedPeople.RemoveAt(new Dictionary<string, string> { ["x"] = "0", ["z"] = "0", ["confirm"] = "placed.9" }, out ok, out string armed);
            Assert.Equal(("placed.1", false), (armed, ok));
            // A role change takes the default body along; a sex change does too.
            PlacedPeople.Set(new Dictionary<string, string> { ["#1"] = "placed.1", ["role"] = "blacksmith", ["female"] = "1" }, out ok);
            Assert.Equal(("Blacksmith", "smith_f", true), (PlacedPeople.All.Single().Role, PlacedPeople.All.Single().Body, ok));
            // With 10 as the arming value, 16 confirms while 16.5 and 9 do not, which matches the
            // 6 s window. An empty armed id never confirms.
            Assert.True(PlacedPick.Confirms("placed.1", 10, 16, "placed.1"));
            Assert.False(PlacedPick.Confirms("placed.1", 10, 16.5, "placed.1") || PlacedPick.Confirms("placed.1", 10, 9, "placed.1") || PlacedPick.Confirms("", 10, 11, ""));
        }

        [Fact]
        public void RoleCatalogNamesTitlesAndOrdersTheRoles()
        {
            // The female title turns guildmaster into guildmistress, and HarborMaster is shown as
            // "harbour master".
            Assert.Equal("the blacksmith guildmistress", RoleCatalog.Title("BlacksmithGuildmaster", true));
            Assert.Equal("the harbour master", RoleCatalog.Title("HarborMaster", false));
            // Words splits the role name at capitals but keeps the run "NPC" together.
            Assert.Equal("NPC Trader", RoleCatalog.Words("NPCTrader"));
            // A role the catalog does not know falls back to the commoner body, with the _f suffix
            // for female.
            Assert.Equal("commoner_f", RoleCatalog.BodyKey("Nobody", true));
            Assert.Equal(("wander", "pace"), (RoleCatalog.DefaultRoam("Farmer"), RoleCatalog.DefaultRoam("Baker")));
            var placeable = RoleCatalog.Placeable(new[] { "Tanner", "Zed", "", "Baker" });
            // The given names come first, sorted, with the blank one dropped; the catalog's own
            // roles follow with no repeats.
            Assert.Equal(new[] { "Baker", "Tanner", "Zed", "Alchemist" }, placeable.Take(4));
            Assert.Equal(placeable.Count, placeable.Distinct().Count());
            Assert.Equal("Tanner", RoleCatalog.Find("tanner", placeable));
            // Find matches a whole name in any letter case, never a prefix.
            Assert.Null(RoleCatalog.Find("Tann", placeable));
            Assert.Equal("Hammer", RoleCatalog.Icon("Unknown"));
        }

        [Fact]
        public void HammerToolFileIsWrittenUntilTakenOver()
        {
            // Starting with infinity_hammer makes the bridge write the plug-in's tool file and a
            // non-empty infinity_tools.yaml.
            using var w = new TestWorld(TestWorld.Npcs).Start("infinity_hammer");
            string path = HammerBridge.ToolFilePath;
            string yaml = File.ReadAllText(path);
            Assert.StartsWith(HammerTools.ManagedMarker, yaml);
            Assert.True(HammerTools.DefinesTool(yaml, "Peon Blacksmith") && HammerTools.DefinesTool(yaml, "peon remove") && HammerTools.DefinesTool(yaml, "Peon edit"));
            Assert.True(new FileInfo(Path.Combine(w.Root, "config", "infinity_tools.yaml")).Length > 0);
            // Ours while the marker leads it: rewritten; once the first line is gone: left alone.
            File.WriteAllText(path, HammerTools.ManagedMarker + "\nold");
            // With the marker still on the first line, the file is rewritten to the full YAML that
            // was read at the start.
            HammerBridge.EnsureToolFile();
            Assert.Equal(yaml, File.ReadAllText(path));
            File.WriteAllText(path, "mine");
            // Without the marker, the file's contents are left as they are.
            HammerBridge.EnsureToolFile();
            Assert.Equal("mine", File.ReadAllText(path));
        }

        [Fact]
        public void HammerToolsSkipUnsafeAndRepeatedRolesAndShortenTheWares()
        {
            var tools = new List<RoleTool>
            {
                new RoleTool { Role = "Baker", Icon = "Bread", Sells = { "A", "B", "C", "D", "E", "F" } },
                new RoleTool { Role = "baker", Icon = "x" },
                new RoleTool { Role = "Bad role=x", Icon = "x" },
                new RoleTool { Role = "Edit", Icon = "Weird icon!" },
                new RoleTool { Role = "Alchemist", Icon = "Weird icon!" },
            };
            // The input has a lowercase repeat of Baker, a role containing a space and '=', a role
            // named Edit, and an icon with a space and '!'.
            string yaml = HammerTools.Build(tools);
            // "baker" is a repeat of "Baker" in other letter case, so only one Baker tool is
            // written.
            Assert.Equal(1, yaml.Split('\n').Count(l => l == "- name: Peon Baker"));
            // Of the six wares only the first four are named, then "and more".
            Assert.Contains("Sells A, B, C, D and more.", yaml);
            Assert.False(HammerTools.DefinesTool(yaml, "Peon Bad role=x"));
            // Even with a role named Edit, exactly one line reads "- name: Peon edit".
            Assert.Equal(1, yaml.Split('\n').Count(l => l == "- name: Peon edit"));
            Assert.Contains("Places an alchemist here", yaml);
            Assert.Contains("Keeps no shop.", yaml);
            // The odd icon text is not written into the YAML as given.
            Assert.DoesNotContain("Weird icon!", yaml);
            // DefinesTool ignores letter case, quotes around the name and a trailing YAML comment.
            Assert.True(HammerTools.DefinesTool("tools:\n  - name: 'Peon edit'  # x\n", "peon edit"));
        }
    }
}

/*
 * Checks the JSON readers for the NPC table, the hand-placed file and the routes book, and the
 * helpers that split and clean console-command words. Each test passes literal text straight to a
 * static reader and asserts on what it keeps, drops or refuses, with no world started. The
 * assembly attribute stops xUnit from running test classes side by side, because the tests share
 * static state such as EngineLoop.Out and the PeonsConfig values.
 */
using System;
using System.Linq;
using PeonsPeasants.Npcs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeonsPeasants.Tests
{
    // The rules of the files' and commands' parsers.
    public class ParserTests
    {
        [Fact]
        public void NpcTableReadsTownsAndPeopleAndRefusesOtherFormats()
        {
            // The input holds one full NPC, a second entry that repeats the id "a.1", and one
            // entry with no id. Only the first of these survives.
            var t = NpcTable.Parse(@"{ ""format"": 1, ""landmass"": ""Isle"", ""era"": ""one"",
              ""towns"": [ { ""id"": ""a"", ""name"": ""Alby"", ""npcs"": 2, ""zone"": [ [10, 20, 5, 5], [1, ""x"", 2, 3], [1, 2] ] } ],
              ""npcs"": [
                { ""id"": ""a.1"", ""role"": ""Baker"", ""town"": ""a"", ""name"": ""Eir"", ""x"": 10.5, ""z"": -70, ""female"": true, ""home"": 2 },
                { ""id"": ""a.1"", ""role"": ""Cook"" },
                { ""role"": ""NoId"" } ] }");
            Assert.Equal("Isle", t.Landmass);
            var town = Assert.Single(t.Towns);
            // Only a zone entry of four numbers is kept.
            Assert.Single(town.Zone);
            // The point at x 14, z 24 lies within the one kept zone [10, 20, 5, 5].
            Assert.True(town.Contains(new UnityEngine.Vector3(14f, 0f, 24f)));
            var d = Assert.Single(t.Npcs);
            Assert.Equal("Baker", d.Role);
            Assert.True(d.Female);
            Assert.Equal(-70f, d.Z);
            // This entry has no "move" field, so it reads as "stand".
            Assert.Equal("stand", d.Move);
            Assert.Equal(2, d.Home);
            // Listed in the zone its post stands in.
            Assert.Same(d, t.NpcsIn(NpcTable.ZoneOf(10.5f), NpcTable.ZoneOf(-70f)).Single());
            // A file with no "format" is refused, and so is a format other than 1. A truncated
            // text may throw any exception, not only FormatException.
            Assert.Throws<FormatException>(() => NpcTable.Parse(@"{ ""npcs"": [] }"));
            Assert.Throws<FormatException>(() => NpcTable.Parse(@"{ ""format"": 2 }"));
            Assert.ThrowsAny<Exception>(() => NpcTable.Parse(@"{ ""format"": 1, "));
        }

        [Fact]
        public void PlaceArgsReadKeysBoolsNumbersNamesAndRoams()
        {
            // A word with no key goes under "#" plus its index in the array, so "Baker" is "#1"
            // and "=odd" is "#5". A value splits at the first '=', and the later "x=5" overrides
            // "X=4" because keys ignore case.
            var kv = PlaceArgs.KeyValues(new[] { "pp_here", "Baker", "name=Ann=B", "X=4", "x=5", "=odd", "female=F ", "k=" });
            Assert.Equal("Ann=B", PlaceArgs.Get(kv, "NAME"));
            Assert.Equal("Baker", kv["#1"]);
            Assert.Equal("=odd", kv["#5"]);
            Assert.True(PlaceArgs.TryFloat(kv, "x", out float x));
            Assert.Equal(5f, x);
            Assert.True(PlaceArgs.TryBool(kv, "female", out bool f) && f);
            // An empty value is not a bool, and NaN is not accepted as a float.
            Assert.False(PlaceArgs.TryBool(kv, "k", out _));
            kv["x"] = "NaN";
            Assert.False(PlaceArgs.TryFloat(kv, "x", out _));
            // Brackets go, underscores become spaces, the ends are trimmed, and the length is
            // capped at 32 characters.
            Assert.Equal("Old Bob", PlaceArgs.CleanName(" <Old_Bob> "));
            Assert.Equal(32, PlaceArgs.CleanName(new string('a', 40)).Length);
            Assert.Equal("stand", PlaceArgs.Roam(" Still "));
            Assert.Null(PlaceArgs.Roam("run"));
        }

        [Fact]
        public void PlacedFileRoundTripsAndSkipsBadEntries()
        {
            var file = new PlacedFile();
            string id = file.NewId();
            file.People.Add(new PlacedPerson { Id = id, Role = "Baker", Name = "Ann \"Q\"", Female = true, Roam = "wander", Town = "a", X = 1.23456f, Y = 2, Z = -3, Yaw = 90 });
            var back = PlacedFile.Parse(file.ToJson());
            // The first NewId gives "placed.1", so the saved counter reads back as 2.
            Assert.Equal(2, back.Next);
            var p = Assert.Single(back.People);
            // The quote in the name survives escaping, and X comes back rounded to three decimals:
            // 1.23456 becomes 1.235.
            Assert.Equal(("placed.1", "Ann \"Q\"", true, "wander", 1.235f, -3f), (p.Id, p.Name, p.Female, p.Roam, p.X, p.Z));

            // This file has a negative next, an id repeated in other letter case, and an entry
            // without a role. Only the first entry is kept, and next reads as 1.
            var read = PlacedFile.Parse(@"{ ""next"": -4, ""people"": [ { ""id"": ""placed.3"", ""role"": ""Farmer"" },
                { ""id"": ""PLACED.3"", ""role"": ""Baker"" }, { ""id"": ""placed.9"" } ] }");
            var only = Assert.Single(read.People);
            // An unknown roam falls back to the role's default: a farmer wanders.
            Assert.Equal("wander", only.Roam);
            Assert.Equal(1, read.Next);
            Assert.Equal("placed.1", read.NewId());
            Assert.Equal("placed.2", read.NewId());
            // NewId skips "placed.3" because a kept person already holds it.
            Assert.Equal("placed.4", read.NewId());
            Assert.Empty(PlacedFile.Parse("  ").People);
            Assert.Throws<FormatException>(() => PlacedFile.Parse(@"{ ""format"": 2 }"));
        }

        [Fact]
        public void RouteBookFileReadsNodesEdgesExtrasAndWalkers()
        {
            var d = RouteBookStore.Read(@"{ ""format"": 1, ""landmass"": ""Isle"", ""era"": ""one"",
              ""nodes"": [ { ""id"": ""a.c"", ""town"": ""a"", ""kind"": ""centre"", ""x"": 0, ""z"": 0 }, { ""id"": ""a.2"", ""town"": ""a"", ""x"": 10, ""z"": 0 } ],
              ""edges"": [ { ""a"": ""a.c"", ""b"": ""a.2"", ""kind"": ""street"", ""pts"": [0, 0, 5, ""x"", 10, 0] } ],
              ""extras"": [ { ""id"": ""x.1"", ""town"": ""a"", ""female"": true, ""x"": 3, ""z"": 4 } ],
              ""walkers"": [ { ""id"": ""a.1"", ""town"": ""a"", ""kind"": ""world"" }, { ""id"": ""a.2"", ""kind"": ""town"" } ] }");
            Assert.Equal(("Isle", "one"), (d.Landmass, d.Era));
            Assert.True(d.Nodes[0].Item3);
            Assert.False(d.Nodes[1].Item3);
            var e = Assert.Single(d.Edges);
            Assert.False(e.Item3);
            // A point that is not a number reads as 0.
            Assert.Equal(new[] { 0f, 0f, 5f, 0f, 10f, 0f }, e.Item4);
            Assert.True(d.Extras.Single().Female);
            // The walker kind "world" reads as true and "town" as false.
            Assert.Equal(new[] { true, false }, d.Walkers.Select(w => w.World));
            Assert.Throws<FormatException>(() => RouteBookStore.Read(@"{ ""nodes"": [] }"));
        }
    }
}

/*
 * Sets up a throwaway folder per test world and starts the host in it, with everything the engine
 * prints collected in a StringWriter. The constructor only lays out folders and optional NPC and
 * route files. Start must come before Do, which types console lines and returns just the output
 * they caused. Dispose quits a running host, puts console output back and deletes the folder.
 */
using System;
using System.IO;
using StandIn;
using UnityEngine;

namespace PeonsPeasants.Tests
{
    // A stand-in world with the mod loaded, started the way the example starts one; what it prints is kept.
    internal sealed class TestWorld : IDisposable
    {
        /// <summary>
        /// A process-wide count that, together with the process id, gives world names such as "T1x"
        /// followed by the pid.
        /// </summary>
        private static int s_count;
        internal readonly string Root, Name;
        internal readonly StringWriter Log = new StringWriter();
        internal Host Host;

        // Each world gets its own name: the mod keeps what it read per world name.
        internal TestWorld(string npcs = null, string routes = null, string root = null, string name = null)
        {
            // Passing an existing root lets a second world share the first one's config and map
            // folders.
            Root = root ?? Path.Combine(Path.GetTempPath(), "pp-test-" + Guid.NewGuid().ToString("N"));
            // Passing the same name as well reopens the world already saved under that root.
            Name = name ?? "T" + ++s_count + "x" + Environment.ProcessId;
            // The world folder is made now so the NPC and route files can be written before the
            // host starts.
            Directory.CreateDirectory(Dir);
            if (npcs != null) File.WriteAllText(Path.Combine(Dir, "peonspeasants-npcs.json"), npcs);
            if (routes != null) File.WriteAllText(Path.Combine(Dir, "peonspeasants-routes.json"), routes);
        }

        internal string Dir => Path.Combine(Root, "worlds", Name);
        internal string Cfg => Path.Combine(Root, "config", "weldevex.peonspeasants.cfg");

        internal TestWorld Start(params string[] with)
        {
            // Output is redirected before Host.Start so that the plug-in's load messages are
            // caught too.
            EngineLoop.Out = Log;
            Host = Host.Start(Root, Name, with);
            return this;
        }

        // The typed lines, and what was printed meanwhile.
        internal string Do(params string[] lines)
        {
            // The buffer's length before the lines marks where their output begins, so earlier
            // output is left out of the result.
            int at = Log.GetStringBuilder().Length;
            foreach (string l in lines) Host.Line(l);
            return Log.ToString().Substring(at);
        }

        public void Dispose()
        {
            // The Running check allows for tests that have already quit the host themselves.
            if (Host != null && Host.Running) Host.Quit();
            EngineLoop.Out = System.Console.Out;
            // An IOException while deleting the folder is swallowed so that disposal still
            // finishes.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        // The README's example: ashby at the start, brimholt 280 m west, and a post in the sea.
        internal const string Npcs = @"{ ""format"": 1, ""landmass"": ""Example"", ""era"": ""one"",
  ""towns"": [ { ""id"": ""ashby"", ""name"": ""Ashby"", ""npcs"": 3, ""zone"": [ [20, 20, 30, 30] ] },
               { ""id"": ""brimholt"", ""name"": ""Brimholt"", ""npcs"": 3, ""zone"": [ [-260, 40, 30, 30] ] } ],
  ""npcs"": [
    { ""id"": ""ashby.smith"", ""role"": ""Blacksmith"", ""town"": ""ashby"", ""name"": ""Ulf"", ""title"": ""the smith"", ""family"": ""Metalwork"", ""x"": 24, ""z"": 18, ""yaw"": 90 },
    { ""id"": ""ashby.baker"", ""role"": ""Baker"", ""town"": ""ashby"", ""name"": ""Sigrid"", ""title"": ""the baker"", ""female"": true, ""family"": ""Food & farm"", ""x"": 14, ""z"": 28, ""move"": ""wander"", ""walk"": 4 },
    { ""id"": ""ashby.crier"", ""role"": ""TownCrier"", ""town"": ""ashby"", ""name"": ""Bjorn"", ""title"": ""the crier"", ""family"": ""Townsfolk"", ""x"": 30, ""z"": 30 },
    { ""id"": ""brimholt.tanner"", ""role"": ""Tanner"", ""town"": ""brimholt"", ""name"": ""Hild"", ""title"": ""the tanner"", ""female"": true, ""family"": ""Textile & leather"", ""x"": -262, ""z"": 44 },
    { ""id"": ""brimholt.merchant"", ""role"": ""Merchant"", ""town"": ""brimholt"", ""name"": ""Orm"", ""title"": ""the merchant"", ""family"": ""Escort giver"", ""x"": -255, ""z"": 36 },
    { ""id"": ""brimholt.pier"", ""role"": ""Fisherman"", ""town"": ""brimholt"", ""name"": ""Ketil"", ""title"": ""the fisher"", ""x"": 300, ""z"": 0 } ] }";

        // The README's routes book for those two towns.
        internal const string Routes = @"{ ""format"": 1, ""landmass"": ""Example"", ""era"": ""one"",
  ""nodes"": [ { ""id"": ""ashby.c"", ""town"": ""ashby"", ""kind"": ""centre"", ""x"": 20, ""z"": 20 },
             { ""id"": ""ashby.n"", ""town"": ""ashby"", ""x"": 20, ""z"": 45 },
             { ""id"": ""ashby.w"", ""town"": ""ashby"", ""x"": -5, ""z"": 20 },
             { ""id"": ""brimholt.c"", ""town"": ""brimholt"", ""kind"": ""centre"", ""x"": -260, ""z"": 40 },
             { ""id"": ""brimholt.s"", ""town"": ""brimholt"", ""x"": -260, ""z"": 15 } ],
  ""edges"": [ { ""a"": ""ashby.c"", ""b"": ""ashby.n"", ""kind"": ""street"", ""pts"": [20, 20, 20, 45] },
             { ""a"": ""ashby.c"", ""b"": ""ashby.w"", ""kind"": ""street"", ""pts"": [20, 20, -5, 20] },
             { ""a"": ""brimholt.c"", ""b"": ""brimholt.s"", ""kind"": ""street"", ""pts"": [-260, 40, -260, 15] },
             { ""a"": ""ashby.c"", ""b"": ""brimholt.c"", ""kind"": ""road"", ""pts"": [20, 20, -130, 30, -260, 40] } ],
  ""extras"": [ { ""id"": ""ashby.x1"", ""town"": ""ashby"", ""x"": 22, ""z"": 40 } ],
  ""walkers"": [ { ""id"": ""ashby.baker"", ""town"": ""ashby"", ""role"": ""Baker"", ""kind"": ""town"" },
               { ""id"": ""brimholt.merchant"", ""town"": ""brimholt"", ""role"": ""Merchant"", ""kind"": ""world"" } ] }";
    }
}

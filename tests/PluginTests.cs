/*
 * Starts a world with the plug-in loaded and checks its load line, the cfg it writes, which
 * settings go to ServerSync, the Harmony patches owned by its GUID, and its console commands.
 * After the host quits, the plug-in's patches are gone again.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace PeonsPeasants.Tests
{
    // J1: the plug-in loading, its settings.
    public class PluginTests
    {
        [Fact]
        public void PluginLoadsBindsEveryPatchAndRegistersItsParts()
        {
            using var w = new TestWorld().Start();
            string log = w.Log.ToString();
            // The log is read only after Start, which sends output to the world's StringWriter.
            Assert.Contains("[Info   :Peons & Peasants] Peons & Peasants 0.1.1 loaded.", log);
            Assert.DoesNotContain("failed to bind", log);
            string cfg = File.ReadAllText(w.Cfg);
            Assert.Contains("[1 NPCs]", cfg);
            Assert.Contains("Move About = true", cfg);
            Assert.Contains("Town Vendors = true", cfg);
            // The server's settings went to ServerSync; the local ones did not.
            var synced = PeonsSync.Instance.Entries.Select(e => e.BaseConfig.Definition.Key).ToList();
            Assert.Contains("Move About", synced);
            Assert.DoesNotContain("Meshy Bodies", synced);
            // Each of these game methods must list the plug-in's GUID among its patch owners.
            foreach (var (type, method) in new[] { (typeof(ZNetScene), "Awake"), (typeof(ZoneSystem), "PlaceZoneCtrl"),
                (typeof(ZNet), "Save"), (typeof(ZNet), "Shutdown"), (typeof(StoreGui), "IsVisible") })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
            Assert.True(Terminal.commands.ContainsKey("pp_npc") && Terminal.commands.ContainsKey("pp_here"));
            // Shutting down takes the patches away again.
            w.Host.Quit();
            Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Owners);
        }
    }
}

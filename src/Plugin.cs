/*
 * Loads the mod under BepInEx. Awake binds and syncs the settings, applies each Harmony patch
 * class and registers the commands and NPC bodies. Update drives the per-frame work of the sync,
 * routing and vendor code, OnGUI draws the vendor panel, and OnDestroy removes the patches.
 */
namespace PeonsPeasants;

using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PeonsPeasants.Npcs;
using PeonsPeasants.Vendors;

// Peons & Peasants: town NPCs and the vendors among them.
[BepInPlugin(Guid, Name, PeonsBuild.Version)]
[BepInDependency("BetterContinents", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.weldevex.betterworlds", BepInDependency.DependencyFlags.SoftDependency)]
// Infinity Hammer: the peon place tools (see Write Hammer Tools)
[BepInDependency(HammerBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("weldevex.valtimaonline")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "weldevex.peonspeasants";
    public const string Name = "Peons & Peasants";

    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    Harmony _harmony;
    bool _vendorsFailed;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        PeonsConfig.Init(Config);
        // This has to come after PeonsConfig.Init, because the sync only sees the entries that are
        // bound at this point.
        PeonsSync.Init(Config);

        _harmony = new Harmony(Guid);
        int failed = 0;
        // Each class is patched separately, so one that fails to bind is logged and counted while
        // the others still apply; the sum feeds the load message.
        failed += Patch(typeof(NpcPrefabs.RegisterPatch));
        failed += Patch(typeof(NpcSeeder.SeedPatch));
        failed += Patch(typeof(VendorServer.SavePatch));
        failed += Patch(typeof(VendorServer.ShutdownPatch));
        failed += Patch(typeof(VendorWindow.GatePatch));

        try { NpcCommands.Register(); PlaceCommands.Register(); }
        catch (System.Exception e) { Log.LogError($"[npcs] commands: {e}"); }
        try { NpcBodies.Register(new MeshyBodies()); }
        catch (System.Exception e) { Log.LogError($"[npcs] bodies: {e}"); }

        Log.LogInfo($"{Name} {PeonsBuild.Version} loaded" + (failed > 0 ? $" - {failed} patch class(es) failed to bind, see errors above." : "."));
    }

    void Start()
    {
        // The Infinity Hammer tool file
        HammerBridge.EnsureToolFile();
    }

    /// <summary>
    /// Returns 1 on failure and 0 on success, so the caller can add up the failed classes.
    /// </summary>
    int Patch(System.Type patchClass)
    {
        try { _harmony.CreateClassProcessor(patchClass).Patch(); return 0; }
        catch (System.Exception e) { Log.LogError($"patch {patchClass.Name} failed to bind: {e}"); return 1; }
    }

    /// <summary>
    /// Runs every frame. The vendor calls are still tried on each frame after an error, but only
    /// the first error is logged, so a failure that repeats does not flood the log.
    /// </summary>
    void Update()
    {
        PeonsSync.Tick();
        PlaceCommands.EnsureRegistered(); RouteNet.Tick();
        // A vendor error is logged once
        try { VendorNet.EnsureRegistered(); VendorWindow.Tick(Time.deltaTime); }
        catch (System.Exception e) { if (!_vendorsFailed) Log.LogError($"[vendors] {e}"); _vendorsFailed = true; }
    }

    void OnGUI() { VendorWindow.Draw(); }
    /// <summary>
    /// UnpatchSelf removes only the patches made under this plugin's Harmony id.
    /// </summary>
    void OnDestroy() { _harmony?.UnpatchSelf(); }
}

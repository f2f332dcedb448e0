/*
 * Binds the mod's settings into two sections of the BepInEx config file and keeps them in static
 * fields that the rest of the mod reads through Value. Init must run before PeonsSync.Init, which
 * walks cfg.Keys once and hands the server every entry not on its local list, so an entry bound
 * later is not synced.
 */
namespace PeonsPeasants;

using BepInEx.Configuration;

// The mod's settings; which of them stay on each machine and which are the
// server's is decided in PeonsSync.
internal static class PeonsConfig
{
    /// <summary>
    /// PeonsSync matches these section names and the key strings below as "section|key" text, so
    /// renaming either one moves a setting between this machine and the server.
    /// </summary>
    internal const string NpcSection    = "1 NPCs";
    internal const string VendorSection = "2 Vendors";

    // Town NPCs — the world's shopkeepers, guildmasters, criers and hirelings
    internal static ConfigEntry<bool>  NpcsEnabled;
    internal static ConfigEntry<float> NpcGreetRange;
    internal static ConfigEntry<bool>  NpcSnapToFloor;
    internal static ConfigEntry<bool>  NpcDiagnostics;
    internal static ConfigEntry<bool>  NpcMeshyBodies;
    internal static ConfigEntry<float> NpcBodyTurn;
    internal static ConfigEntry<bool>  WriteHammerTools;

    // Vendors — the townsfolk whose trade keeps a shop
    internal static ConfigEntry<bool>  Vendors;
    internal static ConfigEntry<float> VendorPriceScale;
    internal static ConfigEntry<int>   VendorPurse;
    internal static ConfigEntry<bool>  VendorDiagnostics;

    /// <summary>
    /// Called once from Plugin.Awake with the plugin's own ConfigFile, before the sync is set up.
    /// </summary>
    internal static void Init(ConfigFile cfg) {
        NpcsEnabled = cfg.Bind(NpcSection, "Seed Town NPCs", true,
                               "On the server: put the world's town NPCs (peonspeasants-npcs.json: shopkeepers, guildmasters, criers, hirelings) into the world when a zone is first generated. Off seeds no more; the NPCs a world already has stay and work.");
        // A range given through AcceptableValueRange makes BepInEx clamp the value, so a Greet
        // Range of 20 written in the file reads back as 12.
        NpcGreetRange = cfg.Bind(NpcSection, "Greet Range", 4f,
                                 new ConfigDescription("How near (metres) you come before a town NPC greets you with a speech bubble.",
                                                       new AcceptableValueRange<float>(1f, 12f)));
        NpcSnapToFloor = cfg.Bind(NpcSection, "Snap To Floor", true,
                                  "Each client settles a town NPC onto the floor or ground under it, once a second, in case the seeded height is off (a town's ground and floors can arrive after the NPC).");
        NpcMeshyBodies = cfg.Bind(NpcSection, "Meshy Bodies", true,
                                  "Town NPCs wear the bodies carried inside the mod (22 looks; each NPC of a kit with two looks wears the same one on every client) instead of the placeholder. Off shows the placeholders again (Haldor's and Hildir's bodies). Takes effect for NPCs that wake up after the change.");
        NpcBodyTurn = cfg.Bind(NpcSection, "Body Turn", 0f,
                               new ConfigDescription("An extra turn of a body on its NPC, in degrees, on top of the facing measured from the body's own bones (0: as measured).",
                                                     new AcceptableValueRange<float>(-180f, 180f)));
        NpcDiagnostics = cfg.Bind(NpcSection, "NPC Diagnostics", true,
                                  "Log the NPC prefabs' components, each zone's seeding and the first NPCs that wake up.");
        WriteHammerTools = cfg.Bind(NpcSection, "Write Hammer Tools", true,
                                    "When Infinity Hammer is installed on this machine, keep 'infinity_tools_peonspeasants.yaml' in the config folder: a 'Peon <role>' place tool for every role, 'Peon remove' and 'Peon edit' (admins only; the server decides; needs Server Devcommands' devcommands on). Delete the file's first line to take it over and stop the mod rewriting it. Read at start.");
        // NpcMoveConfig binds its own entries here, between the NPC and the vendor ones; whatever
        // it binds is in cfg.Keys when PeonsSync.Init runs, so it becomes the server's unless its
        // section and key match a local one.
        PeonsPeasants.Npcs.NpcMoveConfig.Init(cfg);

        Vendors = cfg.Bind(VendorSection, "Town Vendors", true,
                           "The townsfolk whose trade keeps a shop sell their own trade's goods and buy them back (peonspeasants-vendors.json beside the DLL): E on a vendor opens its store (Shift + E when another mod has the use key on it). Off on the server: every shop is closed. Off on a client: the vendors only talk.");
        // The range keeps the scale between 0.1 and 10, so prices can be cut to a tenth or raised
        // tenfold but never reach zero.
        VendorPriceScale = cfg.Bind(VendorSection, "Vendor Price Scale", 1f,
                                    new ConfigDescription("Server: every vendor price is the table's times this (1: the table's own). What a vendor pays for your goods follows it.",
                                                          new AcceptableValueRange<float>(0.1f, 10f)));
        // Zero is inside the range, so a server can leave its vendors with no coins to buy goods
        // with.
        VendorPurse = cfg.Bind(VendorSection, "Vendor Purse", 1000,
                               new ConfigDescription("Server: the coins each vendor has to buy players' goods with, refilled with its stock each game day.",
                                                     new AcceptableValueRange<int>(0, 1_000_000)));
        VendorDiagnostics = cfg.Bind(VendorSection, "Vendor Diagnostics", true,
                                     "Log each store that opens and closes, and every deal the server settles.");
    }
}

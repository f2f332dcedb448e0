/*
 * Registers the console commands for town NPCs: pp_npc for players, its two server-only halves
 * pp_npc_at and pp_npc_server, and pp_npc_motion for this screen's bodies. Spawn, clear and status
 * only build a command line and hand it to ToServer, which runs it on the spot on a server and
 * sends it with RemoteCommand from a client, so the world is changed only by the server-only
 * handlers. List, roam and motion read or change only what is loaded in this process. Every number
 * crossing between the two halves is written and read with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeonsPeasants.Npcs;

/// <summary>
/// The console commands for looking at the town NPCs, and for testing one by hand, anywhere, before
/// the towns are built and populated.
///
/// Spawning writes one ZDO exactly as a town table row becomes, so what runs here is what runs in the
/// world. A player makes the ZDO through the server (RemoteCommand raises a command event, and an event
/// on a client is dropped while the host still runs the command), so in a hosted world our host must
/// have the plugin too. A client's list and roam are only what its own console sees.
/// </summary>
internal static class NpcCommands
{
    /// <summary>
    /// Only pp_npc_at and pp_npc_server are marked onlyServer; pp_npc and pp_npc_motion run on
    /// whatever console types them.
    /// </summary>
    internal static void Register()
    {
        new Terminal.ConsoleCommand(CommandNames.Npc, "pp_npc spawn [stander|female] [name] | list [metres] | roam [metres] | clear | status (Peons & Peasants' town NPCs, for testing; admins)",
            Run);
        new Terminal.ConsoleCommand(CommandNames.NpcAt, "pp_npc_at <kind> <x> <y> <z> <yaw> [name]: the server's half of pp_npc spawn", RunAt, onlyServer: true);
        new Terminal.ConsoleCommand(CommandNames.NpcServer, "pp_npc_server <clear|status>: the server's half of pp_npc clear and status", RunServer, onlyServer: true);
        new Terminal.ConsoleCommand(CommandNames.NpcMotion, "pp_npc_motion <bundle|valheim> [metres|all]: where the bundle bodies near you take their idle, walk and run (this screen only)", RunMotion);
    }

    /// <summary>
    /// Which motion set the bundle bodies near the player play, on this screen only; with "all", every
    /// body and the bodies made from now on.
    /// </summary>
    private static void RunMotion(Terminal.ConsoleEventArgs args)
    {
        try
        {
            var which = args.Length >= 2 ? args[1] : "";
            // "bundle" is rewritten to the Meshy enum name, so both it and any MotionSource name,
            // in any case, are accepted; Enum.TryParse also takes a number.
            if (which.Equals("bundle", StringComparison.OrdinalIgnoreCase)) which = nameof(MeshyBodies.MotionSource.Meshy);
            if (which.Length == 0 || !Enum.TryParse(which, true, out MeshyBodies.MotionSource source))
            {
                Say(args, "pp_npc_motion <bundle|valheim> [metres|all]");
                return;
            }
            var all = args.Length >= 3 && args[2].Equals("all", StringComparison.OrdinalIgnoreCase);
            // The third word is a range only when it is not "all"; absent or unparsable it stays
            // 30 m, so "pp_npc_motion valheim 12" reaches 12 m and "pp_npc_motion valheim x"
            // reaches 30 m.
            var range = !all && args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, Inv, out var m) ? m : 30f;
            // With no local player the distances are measured from the world origin.
            var at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Only "all" changes the default for bodies made later; a ranged call leaves it as it
            // was.
            if (all) MeshyBodies.DefaultMotion = source;
            var set = 0;
            var none = 0;
            foreach (var body in Object.FindObjectsByType<MeshyBody>(FindObjectsSortMode.None))
            {
                if (!all && Vector3.Distance(body.transform.position, at) > range) continue;
                // SetMotion returning false is counted apart and reported as a rig that is not
                // Humanoid.
                if (body.SetMotion(source)) set++; else none++;
            }
            var sourceName = source == MeshyBodies.MotionSource.Meshy ? "the bundle" : "Valheim";
            Say(args, $"pp_npc_motion: {set} body(ies) now play {sourceName}'s motions"
                      + (none > 0 ? $", {none} could not (not a Humanoid rig)" : "")
                      + (all ? "; bodies made from now on play " + sourceName + "'s" : $" (within {range:0} m)"));
        }
        catch (Exception ex) { Say(args, "pp_npc_motion: " + ex.Message); }
    }

    private static void Say(Terminal.ConsoleEventArgs args, string text) => args.Context.AddString(text);

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>
    /// On the host the line goes straight to the local console, so the onlyServer command runs and
    /// answers here; a client only sends it, and the answer prints on the server. Outside a world
    /// nothing is sent.
    /// </summary>
    private static void ToServer(Terminal.ConsoleEventArgs args, string line)
    {
        if (ZNet.instance == null) { Say(args, "not in a world"); return; }
        if (IsServer)
        {
            Console.instance.TryRunCommand(line);
            return;
        }
        ZNet.instance.RemoteCommand(line);
        Say(args, "sent to the server; its answer prints in the server's console: " + line);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        // The subcommand is lowercased, so "SPAWN" works; a missing one becomes "help", which
        // falls to the usage line.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
        switch (sub)
        {
            case "spawn": Spawn(args); break;
            case "list": List(args); break;
            case "roam": Roam(args); break;
            // Clear and status do nothing locally: they become pp_npc_server lines.
            case "clear": ToServer(args, "pp_npc_server clear"); break;
            case "status": ToServer(args, "pp_npc_server status"); break;
            default: Say(args, "pp_npc spawn [stander|female] [name] | list [metres] | roam [metres] | clear | status"); break;
        }
    }

    private static void Spawn(Terminal.ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player == null) { Say(args, "no local player: stand in the world first"); return; }
        var kind = args.Length > 2 ? args[2].ToLowerInvariant() : "stander";
        // "f" passes as shorthand for female and is forwarded as typed, lowercased, for CreateTest
        // to read.
        if (kind is not ("stander" or "female" or "f")) { Say(args, "kind is stander or female"); return; }
        // Every word from the fourth on is the name, joined by single spaces; with none it is
        // "Test".
        var name = args.Length > 3 ? string.Join(" ", args.Args.Skip(3)) : "Test";

        // A step ahead, square on: they appear where the command was given, which is the point of a test
        var spot = player.transform.position + player.transform.forward * 3f;
        // Turning half round faces the NPC back toward the player: a player at yaw 90 gets an NPC
        // at yaw 270.
        var yaw = player.transform.eulerAngles.y + 180f;
        // The invariant culture keeps '.' as the decimal mark, matching float.Parse in RunAt; a
        // name with spaces survives because RunAt joins every word from the seventh on.
        ToServer(args, string.Format(Inv, "pp_npc_at {0} {1} {2} {3} {4} {5}",
            kind, spot.x, spot.y, spot.z, yaw, name));
    }

    private static void RunAt(Terminal.ConsoleEventArgs args)
    {
        try
        {
            // The command name, kind, x, y, z and yaw make six words at least.
            if (args.Length < 6) { Say(args, "pp_npc_at <kind> <x> <y> <z> <yaw> [name]"); return; }
            if (ZDOMan.instance == null || ZNetScene.instance == null) { Say(args, "no world"); return; }
            // A word that is not a number makes float.Parse throw; the catch below prints its
            // message instead of failing the console.
            var at = new Vector3(float.Parse(args[2], Inv), float.Parse(args[3], Inv), float.Parse(args[4], Inv));
            var yaw = float.Parse(args[5], Inv);
            var name = args.Length > 6 ? string.Join(" ", args.Args.Skip(6)) : "Test";
            // A null from CreateTest is reported as an unregistered prefab.
            var zdo = NpcSeeder.CreateTest(args[1].ToLowerInvariant(), at, yaw, name);
            Say(args, zdo != null
                ? $"made {zdo.GetString(NpcKeys.Id, "?")} ({zdo.GetString(NpcKeys.Role, "?")}) at {at}; ZDO {zdo.m_uid}"
                : "no NPC made: the prefab is not registered (see the log)");
        }
        catch (Exception ex) { Say(args, "pp_npc_at: " + ex.Message); }
    }

    private static void List(Terminal.ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player == null) { Say(args, "no local player"); return; }
        var range = 40f;
        // An unparsable range keeps the 40 m default.
        if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, Inv, out var m)) range = m;
        var near = PeonsNpcs.Near(player.transform.position, range);
        Say(args, $"{near.Count} town NPC(s) within {range:0} m ({PeonsNpc.Live.Count} loaded on this client):");
        // At most 60 rows print, in the order Near returns them; the rest are counted on one line.
        foreach (var n in near.Take(60))
            Say(args, $"  {n.Id,-30} {n.DisplayName,-34} {n.Role,-20} {n.Town,-12} {Vector3.Distance(n.Position, player.transform.position),6:0.0} m");
        if (near.Count > 60) Say(args, $"  ... and {near.Count - 60} more");
    }

    /// <summary>
    /// The stander-only listing: whether moving about is on, and what each loaded stander is doing now,
    /// so a screen test can tell holding still from being held still.
    /// </summary>
    private static void Roam(Terminal.ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player == null) { Say(args, "no local player"); return; }
        var range = 30f;
        if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, Inv, out var m)) range = m;
        // Null entries, including destroyed Unity objects, are skipped, and the rest sorted
        // nearest first.
        var live = PeonsNpc.Live.Where(n => n != null && Vector3.Distance(n.transform.position, player.transform.position) <= range)
                                .OrderBy(n => Vector3.Distance(n.transform.position, player.transform.position)).ToList();
        // When moving about is off, the message names the setting that turns it on.
        Say(args, $"{live.Count} stander(s) within {range:0} m; moving about is {(NpcMoveConfig.Enabled.Value ? "on" : "OFF (1 NPCs, Move About)")}:");
        foreach (var n in live.Take(40))
            Say(args, $"  {n.Id,-28} {Vector3.Distance(n.transform.position, player.transform.position),5:0.0} m  {n.RoamInfo}");
        if (live.Count > 40) Say(args, $"  ... and {live.Count - 40} more");
    }

    private static void RunServer(Terminal.ConsoleEventArgs args)
    {
        // Anything but "clear", or nothing at all, prints the status.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
        if (ZDOMan.instance == null) { Say(args, "no world"); return; }
        // Clear returns at once, without the status report.
        if (sub == "clear") { Say(args, $"removed {NpcSeeder.ClearTests()} test NPC(s)"); return; }
        var table = NpcTable.Current;
        Say(args, table == null
            ? "no NPC table in this world (made before the NPC file, or none given)"
            : $"table: {table.Npcs.Count} NPCs in {table.Towns.Count} towns (revision {table.Revision}, landmass {table.Landmass}, era {table.Era})");
        var counts = new SortedDictionary<string, int>();
        foreach (var zdo in NpcSeeder.AllZdos())
        {
            // Any prefab other than Stander is counted as the female stander.
            var kind = zdo.GetPrefab() == NpcPrefabHash.Stander
                ? NpcKeys.Stander
                : NpcKeys.StanderFemale;
            // Test objects get their own key, so they are counted apart from table-made ones; the
            // sorted dictionary keeps the keys in name order.
            if (zdo.GetBool(NpcKeys.Test, false)) kind += " (test)";
            counts[kind] = counts.TryGetValue(kind, out var c) ? c + 1 : 1;
        }
        Say(args, "NPC objects in the world: " + (counts.Count == 0 ? "none" : string.Join(", ", counts.Select(kv => $"{kv.Value} {kv.Key}"))));
        foreach (var line in RouteNet.Report()) Say(args, line);
        if (table != null)
            foreach (var t in table.Towns)
                Say(args, $"  {t.Name,-18} {t.Npcs,4} NPCs");
    }

    /// <summary>
    /// Shared by every parse and format here, so a number written on one machine reads the same on
    /// another whatever its locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

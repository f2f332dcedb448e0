/*
 * Turns the townsfolk console commands into key/value requests that go over a routed RPC. On the
 * server, the request is checked for admin rights, the matching PlacedPeople operation runs, and a
 * text answer is routed back to the asker. Each command handler parses its arguments into a
 * dictionary and adds what only the client knows, such as its position, facing or a pending
 * confirm id, then hands it to Send. RPC_Answer prints every answer line to the console and shows
 * the first as a centre message. _armedId and _armedAt carry a remove_at target from one answer to
 * the next remove_at call, which gives removal its two steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PeonsPeasants.Vendors;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// Putting townsfolk where you want them: pp_place / pp_here / pp_remove / pp_list / pp_roles,
    /// and the pp_place / pp_remove_at / pp_edit_at commands that the Peon hammer tools run.
    ///
    /// Every request is still gated: only an admin's console (or the host) can do anything, and the
    /// mod says so and does nothing for anyone else. pp_place, pp_remove_at and pp_edit_at are cheat
    /// commands, so devcommands have to be on for them.
    ///
    /// What actually happens runs on the server, asked over RPC.
    internal static class PlaceCommands
    {
        /// <summary>
        /// Request and answer RPC names; both ends register and invoke these exact strings, so
        /// changing one breaks the link between client and server.
        /// </summary>
        internal const string AskRpc = "PeonsPeasants_PlaceAsk";
        internal const string AnswerRpc = "PeonsPeasants_PlaceAnswer";

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. It is compared by
        /// reference, so a fresh instance gets registered again while repeated calls on the same
        /// one do nothing.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Numbers are written and parsed with the invariant culture, so a client whose locale uses
        /// a decimal comma still sends "12.5", which the server can read.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The id the server last returned as awaiting confirmation from remove_at; empty means
        /// nothing is armed.
        /// </summary>
        private static string _armedId = "";
        /// <summary>
        /// Realtime seconds when _armedId was set. Starting far in the past makes the confirm
        /// window check fail until something is actually armed.
        /// </summary>
        private static double _armedAt = -1000d;

        /// <summary>
        /// The trailing true on the place, remove_at and edit_at commands marks them as cheat
        /// commands; the others take no such flag.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand(CommandNames.Place,
                "role=<role> x=<x> z=<z> [y=] [a=] [name=] [female=0/1] [roam=stand|pace|wander] - places a townsperson (what the Peon hammer tools run). A cheat command: devcommands on. Admins.",
                Place, true);

            new Terminal.ConsoleCommand(CommandNames.RemoveAt,
                "x=<x> z=<z> - what the 'Peon remove' hammer tool runs: names the placed person nearest that spot, and removes them on a second use within 6 s. A cheat command: devcommands on. Admins.",
                RemoveAt, true);

            // edit_at needs no checks here: the server answers a missing x or z itself.
            new Terminal.ConsoleCommand(CommandNames.EditAt,
                "x=<x> z=<z> - what the 'Peon edit' hammer tool runs: shows the placed person nearest that spot and how to change them. A cheat command: devcommands on. Admins.",
                args => Send("edit_at", Kv(args)), true);

            new Terminal.ConsoleCommand(CommandNames.Set,
                "<id> [name=] [role=] [female=0/1] [body=] [roam=stand|pace|wander] - changes a person placed by hand. Admins.",
                Set);

            new Terminal.ConsoleCommand(CommandNames.Here,
                "<role> [name=] [female=0/1] [roam=stand|pace|wander] - places a townsperson where you stand, facing your way. Admins.",
                Here);

            new Terminal.ConsoleCommand(CommandNames.List,
                "[radius | all] - the people placed by hand near you (50 m), or all of them. Admins.",
                List);

            new Terminal.ConsoleCommand(CommandNames.Remove,
                "<id> - removes a person placed by hand (pp_list shows the ids). Admins.",
                Remove);

            new Terminal.ConsoleCommand(CommandNames.Roles,
                "The roles that can be placed, and what each one sells.",
                Roles);
        }

        /// <summary>
        /// Handlers read positional words under keys like "#1" (the first word) and named values
        /// under their own keys from what PlaceArgs.KeyValues returns.
        /// </summary>
        private static Dictionary<string, string> Kv(Terminal.ConsoleEventArgs args)
        {
            return PlaceArgs.KeyValues(args.Args);
        }

        // ---------------------------------------------------------------- the console commands

        private static void Place(Terminal.ConsoleEventArgs args)
        {
            var kv = Kv(args);
            // Only the coordinates are checked on the client; a missing or unknown role is
            // reported by the server.
            if (!kv.ContainsKey("x") || !kv.ContainsKey("z"))
            {
                Print("pp_place needs role=, x= and z= (the Peon hammer tools fill them in); pp_here places where you stand.");
                return;
            }
            Send("place", kv);
        }

        private static void RemoveAt(Terminal.ConsoleEventArgs args)
        {
            var kv = Kv(args);
            // Realtime is used so the window is measured in wall-clock seconds, the same clock
            // that set _armedAt.
            double now = Time.realtimeSinceStartupAsDouble;
            // The armed id is sent as confirm only inside the window. With ConfirmSeconds at 6,
            // arming at 100.0 and using the tool at 104.5 gives 4.5 <= 6, so confirm goes along;
            // at 107 it does not, and the server just arms again. The server removes only if
            // confirm matches the person nearest the new spot.
            if (_armedId.Length > 0 && now - _armedAt <= PlacedPick.ConfirmSeconds)
                kv["confirm"] = _armedId;
            Send("remove_at", kv);
        }

        private static void Set(Terminal.ConsoleEventArgs args)
        {
            var kv = Kv(args);
            // Without an id there is nothing to change, so the usage line is printed and no
            // request is sent.
            if (!kv.ContainsKey("#1"))
            {
                Print("Usage: pp_set <id> name=<name> role=<role> female=0/1 body=<body> roam=stand|pace|wander   (pp_list shows the ids; '_' in a name is a space)");
                return;
            }
            Send("set", kv);
        }

        private static void Here(Terminal.ConsoleEventArgs args)
        {
            var me = Player.m_localPlayer;
            if (me == null) { Print("You need to be in the world."); return; }
            var kv = Kv(args);
            if (!kv.ContainsKey("#1") && !kv.ContainsKey("role"))
            {
                Print("Usage: pp_here <role> [name=] [female=0/1] [roam=stand|pace|wander]   (pp_roles lists the roles)");
                return;
            }
            // A role= value wins over the first word; otherwise the first word is copied into role
            // so the server reads one key.
            if (!kv.ContainsKey("role")) kv["role"] = kv["#1"];
            // The round-trip "R" format sends the player's exact position. Sending y means the
            // server uses this height instead of looking up the ground.
            Vector3 f = me.transform.position;
            kv["x"] = f.x.ToString("R", Inv);
            kv["y"] = f.y.ToString("R", Inv);
            kv["z"] = f.z.ToString("R", Inv);
            // The player's yaw becomes the person's facing, so they look the way the player faced.
            kv["a"] = me.transform.eulerAngles.y.ToString("R", Inv);
            Send("place", kv);
        }

        private static void List(Terminal.ConsoleEventArgs args)
        {
            var kv = Kv(args);
            var me = Player.m_localPlayer;
            string scope = PlaceArgs.Get(kv, "#1");
            // With "all", or with no local player, no x is sent, and the server then lists
            // everyone rather than the people nearby.
            if (me != null && !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
            {
                kv["x"] = me.transform.position.x.ToString("R", Inv);
                kv["z"] = me.transform.position.z.ToString("R", Inv);
                // "pp_list 200" keeps its old meaning: a radius, not a word to ignore.
                if (scope != null && float.TryParse(scope, NumberStyles.Float, Inv, out var r))
                    kv["r"] = r.ToString("R", Inv);
            }
            // Any extra words the user typed are passed along unchanged with the added position.
            Send("list", kv);
        }

        private static void Remove(Terminal.ConsoleEventArgs args)
        {
            var kv = Kv(args);
            if (!kv.ContainsKey("#1"))
            {
                Print("Usage: pp_remove <id>   (pp_list shows the ids)");
                return;
            }
            Send("remove", kv);
        }

        private static void Roles(Terminal.ConsoleEventArgs args)
        {
            // Worked out on the client from its own VendorTable; a missing table passes null
            // through to RoleCatalog.Placeable.
            var roles = RoleCatalog.Placeable(VendorTable.Current?.roles.Keys);
            Print($"{roles.Count} roles can be placed (pp_here <role>, or the 'Peon <role>' hammer tools):");
            foreach (string r in roles)
            {
                var stock = VendorTable.Stock(r);
                // Up to five items are named, each by its name or by its prefab when the name is
                // empty. With eight stock rows the line reads "sells a, b, c, d, e and 3 more".
                string sells = stock.Count == 0 ? "keeps no shop" : "sells " + string.Join(", ", stock.Take(5).Select(row => string.IsNullOrEmpty(row.name) ? row.prefab : row.name))
                               + (stock.Count > 5 ? $" and {stock.Count - 5} more" : "");
                // Fixed column widths keep the role, title and stock columns aligned in the
                // console.
                Print($"  {r,-22} {RoleCatalog.Title(r, false),-26} {sells}");
            }
        }

        // ---------------------------------------------------------------- the RPCs

        internal static void EnsureRegistered()
        {
            // No routed RPC means no world session yet; the next Send tries again.
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn)
                return;
            // Recorded before registering, so a failed registration is not retried on the same
            // instance.
            _registeredOn = rpc;
            try
            {
                rpc.Register<ZPackage>(AskRpc, RPC_Ask);
                rpc.Register<ZPackage>(AnswerRpc, RPC_Answer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[place] RPCs: register failed: {e.Message}");
            }
        }

        private static void Send(string op, Dictionary<string, string> kv)
        {
            // Without a network session there is nobody to ask, the host included.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                Print("Not in a world.");
                return;
            }
            // Registration is done lazily here so the answer handler exists before any answer can
            // arrive.
            EnsureRegistered();
            var pkg = new ZPackage();
            // Package layout is version 1, op, pair count, then key and value strings. RPC_Ask
            // drops any other version.
            pkg.Write(1);
            pkg.Write(op);
            pkg.Write(kv.Count);
            foreach (var p in kv)
            {
                pkg.Write(p.Key);
                // A null value is written as empty, so the reader always finds a string in each
                // slot.
                pkg.Write(p.Value ?? "");
            }
            // Sent with no target; RPC_Ask ignores it on anything but the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, new object[] { pkg });
        }

        // Only the server holds the file, so only the server acts on a request.
        private static void RPC_Ask(long sender, ZPackage pkg)
        {
            // Only the server acts; a client that also receives the request returns at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // Starts as "?" so a failure before the op is read still logs something readable.
            string op = "?";
            try
            {
                if (pkg.ReadInt() != 1)
                    return;
                op = pkg.ReadString();
                int n = pkg.ReadInt();
                if (n < 0 || n > 32) return; // a malformed package should not get to ask for endless keys
                // Keys are matched case-insensitively, so "X=" and "x=" are the same key; a
                // repeated key keeps its last value.
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < n; i++)
                    kv[pkg.ReadString()] = pkg.ReadString();
                // The whole package is read before the rights check, so a refusal can name the op
                // in the log.
                string who = Who(sender, out bool admin);
                if (!admin)
                {
                    Plugin.Log.LogWarning($"[place] refused {op} from {who}: not an admin");
                    Answer(sender, false, "Only server admins can place, change or remove townsfolk.", "");
                    return;
                }

                bool ok = false;
                string remove = "";
                // Each PlacedPeople call returns the reply text and sets ok. Only remove_at fills
                // the armed id. An unknown op leaves ok false.
                string text = op switch
                {
                    "place"     => PlacedPeople.Place(kv, out ok),
                    "remove_at" => PlacedPeople.RemoveAt(kv, out ok, out remove),
                    "remove"    => PlacedPeople.Remove(PlaceArgs.Get(kv, "#1"), out ok),
                    "edit_at"   => PlacedPeople.EditAt(kv, out ok),
                    "set"       => PlacedPeople.Set(kv, out ok),
                    "list"      => PlacedPeople.List(kv, out ok),
                    _           => $"Unknown request '{op}'.",
                };
                // Only successful changes are logged, by their first answer line; list and edit_at
                // only read and are not logged.
                if (ok && op != "list" && op != "edit_at")
                    Plugin.Log.LogInfo($"[place] {who}: {text.Split('\n')[0]}");

                // edit_at is an answer, not an arming: only remove_at's answer is one.
                Answer(sender, ok, text, remove);
            }
            catch (Exception e)
            {
                // Any exception still gets an answer, so the asker is not left waiting for a reply
                // that never comes.
                Plugin.Log.LogError($"[place] a {op} request from {sender} failed: {e}");
                Answer(sender, false, "The server could not do that (see its log).", "");
            }
        }

        /// <summary>
        /// A sender equal to this process's own session id is the host's own console and counts as
        /// admin. Anyone else is admin only if ZNet's admin list holds their socket host name. An
        /// unknown peer, an empty host name or an exception means not admin.
        /// </summary>
        private static string Who(long sender, out bool admin)
        {
            admin = false;
            if (sender == ZDOMan.GetSessionID()) { admin = true; return "the host"; }
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return $"peer {sender}";
            try
            {
                string host = peer.m_socket?.GetHostName();
                admin = !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
            }
            catch { admin = false; }
            return $"{peer.m_playerName} ({sender})";
        }

        /// <summary>
        /// The write order here must match the read order in RPC_Answer: version, ok, text, armed
        /// id.
        /// </summary>
        private static void Answer(long target, bool ok, string text, string armed)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(ok);
            pkg.Write(text ?? "");
            pkg.Write(armed ?? "");
            // Routed to the asker only, not to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, AnswerRpc, new object[] { pkg });
        }

        private static void RPC_Answer(long sender, ZPackage pkg)
        {
            try
            {
                // A package of another version is dropped without a message.
                if (pkg.ReadInt() != 1) return;
                bool ok = pkg.ReadBool();
                string text = pkg.ReadString();
                string arm = pkg.ReadString();
                // An answer with an armed id remembers it and the time. Any other successful
                // answer clears it, while a failed one keeps a pending arm.
                if (arm.Length > 0) { _armedId = arm; _armedAt = Time.realtimeSinceStartupAsDouble; }
                else if (ok) _armedId = ""; // a finished removal leaves nothing to confirm
                // A console line per line of the answer, and the first line as a message under
                // the crosshair where the game's centre messages go.
                string[] lines = text.Split('\n');
                // lines[0] always exists, because Split returns at least one element even for
                // empty text.
                Say(lines[0]);
                foreach (string l in lines) Print(l);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[place] an answer from the server could not be read: {e.Message}");
            }
        }

        /// <summary>
        /// Any failure from the HUD is swallowed so that the console print that follows still
        /// happens.
        /// </summary>
        private static void Say(string text)
        {
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
            catch { }
        }

        /// <summary>
        /// The console line is optional and may fail silently, but the log line is always written,
        /// even when Console.instance is null.
        /// </summary>
        internal static void Print(string text)
        {
            try
            {
                Console.instance?.Print("[Peons] " + text);
            }
            catch { }
            Plugin.Log.LogInfo($"[place] {text}");
        }
    }
}

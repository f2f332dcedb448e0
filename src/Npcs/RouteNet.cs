/*
 * Two routed RPCs carry a walker's way. The machine running a walker calls Ask with the walker's
 * id and position. The server's RPC_Ask looks the walker up in the current routes book and builds
 * a package, a chunk of a world walker's way or a whole town-wander plan, and sends it back to
 * that machine only. There RPC_Give reads the package and passes the points to the waiting
 * NpcStroll. Separately, the server's Tick moves world walkers every 10 s when no nearby machine
 * owns them, keeping per-walker state in WorldWalkerState and writing position, rotation and goal
 * town into their ZDOs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    // The server works out the walkers' ways from the routes book and hands each walker its way when the machine that runs it asks.
    // It also walks the world walkers that no player is near.
    internal static class RouteNet
    {
        /// <summary>
        /// Every machine registers and invokes by these names, so both must be the same everywhere.
        /// </summary>
        internal const string AskRpc = "PeonsPeasants_RouteAsk";
        internal const string GiveRpc = "PeonsPeasants_RouteGive";

        /// <summary>
        /// Seconds of Time.time between two runs of Tick's walking; calls in between return at
        /// once.
        /// </summary>
        private const float AdvanceEvery = 10f;
        // How far one chunk of a world walker's way runs.
        private const float ChunkMetres = 450f;
        // How long a world walker rests at each end before going on, scaled by RestScale.
        private const float RestMin = 60f;
        private const float RestMax = 240f;
        // How long a town wanderer rests at a stop.
        private const float WanderRestMin = 8f;
        private const float WanderRestMax = 40f;
        /// <summary>
        /// Scales only the world walkers' rests; at 0.5 they rest 30 to 120 s. Town wanderer rests
        /// are not scaled.
        /// </summary>
        internal static float RestScale = 1f;

        /// <summary>
        /// One shared generator, behind Rnd, feeds both world and town planning.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        private static float Rnd() => (float)Rng.NextDouble();

        // Who asked for a way, by walker id, until the answer comes.
        private static readonly Dictionary<string, NpcStroll> Askers = new Dictionary<string, NpcStroll>(StringComparer.Ordinal);
        /// <summary>
        /// Time.time of the last answered ask per walker, for RPC_Ask's 0.8 s drop; cleared on each
        /// new registration.
        /// </summary>
        private static readonly Dictionary<string, float> LastAsk = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Planning state per world walker, kept across ticks and asks, and cleared together with
        /// Found when the world name changes.
        /// </summary>
        private static readonly Dictionary<string, WorldWalkerState> Worlds = new Dictionary<string, WorldWalkerState>(StringComparer.Ordinal);
        /// <summary>
        /// ZDO ids found by Locate, so the seeder search runs only when the kept one is no longer
        /// valid.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> Found = new Dictionary<string, ZDOID>(StringComparer.Ordinal);

        /// <summary>
        /// A new ZRoutedRpc instance makes Ready false until EnsureRegistered registers the
        /// handlers on it.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextAdvance;
        private static float _nextLog;
        private static string _forWorld;
        private static int _failures;

        internal static bool Ready => ZRoutedRpc.instance != null && ZRoutedRpc.instance == _registeredOn;

        internal static void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            // Registers at most once per instance.
            if (rpc == null || rpc == _registeredOn)
                return;
            try
            {
                rpc.Register<string, Vector3>(AskRpc, RPC_Ask);
                rpc.Register<string, ZPackage>(GiveRpc, RPC_Give);
                LastAsk.Clear();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[routes] RPCs: register failed: {e.Message}");
            }
            // Recorded after a failed attempt too, so each instance gets only one attempt.
            _registeredOn = rpc;
        }

        // ----- asking the server for a way, and taking the answer -----

        internal static bool Ask(NpcStroll who, string id, Vector3 at)
        {
            // False means nothing was sent. True only means the ask went out: the server may drop
            // it (throttled, disabled by config, unknown walker) and never answer.
            if (!Ready || who == null || string.IsNullOrEmpty(id))
                return false;
            // A later ask for the same id replaces the earlier asker, so only the latest NpcStroll
            // gets the answer.
            Askers[id] = who;
            ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, id, at);
            return true;
        }

        private static void RPC_Give(long sender, string id, ZPackage pkg)
        {
            try
            {
                // Answers for ids not asked for here are ignored. Removing the entry first means
                // each ask is answered at most once, even if the package then fails to read.
                if (!Askers.TryGetValue(id, out var w) || w == null)
                    return;
                Askers.Remove(id);

                // Read in the order Write wrote it: version, final flag, rest seconds, point
                // count, then x,z floats.
                int version = pkg.ReadInt();
                bool final = pkg.ReadBool();
                float rest = pkg.ReadSingle();
                int n = pkg.ReadInt();
                var pts = new List<float>(n * 2);
                // At most 20000 floats (10000 points) are read, whatever the count says.
                for (int i = 0; i < n * 2 && i < 20000; i++)
                    pts.Add(pkg.ReadSingle());

                // Checked only after the whole package is read; a version other than 1 still uses
                // up the ask.
                if (version != 1)
                    return;
                w.OnPlan(pts, final, rest);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[routes] a way from the server could not be read: {e.Message}");
            }
        }

        // ----- the server, walking -----

        private static double Now => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Only the server answers asks and walks walkers, and it needs ZDOMan to find their ZDOs.
        /// </summary>
        private static bool ServerReady => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

        private static WorldWalkerState StateOf(RouteWalker w)
        {
            // Created on first use from the walker's id and home town.
            if (!Worlds.TryGetValue(w.Id, out var s))
                Worlds[w.Id] = s = new WorldWalkerState(w.Id, w.Town);
            return s;
        }

        // ----- a walker asking for their way, answered on the server -----

        private static void RPC_Ask(long sender, string id, Vector3 at)
        {
            try
            {
                if (!ServerReady || string.IsNullOrEmpty(id))
                    return;
                var book = RouteBookStore.Current;
                if (book == null || !book.Walkers.TryGetValue(id, out var w))
                    return;
                // An ask for the same walker within 0.8 s of the last one is dropped.
                float t = Time.time;
                // For example, asks at t=10.0 and t=10.5: the second is dropped; one at t=10.9 is
                // answered. The time is stored before the config checks, so asks for disabled
                // walkers still count.
                if (LastAsk.TryGetValue(id, out var then) && t - then < 0.8f)
                    return;
                LastAsk[id] = t;

                if (w.World && !NpcMoveConfig.WorldWalkers.Value)
                    return;
                if (!w.World && !NpcMoveConfig.TownWanderers.Value)
                    return;

                var pkg = new ZPackage();
                // World walkers get the next chunk of up to 450 m, with a rest drawn from the
                // scaled range. Town wanderers get a whole plan marked final. When no plan can be
                // made, an empty final way with a 20 s rest is sent, so the asker still gets an
                // answer.
                if (w.World)
                {
                    var ch = StateOf(w).Ask(book, Now, at.x, at.z, ChunkMetres, RestMin * RestScale, RestMax * RestScale, Rnd);
                    Write(pkg, ch.Final, ch.RestAfter, ch.Pts);
                }
                else if (TownWander.Plan(book, w.Town, at.x, at.z, Rnd, WanderRestMin, WanderRestMax, out var wplan, out var wrest))
                    Write(pkg, true, wrest, wplan);
                else
                    Write(pkg, true, 20f, new List<float>());
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, GiveRpc, id, pkg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[routes] a walker's way for {id}: {e.Message}");
            }
        }

        private static void Write(ZPackage pkg, bool final, float rest, List<float> pts)
        {
            // Format version 1, which RPC_Give checks. The count is written as pairs, pts holding
            // x,z after each other.
            pkg.Write(1);
            pkg.Write(final);
            pkg.Write(rest);
            pkg.Write(pts.Count / 2);
            foreach (float v in pts)
                pkg.Write(v);
        }

        internal static void Tick()
        {
            // Runs on every machine before the server check, so clients also register the GiveRpc
            // handler.
            EnsureRegistered();
            if (!ServerReady || Time.time < _nextAdvance)
                return;
            // Set before the work, so even a failing run waits the full 10 s.
            _nextAdvance = Time.time + AdvanceEvery;

            try
            {
                if (!NpcMoveConfig.WorldWalkers.Value || !PeonsConfig.NpcsEnabled.Value)
                    return;

                var book = RouteBookStore.Current;
                string world = ZNet.World != null ? ZNet.World.m_worldName : "";
                // A new world name drops all walker state and found ZDOs.
                if (_forWorld != world)
                {
                    _forWorld = world;
                    Worlds.Clear();
                    Found.Clear();
                }
                if (book == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                    return;

                double now = Now;
                foreach (var w in book.Walkers.Values)
                {
                    if (!w.World)
                        continue;
                    // A walker with no ZDO yet is skipped until a later tick finds one.
                    ZDO z = Locate(w.Id);
                    if (z == null)
                        continue;

                    var st = StateOf(w);
                    // A machine that is near it runs it: nothing to walk here, only the time is noted.
                    if (z.HasOwner() && OwnerNear(z))
                    {
                        // The state notes the time even while another machine moves the walker.
                        st.LastAdvance = now;
                        continue;
                    }
                    // Only walkers whose roam kind is World are moved by the server.
                    if (z.GetInt(NpcKeys.RoamKind, 0) != (int)RoamKind.World)
                        continue;

                    var at = z.GetPosition();
                    float x = at.x, zz = at.z;
                    // Sync gets the ZDO's current position and the goal town stored on it before
                    // Advance works from that position.
                    st.Sync(book, now, x, zz, z.GetString(NpcKeys.RouteGoal, ""), Rnd);

                    // Advance moves x and zz at WalkerPace. False leaves the ZDO untouched this
                    // tick.
                    if (!st.Advance(book, now, NpcMoveConfig.WalkerPace.Value, RestMin * RestScale, RestMax * RestScale,
                        120f, Rnd, ref x, ref zz, out float yaw))
                        continue;
                    Put(z, x, zz, yaw, st);
                }

                // A line per found world walker, at most every 600 s, only when diagnostics are
                // on.
                if (PeonsConfig.NpcDiagnostics.Value && Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 600f;
                    foreach (var w in book.Walkers.Values)
                    {
                        if (!w.World || !Found.TryGetValue(w.Id, out var uid))
                            continue;
                        ZDO z = ZDOMan.instance.GetZDO(uid);
                        if (z == null)
                            continue;
                        Plugin.Log.LogInfo($"[routes] {w.Id}: ({z.GetPosition().x:0}, {z.GetPosition().z:0}), " +
                            (Worlds.TryGetValue(w.Id, out var st)
                                ? $"at {st.AtTown}, " + (st.GoalTown != null ? $"walking to {st.GoalTown}" : "resting")
                                : "not planned yet") +
                            (z.HasOwner() ? ", a player's machine has it" : ""));
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, because the counter is never reset.
                if (_failures++ == 0)
                    Plugin.Log.LogError($"[routes] moving the world walkers failed (logged once): {e}");
            }
        }

        /// <summary>
        /// Near means the walker lies in the active area around the owner's reference position:
        /// this machine's own for its session, otherwise the peer's. An owner that is not a known
        /// peer counts as not near.
        /// </summary>
        private static bool OwnerNear(ZDO z)
        {
            long owner = z.GetOwner();
            var at = z.GetPosition();
            if (owner == ZDOMan.GetSessionID())
                return ZNetScene.InActiveArea(at, ZNet.instance.GetReferencePosition());
            var peer = ZNet.instance.GetPeer(owner);
            return peer != null && ZNetScene.InActiveArea(at, peer.GetRefPos());
        }

        // Found once, then kept while the ZDO is valid.
        private static ZDO Locate(string id)
        {
            // A kept id is reused while its ZDO is valid. An invalid one is forgotten and the
            // seeder searched again.
            if (Found.TryGetValue(id, out var uid))
            {
                ZDO z = ZDOMan.instance.GetZDO(uid);
                if (z != null && z.IsValid())
                    return z;
                Found.Remove(id);
            }
            if (!NpcSeeder.TryFindZdo(id, out var at))
                return null;
            Found[id] = at.m_uid;
            return at;
        }

        private static void Put(ZDO z, float x, float zz, float yaw, WorldWalkerState st)
        {
            long me = ZDOMan.GetSessionID();
            // Set on the ground, a little above it.
            float gy = NpcSeeder.GroundHeightAt(x, zz) + 0.05f;
            bool isOwner = z.IsOwner();
            // Taken for the writes only when this machine does not own it already.
            if (!isOwner)
                z.SetOwner(me);
            z.SetPosition(new Vector3(x, gy, zz));
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            z.Set(NpcKeys.RouteGoal, st.GoalTown ?? "");
            // Given back if it was taken here, so the walker is left unowned as it was.
            if (!isOwner)
                z.SetOwner(0L);
        }

        // ----- diagnostics -----

        internal static List<string> Report()
        {
            var lines = new List<string>();
            // Off the server there is no book to report, even if a routes file exists.
            var book = ServerReady ? RouteBookStore.Current : null;
            if (book == null)
            {
                lines.Add("no routes book here (this machine does not run the world, or the world has no routes file)");
                return lines;
            }
            int world = 0;
            foreach (var w in book.Walkers.Values)
                if (w.World) world++;
            lines.Add($"routes: {book.Nodes.Count} nodes, {book.Edges.Count} edges, {book.Walkers.Count - world} town wanderers, {world} world walkers");
            foreach (var w in book.Walkers.Values)
            {
                if (!w.World)
                    continue;
                ZDO z = Locate(w.Id);
                if (z == null)
                {
                    lines.Add($"  {w.Id} ({w.Role}, from {w.Town}): no ZDO yet");
                    continue;
                }
                Worlds.TryGetValue(w.Id, out var st);
                lines.Add($"  {w.Id} ({w.Role}, from {w.Town}): ({z.GetPosition().x:0}, {z.GetPosition().z:0}), " +
                    (st != null
                        ? $"in {st.AtTown ?? "?"}, " + (st.GoalTown != null ? $"walking to {st.GoalTown}" + $" ({(st.Plan != null ? st.Plan.Length - st.S : 0f):0} m to go)" : "resting")
                        : "not planned") +
                    (z.HasOwner() ? $", owned by {z.GetOwner()}" : ", nobody owns it"));
            }
            return lines;
        }
    }
}

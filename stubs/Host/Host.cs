// The stand-in host: starts a world (game objects, plug-ins, scene, saved ZDOs, local player), runs frames, takes typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public sealed class Host
    {
        private const float WalkSpeed = 4f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // The game's singletons made by name (helper types may be MonoBehaviours or plain classes).
        private static readonly string[] Singletons =
            { "Localization", "ObjectDB", "EnvMan", "Console", "Chat", "MessageHud", "Hud", "Minimap", "Menu", "InventoryGui", "StoreGui" };
        private static Host s_current;

        public string Root { get; private set; }
        public string WorldName { get; private set; }
        public bool Running { get; private set; }

        public static Host Start(string root, string world, params string[] with)
        {
            if (s_current != null && s_current.Running) s_current.Quit();
            var host = new Host { Root = Path.GetFullPath(root), WorldName = world, Running = true };
            s_current = host;
            EngineLoop.Reset();
            SaveSystem.WorldsRoot = Path.Combine(host.Root, "worlds");

            // The game's objects: the network (ZDOMan, ZRoutedRpc, WorldGenerator with it), zones, the rest.
            ZNet.SetServer(true, false, false, world, "", new World(world));
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_Game").AddComponent<Game>();
            Assembly game = typeof(ZNet).Assembly;
            foreach (string name in Singletons)
            {
                Type t = game.GetType(name);
                if (t != null && typeof(MonoBehaviour).IsAssignableFrom(t)) new GameObject("_" + name).AddComponent(t);
            }

            // The plug-ins: the mod first, then what was asked for.
            var plugins = new List<Type>();
            Type mod = Type.GetType("PeonsPeasants.Plugin, PeonsPeasants");
            if (mod != null) plugins.Add(mod); else EngineLoop.Print("[host] the mod (PeonsPeasants.Plugin) was not found");
            foreach (string w in with ?? Array.Empty<string>())
            {
                if (w == "infinity_hammer")
                {
                    Type t = game.GetType("InfinityHammer.Plugin")
                        ?? game.GetTypes().FirstOrDefault(x => x.Namespace == "InfinityHammer" && typeof(BaseUnityPlugin).IsAssignableFrom(x));
                    if (t != null) plugins.Add(t); else EngineLoop.Print("[host] the Infinity Hammer stand-in was not found: not loaded");
                }
                else if (w == "backpacks")
                {
                    string dll = Path.Combine(Path.GetDirectoryName(game.Location) ?? "", "Backpacks.dll");
                    if (File.Exists(dll))
                        plugins.AddRange(Assembly.LoadFrom(dll).GetTypes().Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract));
                    else EngineLoop.Print("[host] Backpacks.dll is not beside Stubs.dll: backpacks not loaded");
                }
                else EngineLoop.Print("[host] unknown --with " + w);
            }
            Chainloader.Start(host.Root, plugins.ToArray());

            // The scene: prefabs registered in ZNetScene.Awake (the mod's postfix adds its own).
            ScenePrefabs.Build(out List<GameObject> prefabs);
            var sceneGo = new GameObject("_ZNetScene");
            sceneGo.SetActive(false);
            ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            sceneGo.SetActive(true);

            ZNet.instance.LoadWorld();

            // The local player, on the ground at the saved spot or at (0, 0).
            Vector3 at = ZNet.instance.m_savedPlayerPos ?? Vector3.zero;
            at.y = Ground(at.x, at.z);
            GameObject pgo = Object.Instantiate(scene.GetPrefab("Player"), at, Quaternion.identity);
            pgo.name = "Player";
            Player.m_localPlayer = pgo.GetComponent<Player>();
            ZNet.instance.SetReferencePosition(at);

            host.Step();
            return host;
        }

        private static float Ground(float x, float z)
        { return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f; }

        // One frame: the game's own update (time, routed RPCs, zones, scene), then the engine's frame.
        private void Step()
        {
            Vector3 at = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                at = me.transform.position;
                ZNetView view = me.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().SetPosition(at);
            }
            Guard("ZNet", () => { if (ZNet.instance != null) { ZNet.instance.SetReferencePosition(at); ZNet.instance.UpdateNet(EngineLoop.FrameStep); } });
            Guard("ZoneSystem", () => { if (ZoneSystem.instance != null) ZoneSystem.instance.UpdateZones(at); });
            Guard("ZNetScene", () => { if (ZNetScene.instance != null) ZNetScene.instance.UpdateScene(at); });
            EngineLoop.Frame();
        }

        private static void Guard(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { EngineLoop.Print("[Error  : Unity Log] " + what + ": " + e); }
        }

        public void Wait(float seconds)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds / EngineLoop.FrameStep));
            for (int i = 0; i < n && Running; i++) Step();
        }

        public void Line(string line)
        {
            if (!Running) return;
            line = (line ?? "").Trim();
            EngineLoop.Print("> " + line);
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = w.Length > 0 ? w[0].ToLowerInvariant() : "";
            try
            {
                switch (verb)
                {
                    case "": break;
                    case "quit": Quit(); return;
                    case "goto":
                        if (w.Length < 3 || !float.TryParse(w[1], NumberStyles.Float, Inv, out float gx) || !float.TryParse(w[2], NumberStyles.Float, Inv, out float gz))
                            EngineLoop.Print("usage: goto X Z");
                        else { Walk(gx, gz); return; }
                        break;
                    case "wait":
                        if (w.Length < 2 || !float.TryParse(w[1], NumberStyles.Float, Inv, out float s)) EngineLoop.Print("usage: wait SECONDS");
                        else { Wait(s); return; }
                        break;
                    case "use": ZInput.SetButton("Use"); break;
                    case "altuse": ZInput.SetButton("AltPlace"); ZInput.SetButton("Use"); break;
                    case "hover": Hover(); break;
                    case "screen":
                        string screen = EngineLoop.ScreenText();
                        foreach (string l in screen.Split('\n')) if (l.Length > 0) EngineLoop.Print(l.TrimEnd('\r'));
                        if (screen.Length == 0) EngineLoop.Print("(nothing on the screen)");
                        break;
                    case "click": Click(w); break;
                    case "type": EngineLoop.Type(line.Length > 5 ? line.Substring(5) : ""); break;
                    case "key":
                        string k = w.Length > 1 ? w[1].ToLowerInvariant() : "";
                        if (k == "escape" || k == "esc") EngineLoop.Key(KeyCode.Escape);
                        else if (k == "return" || k == "enter") EngineLoop.Key(KeyCode.Return);
                        else EngineLoop.Print("usage: key escape|return");
                        break;
                    case "give": Give(w); break;
                    case "inventory": ListInventory(); break;
                    default:
                        if (Console.instance != null) Console.instance.TryRunCommand(line);
                        else EngineLoop.Print("no console");
                        break;
                }
            }
            catch (Exception e) { EngineLoop.Print("[host] " + line + ": " + e); }
            Settle();
        }

        // At least one frame, and more while routed calls are under way (a call and its answer), up to 10.
        private void Settle()
        {
            Step();
            for (int i = 0; i < 10 && Running && ZRoutedRpc.instance != null && ZRoutedRpc.instance.HasPending; i++) Step();
        }

        private void Walk(float x, float z)
        {
            Player me = Player.m_localPlayer;
            if (me == null) { EngineLoop.Print("no local player"); Settle(); return; }
            float step = WalkSpeed * EngineLoop.FrameStep;
            while (Running && me != null)
            {
                Vector3 p = me.transform.position;
                var to = new Vector2(x - p.x, z - p.z);
                float d = to.magnitude;
                if (d <= step) { p.x = x; p.z = z; }
                else
                {
                    p.x += to.x / d * step;
                    p.z += to.y / d * step;
                    me.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.y));
                }
                p.y = Ground(p.x, p.z);
                // The position is set straight onto the terrain height each frame, with no physics
                // or collisions, unlike the game, where the character moves through its Rigidbody;
                // at 4 m/s and 0.02 s frames it advances 0.08 m per frame.
                me.transform.position = p;
                Step();
                if (d <= step) break;
            }
            if (me != null) EngineLoop.Print(string.Format(Inv, "[host] at ({0:0.#}, {1:0.#}, {2:0.#})", me.transform.position.x, me.transform.position.y, me.transform.position.z));
            Settle();
        }

        private static void Hover()
        {
            Player me = Player.m_localPlayer;
            string text = me != null ? me.HoverText() : "";
            EngineLoop.Print(string.IsNullOrEmpty(text) ? "(nothing to hover)" : text);
        }

        private static void Click(string[] w)
        {
            if (w.Length < 3 || !float.TryParse(w[1], NumberStyles.Float, Inv, out float x) || !float.TryParse(w[2], NumberStyles.Float, Inv, out float y))
            { EngineLoop.Print("usage: click X Y [right] [shift|ctrl]"); return; }
            var mods = w.Skip(3).Select(s => s.ToLowerInvariant()).ToList();
            EngineLoop.Click(x, y, mods.Contains("right"), mods.Contains("shift"), mods.Contains("ctrl"));
        }

        private static void Give(string[] w)
        {
            Player me = Player.m_localPlayer;
            int n = 1;
            if (w.Length < 2 || (w.Length > 2 && !int.TryParse(w[2], NumberStyles.Integer, Inv, out n)))
            { EngineLoop.Print("usage: give PREFAB N"); return; }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(w[1]) : null;
            if (me == null || prefab == null) { EngineLoop.Print("[host] no item " + w[1]); return; }
            // The game's AddItem(prefab, amount) adds up to one stack: a stack at a time.
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            int stack = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            int given = 0;
            while (given < n && me.GetInventory().AddItem(prefab, Mathf.Min(stack, n - given))) given += Mathf.Min(stack, n - given);
            EngineLoop.Print(given == n ? "[host] gave " + n + " " + w[1] : "[host] gave " + given + " of " + n + " " + w[1] + ": no room for the rest");
        }

        private static void ListInventory()
        {
            Player me = Player.m_localPlayer;
            if (me == null) { EngineLoop.Print("no local player"); return; }
            var items = me.GetInventory().GetAllItems();
            EngineLoop.Print("[host] inventory: " + items.Count + " stack(s)");
            foreach (ItemDrop.ItemData it in items)
                EngineLoop.Print("  " + (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name) + " x" + it.m_stack);
        }

        public void Quit()
        {
            if (!Running) return;
            Running = false;
            try
            {
                if (ZNet.instance != null)
                {
                    ZNet.instance.Save(true);
                    ZNet.instance.Shutdown(false);
                }
            }
            catch (Exception e) { EngineLoop.Print("[host] saving the world: " + e); }
            Chainloader.Stop();
            EngineLoop.Reset();
            Player.m_localPlayer = null;
            if (s_current == this) s_current = null;
        }
    }
}

/*
 * Public entry point for other code to look up NPCs and hook into interactions with them. NpcRef
 * is an immutable snapshot of one NPC's identity and position, with null strings stored as empty.
 * Lookups read the current NPC table, proximity searches read live NPC components, and ZDO lookups
 * go through the seeder. Static delegate hooks and the Interacted event let outside code react to
 * NPCs. Handled, Verb and Extra combine those hooks with shop wiring to decide what a use does and
 * what the hover text shows. A hook that throws is logged and treated as giving no answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PeonsPeasants.Npcs;

namespace PeonsPeasants
{
    public sealed class NpcRef
    {
        public string Id { get; }

        public string Role { get; }

        public string Town { get; }

        public string Name { get; }

        public string Title { get; }

        public bool Female { get; }

        public ZDOID Zdo { get; }

        public Vector3 Position { get; }

        /// <summary>
        /// For example, Name "Bren" and Title "the Miller" give "Bren the Miller"; an empty Title
        /// gives just the name. Title is never null because the constructor replaces null with "".
        /// </summary>
        public string DisplayName => Title.Length > 0 ? Name + " " + Title : Name;

        public NpcRef(string id, string role, string town, string name, string title,
                      bool female, ZDOID zdo, Vector3 position)
        {
            Id = id ?? "";
            Role = role ?? "";
            Town = town ?? "";
            Name = name ?? "";
            Title = title ?? "";
            Female = female;
            Zdo = zdo;
            Position = position;
        }

        public override string ToString() => $"{Id} ({DisplayName}, {Role}, {Town})";
    }

    public static class PeonsNpcs
    {
        public const string IdKey = NpcKeys.Id;

        public static event Action<NpcRef, bool> Interacted;

        /// <summary>
        /// Builds a new list on each call, which is empty when no table is loaded. The refs come
        /// from table data, so Zdo is ZDOID.None and Position is the stored spawn point.
        /// </summary>
        public static IReadOnlyList<NpcRef> All()
        {
            var list = new List<NpcRef>();
            var table = NpcTable.Current;
            if (table == null) return list;
            foreach (var def in table.Npcs) list.Add(Of(def));
            return list;
        }

        /// <summary>
        /// Also returns false for a null or empty id, without consulting the table.
        /// </summary>
        public static bool TryGet(string id, out NpcRef npc)
        {
            npc = null;
            var table = NpcTable.Current;
            if (table == null || string.IsNullOrEmpty(id)) return false;
            if (table.ById.TryGetValue(id, out var def)) { npc = Of(def); return true; }
            return false;
        }

        public static bool TryGetZdo(string id, out ZDO zdo) => NpcSeeder.TryFindZdo(id, out zdo);

        /// <summary>
        /// Prefers the live ZDO position, which follows the NPC in the world, and falls back to the
        /// table's stored position. When neither is found, it returns false with Vector3.zero.
        /// </summary>
        public static bool TryGetPosition(string id, out Vector3 position)
        {
            position = Vector3.zero;
            if (TryGetZdo(id, out var zdo)) { position = zdo.GetPosition(); return true; }
            if (TryGet(id, out var npc)) { position = npc.Position; return true; }
            return false;
        }

        /// <summary>
        /// Scans only NPC components that are currently live, not the table, so NPCs that aren't
        /// loaded are never returned. The range test is inclusive and results are sorted nearest
        /// first; with range 10, NPCs at distances 12, 3 and 10 give the ones at 3 and then 10.
        /// </summary>
        public static List<NpcRef> Near(Vector3 point, float range)
        {
            var hits = new List<(float d, NpcRef r)>();
            foreach (var npc in PeonsNpc.Live)
            {
                if (npc == null) continue;
                float d = Vector3.Distance(npc.transform.position, point);
                if (d <= range) hits.Add((d, npc.AsRef()));
            }
            hits.Sort((a, b) => a.d.CompareTo(b.d));
            var result = new List<NpcRef>(hits.Count);
            foreach (var h in hits) result.Add(h.r);
            return result;
        }

        /// <summary>
        /// X and Z come straight from the definition, while Y is computed by NpcSeeder.PostY.
        /// </summary>
        private static NpcRef Of(NpcDef d) =>
            new NpcRef(d.Id, d.Role, d.Town, d.Name, d.Title, d.Female,
                       ZDOID.None, new Vector3(d.X, NpcSeeder.PostY(d), d.Z));

        internal static void RaiseInteracted(NpcRef npc, bool alt)
        {
            // Copies the delegate first so unsubscribing during the raise has no effect, and calls
            // each handler separately so one that throws does not stop the rest.
            var handlers = Interacted;
            if (handlers == null) return;
            foreach (Action<NpcRef, bool> handler in handlers.GetInvocationList())
            {
                try { handler(npc, alt); }
                catch (Exception e)
                { Plugin.Log?.LogWarning($"[npcs] a PeonsNpcs.Interacted handler threw: {e.Message}"); }
            }
        }

        public static Func<NpcRef, bool, bool> InteractHandler;

        public static Func<NpcRef, Humanoid, ItemDrop.ItemData, bool> UseItemHandler;

        /// <summary>
        /// By default returns 0 for every id.
        /// </summary>
        public static Func<string, int> MarkerFor = _ => 0;

        private static bool External(NpcRef npc, bool alt)
        {
            // A null or throwing handler counts as "not handled".
            try { return InteractHandler != null && InteractHandler(npc, alt); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[npcs] PeonsNpcs.InteractHandler threw: {e.Message}"); return false; }
        }

        public static Func<NpcRef, string> UseVerb;

        private static string ExternalVerb(NpcRef npc)
        {
            try { return UseVerb?.Invoke(npc); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[npcs] PeonsNpcs.UseVerb threw: {e.Message}"); return null; }
        }

        /// <summary>
        /// With alt, the shop gets the first chance, then the external handler. Without alt, the
        /// shop opens only if the external handler declines. For example, a plain use on a
        /// shopkeeper whose handler returns true goes to the handler, and no shop opens.
        /// </summary>
        internal static bool Handled(NpcRef npc, bool alt)
        {
            if (alt && PeonsWiring.TryOpenShop(npc)) return true;
            if (External(npc, alt)) return true;
            return !alt && PeonsWiring.TryOpenShop(npc);
        }

        /// <summary>
        /// An external verb always wins. Without one, shop NPCs get "Trade" and other NPCs get
        /// null.
        /// </summary>
        internal static string Verb(NpcRef npc)
        {
            string v = ExternalVerb(npc);
            if (v == null)
            {
                if (!PeonsWiring.Shop(npc)) return null;
                v = "Trade";
            }
            return v;
        }

        internal static string Extra(NpcRef npc)
        {
            const string tradeHint = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Trade";
            string extra;
            try { extra = HoverExtra?.Invoke(npc); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[npcs] PeonsNpcs.HoverExtra threw: {e.Message}"); extra = null; }
            // When a shop NPC also has an external verb, plain use goes to the handler, so the
            // alt+use trade hint is added on its own line after any external text.
            if (PeonsWiring.Shop(npc) && ExternalVerb(npc) != null)
                extra = string.IsNullOrEmpty(extra) ? tradeHint : extra + "\n" + tradeHint;
            return extra;
        }

        public static Func<NpcRef, string> HoverExtra;
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// What a provider of alternate NPC bodies is handed: the NPC, the body id asked for, and
    /// the NPC's role.
    /// </summary>
    internal sealed class NpcBodyHost
    {
        internal readonly MonoBehaviour Npc;
        internal readonly string BodyId;
        internal readonly string Role;
        internal NpcBodyHost(MonoBehaviour npc, string bodyId, string role) { Npc = npc; BodyId = bodyId; Role = role; }

        internal Transform Root => Npc.transform;

        /// <summary>The NPC id stored on the ZDO, or empty when there is none.</summary>
        internal string Id
        {
            get
            {
                var nview = Root.GetComponent<ZNetView>();
                // The id is empty, never null, when the view is missing, invalid, or carries no
                // id.
                return nview != null && nview.IsValid() ? nview.GetZDO().GetString(NpcKeys.Id, "") : "";
            }
        }

        /// <summary>
        /// Turns off the rig's own renderers and LOD groups. Children of <paramref name="keep"/>
        /// are left alone, which is where a provider's own body sits.
        /// </summary>
        internal void HideDonor(Transform keep = null)
        {
            // IsChildOf is also true for keep itself, so the provider's body root keeps its
            // renderer. Repeated calls turn off again any renderer switched back on meanwhile.
            foreach (var r in Root.GetComponentsInChildren<Renderer>(true))
                if (keep == null || !r.transform.IsChildOf(keep)) r.enabled = false;
            foreach (var lod in Root.GetComponentsInChildren<LODGroup>(true))
                if (keep == null || !lod.transform.IsChildOf(keep)) lod.enabled = false;
        }
    }

    /// <summary>
    /// The registry alternate bodies come in through: each registered provider is asked in turn
    /// about an NPC's body id, and the first one that attaches a body wins.
    /// </summary>
    static class NpcBodies
    {
        static readonly List<INpcBodyProvider> Providers = new List<INpcBodyProvider>();
        static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Null and repeated registrations are ignored. Providers are asked in the order they
        /// registered.
        /// </summary>
        internal static void Register(INpcBodyProvider provider) { if (provider != null && !Providers.Contains(provider)) Providers.Add(provider); }

        internal static void Apply(MonoBehaviour npc, string bodyId, string role)
        {
            // No id means no provider is asked, and the placeholder body stays.
            if (string.IsNullOrEmpty(bodyId)) return;
            try
            {
                var host = new NpcBodyHost(npc, bodyId, role);
                foreach (var provider in Providers)
                {
                    // A provider that handles the id but fails to attach passes it on to the next.
                    if (provider.Handles(bodyId) && provider.Attach(host)) return; // one body per rig
                }
                // No provider took the id: the placeholder body stays.
                if (PeonsConfig.NpcDiagnostics.Value && Reported.Add(bodyId))
                    Plugin.Log.LogInfo($"[npcs] no body provider for \"{bodyId}\": the placeholder body stays");
            }
            catch (Exception e)
            {
                // Only the message is logged, and the NPC keeps whatever body it had.
                Plugin.Log.LogWarning($"[npcs] body \"{bodyId}\" for {npc.name}: {e.Message}");
            }
        }
    }
}

using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>The stable hashes of the two NPC prefabs' names.</summary>
    internal static class NpcPrefabHash
    {
        internal static readonly int Stander = NpcKeys.Stander.GetStableHashCode();
        internal static readonly int StanderFemale = NpcKeys.StanderFemale.GetStableHashCode();
    }

    /// <summary>
    /// The NPC prefabs: clones of the game's placeholder bodies (Haldor's for the men, Hildir's
    /// for the women) carrying PeonsNpc and NpcStroll, registered with the net scene.
    /// </summary>
    internal static class NpcPrefabs
    {
        // The clones sit under an inactive holder, so they never wake as prefabs.
        private static GameObject s_holder;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class RegisterPatch
        {
            private static void Postfix(ZNetScene __instance) { Register(__instance); }
        }

        internal static void Register(ZNetScene scene)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("PeonsPeasants_Prefabs");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }
            Add(scene, NpcKeys.Stander, NpcPrefabHash.Stander, "Haldor");
            Add(scene, NpcKeys.StanderFemale, NpcPrefabHash.StanderFemale, "Hildir");
        }

        private static void Add(ZNetScene scene, string name, int hash, string donor)
        {
            if (scene.GetPrefab(hash) != null) return;
            GameObject from = scene.GetPrefab(donor);
            if (from == null)
            {
                Plugin.Log.LogError($"[npcs] the game has no {donor} to make {name} from: its NPCs are skipped");
                return;
            }
            GameObject prefab = Object.Instantiate(from, s_holder.transform, false);
            prefab.name = name;
            prefab.AddComponent<PeonsNpc>();
            prefab.AddComponent<NpcStroll>();
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
            if (PeonsConfig.NpcDiagnostics.Value)
                Plugin.Log.LogInfo($"[npcs] prefab {name} from {donor}: "
                    + string.Join(", ", prefab.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name)));
        }
    }
}

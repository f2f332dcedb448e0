// Stand-in for HarmonyX's Harmony.UnpatchSelf, missing from Lib.Harmony: unpatches what this instance's Id patched.
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(method);
                if (info != null && info.Owners.Contains(harmony.Id)) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            }
        }
    }
}

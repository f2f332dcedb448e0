/*
 * Gathers, as string constants, the keys under which values are stored on an NPC, each key
 * starting with the same prefix.
 */
namespace PeonsPeasants.Npcs;

/// Keys of the values stored on an NPC.
internal static class NpcKeys
{
    /// <summary>
    /// A stored value is found again only by its exact key string, so changing a constant's text
    /// leaves values already stored under the old text unreachable through it.
    /// </summary>
    internal const string Stander = "PeonsPeasants_Stander";
    internal const string StanderFemale = "PeonsPeasants_StanderFemale";
    internal const string Id = "PeonsPeasants_NpcId";
    internal const string Name = "PeonsPeasants_Name";
    internal const string Title = "PeonsPeasants_Title";
    internal const string Role = "PeonsPeasants_Role";
    internal const string Town = "PeonsPeasants_Town";
    internal const string Body = "PeonsPeasants_Body";
    internal const string Rev = "PeonsPeasants_Rev";
    internal const string Family = "PeonsPeasants_Family";
    internal const string Female = "PeonsPeasants_Female";
    internal const string Ground = "PeonsPeasants_Ground";
    internal const string Test = "PeonsPeasants_NpcTest";
    internal const string Extra = "PeonsPeasants_NpcExtra";
    internal const string RoamRev = "PeonsPeasants_RoamRev";
    internal const string RoamKind = "PeonsPeasants_RoamKind";
    internal const string Roam = "PeonsPeasants_Roam";
    internal const string RoamHome = "PeonsPeasants_RoamHome";
    internal const string RouteGoal = "PeonsPeasants_RouteGoal";
    internal const string RoamVel = "PeonsPeasants_RoamVel";
}

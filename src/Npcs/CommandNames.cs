using System;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// Every console command the plugin registers, named once.
    /// </summary>
    internal static class CommandNames
    {
        internal const string Npc        = "pp_npc";
        internal const string NpcAt      = "pp_npc_at";
        internal const string NpcServer  = "pp_npc_server";
        internal const string NpcMotion  = "pp_npc_motion";

        internal const string Place      = "pp_place";
        internal const string RemoveAt   = "pp_remove_at";
        internal const string EditAt     = "pp_edit_at";
        internal const string Set        = "pp_set";
        internal const string Here       = "pp_here";
        internal const string List       = "pp_list";
        internal const string Remove     = "pp_remove";
        internal const string Roles      = "pp_roles";

        /// <summary>
        /// A new command must be added here too; each name appears once.
        /// </summary>
        internal static readonly string[] All =
        {
            Npc, NpcAt, NpcServer, NpcMotion,
            Place, RemoveAt, EditAt, Set, Here, List, Remove, Roles
        };

        /// <summary>
        /// The commands a hammer frame's crosshair aims.
        /// </summary>
        internal static readonly string[] HammerFacing =
        {
            Place, RemoveAt, EditAt
        };

        /// <summary>
        /// Whether <paramref name="name"/> is one of the hammer-facing commands, matched exactly
        /// (case-sensitively).
        /// </summary>
        internal static bool IsCheat(string name)
        {
            // Array.IndexOf compares with ordinary string equality, so case matters, and a null
            // name is not found.
            return Array.IndexOf(HammerFacing, name) >= 0;
        }

    }
}

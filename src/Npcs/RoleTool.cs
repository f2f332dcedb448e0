using System.Collections.Generic;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// A role, its icon and the items it sells.
    /// </summary>
    internal sealed class RoleTool
    {
        internal string Role;
        internal string Icon;
        /// <summary>
        /// Starts as an empty list, so Sells is never null on a new tool.
        /// </summary>
        internal List<string> Sells = new List<string>();
    }
}

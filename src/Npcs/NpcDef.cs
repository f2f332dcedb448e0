using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>One peon as the script defines it.</summary>
    internal sealed class NpcDef
    {
        internal string Id = "", Role = "", Town = "", Name = "", Title = "", Family = "";
        internal string Archetype = "S", Kit = "";
        internal bool Female;
        internal string Body = "", Prop = "";
        internal float X, Y, Z, Yaw;
        internal int Home, Walk;
        internal bool Placed;
        internal string Move = "stand";
        internal string Ground = "terrain";
        internal bool AbsoluteY, Still;
        internal float RoamMetres;
        internal string Lens = "";
        /// <summary>
        /// Name "N" with title "T" gives "N T"; with no title it is the name alone.
        /// </summary>
        internal string DisplayName { get { return Title.Length > 0 ? Name + " " + Title : Name; } }
    }

    /// <summary>
    /// A town: its id and name, the rectangles (centre x, z and half-widths) its zone is
    /// made of, and how many peons belong to it.
    /// </summary>
    internal sealed class TownDef
    {
        internal string Id = "", Name = "";
        internal readonly List<float[]> Zone = new List<float[]>();
        internal int Npcs;
        internal bool Contains(Vector3 p)
        {
            foreach (float[] z in Zone)
                if (Mathf.Abs(p.x - z[0]) <= z[2] && Mathf.Abs(p.z - z[1]) <= z[3]) return true;
            return false;
        }
    }
}

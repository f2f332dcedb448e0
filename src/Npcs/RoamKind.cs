namespace PeonsPeasants.Npcs;

/// How an NPC moves about.
internal enum RoamKind
{
    /// <summary>
    /// The numbers are fixed explicitly, so reordering members keeps their values.
    /// </summary>
    Stand = 0,
    Pace = 1,
    Wander = 2,
    Town = 3,
    World = 4,
    Stall = 5,
    Fire = 6,
}

namespace PeonsPeasants.Npcs;

/// Something that can dress an NPC in a body of its own.
internal interface INpcBodyProvider
{
    bool Handles(string bodyId);
    bool Attach(NpcBodyHost host);
}

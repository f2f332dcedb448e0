namespace PeonsPeasants.Npcs;

/// What a roaming NPC asks of the world around him.
internal interface IRoamWorld
{
    bool Ground(float x, float z, float hintY, out float y);
    bool Free(float x, float y, float z);
    bool Covered(float x, float y, float z);
}

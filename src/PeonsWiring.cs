namespace PeonsPeasants;

using PeonsPeasants.Npcs;
using PeonsPeasants.Vendors;

// Whether a townsperson keeps a shop, and the opening of it.
internal static class PeonsWiring
{
    // A townsperson keeps a shop
    internal static bool Shop(NpcRef n) {
        // The setting is read on every call, so turning Vendors off closes shops without a
        // restart.
        return n != null && PeonsConfig.Vendors.Value && VendorTable.HasShop(n.Role);
    }

    // Opens a townsperson's shop; false when there is none.
    internal static bool TryOpenShop(NpcRef n) {
        if (!Shop(n)) return false;
        VendorWindow.Open(n);
        return true;
    }
}

/*
 * Holds the build's version string as a compile-time constant.
 */
namespace PeonsPeasants;

internal static class PeonsBuild
{
    internal const string Version = "0.1.1";
}

/*
 * Lists four frame styles, each pinned to an explicit integer value.
 */
namespace SharedUI;

internal enum FrameStyle
{
    Gilt = 0,
    Runic = 1,
    Serpent = 2,
    Ironbound = 3,
}

/*
 * Signed HRESULT values that other code compares against Exception.HResult to pick messages.
 */
namespace ArcInstaller;

static class HResults
{
    internal static readonly int NO_INTERNET = unchecked((int)0x80072EE7);

    internal static readonly int NOT_FOUND = unchecked((int)0x80190194);

    internal static readonly int NO_SPACE = unchecked((int)0x80070070);
}

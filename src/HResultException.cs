/*
 * Wraps fixed installer HRESULT codes in reusable exception instances, storing each unsigned code
 * bit-for-bit in the signed HResult.
 */
using System;

namespace ArcInstaller;

public class HResultException : Exception
{
    /// <summary>
    /// The cast keeps the bits, so a code such as 0x80BC0001u reads back as a negative int.
    /// </summary>
    public HResultException(uint hresult) => HResult = (int)hresult;

    /// <summary>
    /// Issue only on WinUI 3, see https://github.com/microsoft/WindowsAppSDK/issues/3010
    /// </summary>
    public static readonly HResultException ApplicationInUse = new HResultException(0x80BC0000u);

    public static readonly HResultException UnableToRegisterPackage = new HResultException(0x80BC0001u);

    public static readonly HResultException UnsupportedOperatingSystem = new HResultException(0x80BC0002u);
}

/*
 * Declares the two purposes a library package is made for.
 */
namespace TorlaVo.KiCad.Core;

public enum LibraryPackagePurpose
{
    ClipboardPlacement,
    NativeHttp,
}

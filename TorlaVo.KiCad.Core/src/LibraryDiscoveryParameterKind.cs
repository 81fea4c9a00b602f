/*
 * Declares the three kinds a library discovery parameter can take.
 */
namespace TorlaVo.KiCad.Core;

public enum LibraryDiscoveryParameterKind
{
    Numeric,
    Enumeration,
    Boolean,
}

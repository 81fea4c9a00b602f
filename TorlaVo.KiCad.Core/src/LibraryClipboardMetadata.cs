/*
 * Declares an immutable positional record that groups a format version, identifiers, units, pins,
 * fields and boolean flags into one value.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Generated equality compares the three list properties by reference, so separate lists with equal
/// contents make instances unequal.
/// </summary>
public sealed record LibraryClipboardMetadata(
    int FormatVersion,
    string SymbolId,
    string SymbolName,
    string FootprintId,
    bool NonPhysical,
    IReadOnlyList<int> Units,
    IReadOnlyList<LibraryClipboardPin> Pins,
    bool InBom,
    bool OnBoard,
    bool ExcludeFromSim,
    string ReferencePrefix,
    IReadOnlyList<LibraryClipboardField> Fields,
    bool RegenerateInstanceUuids,
    bool RegeneratePinUuids,
    string NativeClipboardFormat
);

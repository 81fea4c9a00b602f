/*
 * Positional record pairing a symbol library alias and text with hash strings.
 */
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core
{
/// <summary>
/// Record equality compares InputHashes by reference, not by contents.
/// </summary>
public sealed record LibraryPinnedSymbolLibrary(
    string Alias,
    string SymbolLibraryText,
    string Sha256,
    IReadOnlyDictionary<string, string> InputHashes);
}

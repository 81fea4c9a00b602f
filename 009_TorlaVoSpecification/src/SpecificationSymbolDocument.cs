/*
 * Cuts one symbol out of a KiCad symbol library, together with every ancestor it inherits from
 * through Extends, and serializes them as a new library with the source library's format and
 * generator header. Inheritance is followed one parent at a time, and cycles or very long chains
 * are rejected.
 */
using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Specification;

public static class SpecificationSymbolDocument
{
    public static byte[] Extract(byte[] libraryBytes, string symbolName)
    {
        ArgumentNullException.ThrowIfNull(libraryBytes);
        if (string.IsNullOrWhiteSpace(symbolName)) throw new ArgumentException("Select an exact symbol name.", nameof(symbolName));
        // Decoding throws on invalid UTF-8, and the re-encoded output carries no byte-order mark.
        UTF8Encoding encoding = new(false, true);
        SymbolLibrary source = KicadSymLibParser.Parse(encoding.GetString(libraryBytes));
        HashSet<string> retained = new(StringComparer.Ordinal);
        // SingleOrDefault also throws if the library holds two symbols with this name.
        LibSymbol? selected = source.Symbols.SingleOrDefault(value => value.Name == symbolName) ?? throw new InvalidDataException($"The selected symbol is absent from its library: {symbolName}.");
        while (true)
        {
            // A failed Add means a cycle; the count limit allows the symbol plus up to 31
            // ancestors.
            if (!retained.Add(selected.Name) || retained.Count > 32) throw new InvalidDataException($"The selected symbol has cyclic or too deep inheritance: {symbolName}.");
            if (string.IsNullOrWhiteSpace(selected.Extends)) break;
            string parent = selected.Extends;
            selected = source.Symbols.SingleOrDefault(value => value.Name == parent) ?? throw new InvalidDataException($"The selected symbol's parent is absent from its library: {parent}.");
        }
        SymbolLibrary output = new() { FormatVersion = source.FormatVersion, Generator = source.Generator, GeneratorVersion = source.GeneratorVersion };
        // Retained symbols keep their order from the source library, not the order of the
        // inheritance chain.
        output.Symbols.AddRange(source.Symbols.Where(value => retained.Contains(value.Name)));
        return encoding.GetBytes(KicadSymLibSerializer.Serialize(output));
    }
}

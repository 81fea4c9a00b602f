/*
 * Reads and writes symbol library text. ParseFile and Parse read the text into a node tree with
 * the strict parser, check the root keyword, then fill a SymbolLibrary from its header lists and
 * its symbol lists. Each symbol is built by the schematic parser's library-symbol routine from its
 * node and the full source text. Serialize writes the header, then one tab-indented definition per
 * symbol through the schematic serializer.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO;

/// <summary>
/// Reads a symbol library file (.kicad_sym).
/// </summary>
public static class KicadSymLibParser
{
    public static SymbolLibrary ParseFile(string path) => Parse(File.ReadAllText(path));

    public static SymbolLibrary Parse(string text)
    {
        var root = SExprParser.Parse(text);
        if (root.Keyword != "kicad_symbol_lib")
            throw new ParseException("Expected a kicad_symbol_lib root.", root.Line);
        var library = new SymbolLibrary();
        // Skip(1) drops the keyword atom. Atoms and lists with unrecognized keywords are ignored
        // and are not kept in the library.
        foreach (var node in root.Children.Skip(1).Where(c => c.IsList))
        {
            switch (node.Keyword)
            {
                // A version list with no value reads as 0. A non-numeric value makes int.Parse
                // throw a FormatException, not a ParseException.
                case "version": library.FormatVersion = int.Parse(node.GetChildValue(1) ?? "0", CultureInfo.InvariantCulture); break;
                case "generator": library.Generator = node.GetChildValue(1) ?? ""; break;
                case "generator_version": library.GeneratorVersion = node.GetChildValue(1); break;
                // The whole source text goes along with the node, since node offsets index into
                // it.
                case "symbol": library.Symbols.Add(KicadSchParser.ParseLibSymbolNode(node, text)); break;
            }
        }
        return library;
    }
}

/// <summary>
/// Writes a symbol library file (.kicad_sym); unchanged definitions keep their source text.
/// </summary>
public static class KicadSymLibSerializer
{
    public static string Serialize(SymbolLibrary library)
    {
        var sb = new StringBuilder("(kicad_symbol_lib\n");
        sb.Append($"\t(version {library.FormatVersion.ToString(CultureInfo.InvariantCulture)})\n");
        sb.Append($"\t(generator {SExprWriter.Quote(library.Generator)})\n");
        // The generator_version list is written only when it is set, so a library read without one
        // is written without one.
        if (library.GeneratorVersion is { } version) sb.Append($"\t(generator_version {SExprWriter.Quote(version)})\n");
        foreach (var symbol in library.Symbols)
            sb.Append('\t').Append(KicadSchSerializer.SerializeLibSymbolDefinition(symbol)).Append('\n');
        return sb.Append(")\n").ToString();
    }

    /// <summary>
    /// UTF8Encoding(false) writes no byte order mark.
    /// </summary>
    public static void SerializeToFile(SymbolLibrary library, string path) =>
        File.WriteAllText(path, Serialize(library), new UTF8Encoding(false));
}

using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;

namespace TorlaVo.Core.IO;

/// <summary>
/// Reads a footprint library file (.kicad_mod): one footprint at the origin.
/// </summary>
public static class KicadModParser
{
    public static Footprint Parse(string text)
    {
        var root = SExprParser.Parse(text);
        if (root.Keyword is not ("footprint" or "module"))
            throw new ParseException("Expected a footprint root.", root.Line);
        var fp = KicadPcbParser.ParseFootprintNode(root, text);
        KicadPcbSerializer.Remember(fp, text.TrimEnd('\n', '\r'), new NetTable());
        return fp;
    }
}

/// <summary>
/// Writes a footprint as a .kicad_mod file; a footprint read with <see cref="KicadModParser"/> and
/// left unchanged is written back as read.
/// </summary>
public static class KicadModSerializer
{
    public static string Serialize(Footprint footprint) => KicadPcbSerializer.Write(footprint, null) + "\n";

    public static void SerializeToFile(Footprint footprint, string path) =>
        File.WriteAllText(path, Serialize(footprint), new System.Text.UTF8Encoding(false));
}

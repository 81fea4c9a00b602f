using System.Globalization;
using System.Text;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>
/// Writes one file of a drill program as canonical metric Excellon: M48 header, FMAT 2, METRIC, the
/// tool table (diameters with three decimals), then absolute drill mode with each tool's hits in
/// order; slots are routed (G00 to the start, M15 plunge, G01 to the end, M16 retract, G05 back to
/// drill mode). Coordinates are millimetres relative to the program origin with Y up, in their
/// shortest spelling (1 to 3 decimals); LF line ends.
/// </summary>
public static class ExcellonExporter
{
    public static string GenerateFile(DrillProgram program, string suffix)
    {
        ArgumentNullException.ThrowIfNull(program);
        var file = program.Files.SingleOrDefault(candidate => string.Equals(candidate.Suffix, suffix, StringComparison.Ordinal))
            ?? throw new ArgumentException($"The drill program has no file '{suffix}'.", nameof(suffix));
        var text = new StringBuilder("M48\nFMAT,2\nMETRIC\n");
        foreach (var tool in file.Tools)
            text.Append('T').Append(tool.Number.ToString(CultureInfo.InvariantCulture)).Append('C').Append(Diameter(tool.DiameterNm)).Append('\n');
        text.Append("%\nG90\nG05\n");
        foreach (var tool in file.Tools)
        {
            text.Append('T').Append(tool.Number.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var hit in tool.Hits)
            {
                if (hit.Shape == PadDrillShape.Oblong)
                {
                    text.Append("G00").Append(Point(hit.Position.X - hit.SlotOffset.X, hit.Position.Y - hit.SlotOffset.Y, program)).Append('\n')
                        .Append("M15\n")
                        .Append("G01").Append(Point(hit.Position.X + hit.SlotOffset.X, hit.Position.Y + hit.SlotOffset.Y, program)).Append('\n')
                        .Append("M16\nG05\n");
                }
                else
                {
                    text.Append(Point(hit.Position.X, hit.Position.Y, program)).Append('\n');
                }
            }
        }

        return text.Append("M30\n").ToString();
    }

    private static string Point(long x, long y, DrillProgram program) =>
        "X" + Coordinate(checked(x - program.Origin.X)) + "Y" + Coordinate(checked(-(y - program.Origin.Y)));

    private static string Diameter(long nanometres)
    {
        RequireGrid(nanometres);
        return (nanometres / 1_000_000).ToString(CultureInfo.InvariantCulture) + "." + (nanometres / 1_000 % 1_000).ToString("000", CultureInfo.InvariantCulture);
    }

    /// <summary>"1.0", "0.5", "-12.345": no redundant trailing zero, at least one decimal.</summary>
    internal static string Coordinate(long nanometres)
    {
        RequireGrid(nanometres);
        long micrometres = Math.Abs(nanometres / 1_000);
        string fraction = (micrometres % 1_000).ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
        return (nanometres < 0 ? "-" : "") + (micrometres / 1_000).ToString(CultureInfo.InvariantCulture) + "." + (fraction.Length == 0 ? "0" : fraction);
    }

    private static void RequireGrid(long nanometres)
    {
        if (nanometres % 1_000 != 0)
            throw new InvalidOperationException($"{nanometres} nm is not on the 1 µm grid of three-decimal Excellon.");
    }
}

/*
 * Parses a byte buffer holding a component-placement Gerber file into its board side, coordinate
 * format and list of component observations. The result carries either that document or a
 * diagnostic. Read checks the byte envelope and UTF-8, then splits the text into LF records. It
 * matches fixed header records 0–6 in TryReadHeader, fixed aperture records 7–9, and a final M02*.
 * It then walks component blocks from record 10. TryReadComponent shares one index by ref with
 * TryTakeAttribute, so each helper consumes records in order. Every rejection goes through
 * Invalid, which pairs a null document with a message.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Production;

/// <summary>Reads the exact canonical Gerber X3 component file and rejects extra or unsupported Gerber commands.</summary>
internal static class GerberX3PopulationReader
{
    internal static GerberX3PopulationReadResult Read(ReadOnlySpan<byte> exactBytes)
    {
        if (!AssemblyExportFixtureCsv.HasCanonicalEnvelope(exactBytes)) return Invalid("Gerber X3 bytes are not strict UTF-8 without BOM using LF-only terminated records.");
        string text;
        // The decoder is built to throw on invalid bytes, so a malformed sequence becomes a
        // diagnostic instead of replacement characters.
        try { text = s_strictUtf8.GetString(exactBytes); } catch (DecoderFallbackException) { return Invalid("Gerber X3 bytes are not valid UTF-8."); }
        var lines = text.Split('\n');
        // A terminating LF leaves an empty last element, for example "M02*\n" splits into "M02*"
        // and "". Requiring that element means the last record is terminated. The minimum length
        // keeps indexes 0–9 in range once it is dropped.
        if (lines.Length < 11 || lines[^1].Length != 0) return Invalid("Gerber X3 records are incomplete.");
        lines = lines[..^1];
        if (!TryReadHeader(lines, out BoardSide side, out GerberCoordinateFormat coordinateFormat)) return Invalid("Gerber X3 header, side, units, or coordinate format is not canonical.");
        if (!string.Equals(lines[^1], "M02*", StringComparison.Ordinal)) return Invalid("Gerber X3 termination record is absent or misplaced.");
        if (!string.Equals(lines[7], "G04 APERTURE LIST*", StringComparison.Ordinal) || !string.Equals(lines[8], "%ADD10C,0.1*%", StringComparison.Ordinal) || !string.Equals(lines[9], "G04 APERTURE END LIST*", StringComparison.Ordinal)) return Invalid("Gerber X3 does not declare the canonical component-centroid aperture.");
        var components = new List<GerberX3ComponentObservation>();
        // The bound stops before M02*. Each pass starts on a %TO.C line, and TryReadComponent
        // leaves index on that block's %TD*%, which the loop increment then skips.
        for (int index = 10; index < lines.Length - 1; index++)
        {
            if (!lines[index].StartsWith("%TO.C,", StringComparison.Ordinal)) return Invalid("Gerber X3 contains a non-canonical record outside a component block.");
            if (!TryReadComponent(lines, ref index, out GerberX3ComponentObservation component, out string? diagnostic)) return Invalid(diagnostic);
            components.Add(component);
        }
        // References that differ only in case, such as "R1" and "r1", count as duplicates.
        if (components.Select(static component => component.Reference).Distinct(StringComparer.OrdinalIgnoreCase).Count() != components.Count) return Invalid("Gerber X3 component references are not unique ignoring case.");
        return new GerberX3PopulationReadResult(new GerberX3PopulationDocument(side, coordinateFormat, components), null);
    }

    private static bool TryReadHeader(string[] lines, out BoardSide side, out GerberCoordinateFormat coordinateFormat)
    {
        // Out parameters must be assigned before any early false return.
        side = BoardSide.Top; coordinateFormat = GerberCoordinateFormat.Format4K;
        if (lines.Length < 8 || !string.Equals(lines[1], "%TF.GenerationSoftware,TorlaVo*%", StringComparison.Ordinal) || !string.Equals(lines[3], "%MOMM*%", StringComparison.Ordinal) || !string.Equals(lines[4], "%LPD*%", StringComparison.Ordinal) || !string.Equals(lines[5], "G01*", StringComparison.Ordinal) || !string.Equals(lines[6], "G75*", StringComparison.Ordinal)) return false;
        // The fallback arm only keeps the switch total. The next check rejects any other record,
        // so the fallback never reaches a successful caller.
        side = lines[0] switch { "%TF.FileFunction,Component,Top*%" => BoardSide.Top, "%TF.FileFunction,Component,Bot*%" => BoardSide.Bottom, _ => BoardSide.Top };
        if (lines[0] is not ("%TF.FileFunction,Component,Top*%" or "%TF.FileFunction,Component,Bot*%")) return false;
        coordinateFormat = lines[2] switch { "%FSLAX45Y45*%" => GerberCoordinateFormat.Format4K, "%FSLAX46Y46*%" => GerberCoordinateFormat.Format6K, _ => GerberCoordinateFormat.Format4K };
        return lines[2] is "%FSLAX45Y45*%" or "%FSLAX46Y46*%";
    }

    private static bool TryReadComponent(string[] lines, ref int index, out GerberX3ComponentObservation? component, out string? diagnostic)
    {
        component = null; diagnostic = null;
        // Attributes must appear in this exact order, and only value and footprint may be empty.
        // Short-circuiting stops at the first mismatch. On success, index sits on the footprint
        // record.
        if (!TryReadAttribute(lines[index], "%TO.C,", false, out string? reference) || !TryTakeAttribute(lines, ref index, "%TO.CRot,", false, out string? rotation) || !TryTakeAttribute(lines, ref index, "%TO.CVal,", true, out string? value) || !TryTakeAttribute(lines, ref index, "%TO.CMfr,", false, out string? manufacturer) || !TryTakeAttribute(lines, ref index, "%TO.CMnt,", false, out string? mount) || !TryTakeAttribute(lines, ref index, "%TO.CFtp,", true, out string? footprint)) { diagnostic = "A Gerber X3 component attribute block is incomplete or out of order."; return false; }
        if (!string.Equals(manufacturer, "TorlaVo", StringComparison.Ordinal) || mount is not ("Other" or "TH" or "SMD")) { diagnostic = $"Gerber X3 component '{reference}' has non-canonical manufacturer or mount metadata."; return false; }
        try { AssemblyExportFixtureContractGuards.RequireCanonicalPnpRotation(rotation); } catch (ArgumentException) { diagnostic = $"Gerber X3 component '{reference}' has a non-canonical rotation."; return false; }
        // Each pre-increment moves to the next record. The upper bound keeps the trailing M02* out
        // of any block.
        if (++index >= lines.Length - 1 || !string.Equals(lines[index], "D10*", StringComparison.Ordinal) || ++index >= lines.Length - 1 || !TryReadFlash(lines[index], out long xCoordinate, out long yCoordinate)) { diagnostic = $"Gerber X3 component '{reference}' has no canonical centroid aperture and flash."; return false; }
        for (++index; index < lines.Length - 1; index++)
        {
            string line = lines[index];
            // The block ends here, with index left on %TD*% for the caller's loop.
            if (string.Equals(line, "%TD*%", StringComparison.Ordinal)) { component = new GerberX3ComponentObservation(reference!, value, footprint, mount!, rotation!, xCoordinate, yCoordinate); return true; }
            // A pad body must start with the reference and a comma and hold a further comma. With
            // reference "R1", "R1,1,GND" passes but "R1,1" fails. Its flash is required, but the
            // coordinates are discarded.
            if (TryReadAttribute(line, "%TO.P,", false, out string? pad) && pad!.StartsWith($"{reference},", StringComparison.Ordinal) && pad.IndexOf(',', reference!.Length + 1) >= 0 && ++index < lines.Length - 1 && TryReadFlash(lines[index], out _, out _)) continue;
            diagnostic = $"Gerber X3 component '{reference}' has an invalid pad attribute block."; return false;
        }
        // Reaching M02* without %TD*% leaves the block unterminated.
        diagnostic = $"Gerber X3 component '{reference}' is not terminated."; return false;
    }

    private static bool TryTakeAttribute(string[] lines, ref int index, string prefix, bool allowEmpty, out string? value)
    {
        value = null;
        // The index advances even when the record fails to match, but every caller abandons the
        // block in that case.
        return ++index < lines.Length - 1 && TryReadAttribute(lines[index], prefix, allowEmpty, out value);
    }

    private static bool TryReadAttribute(string line, string prefix, bool allowEmpty, out string? value)
    {
        value = null;
        if (!line.StartsWith(prefix, StringComparison.Ordinal) || !line.EndsWith("*%", StringComparison.Ordinal)) return false;
        // Strips the prefix and the closing "*%", so "%TO.CRot,90*%" yields "90".
        string body = line[prefix.Length..^2];
        // Rejecting '*' and '%' inside the body stops one line from holding a second command.
        if ((!allowEmpty && body.Length == 0) || body.Contains('*') || body.Contains('%')) return false;
        value = body; return true;
    }

    private static bool TryReadFlash(string line, out long xCoordinate, out long yCoordinate)
    {
        xCoordinate = 0; yCoordinate = 0;
        if (!line.StartsWith('X') || !line.EndsWith("D03*", StringComparison.Ordinal)) return false;
        int separator = line.IndexOf('Y', 1);
        if (separator <= 1 || separator >= line.Length - 5) return false;
        // For "X123Y-45D03*", separator is 4, giving x "123" and y of length 12−4−5=3, "-45". The
        // earlier bounds reject an empty X or Y.
        ReadOnlySpan<char> xText = line.AsSpan(1, separator - 1), yText = line.AsSpan(separator + 1, line.Length - separator - 5);
        return TryReadCanonicalInteger(xText, out xCoordinate) && TryReadCanonicalInteger(yText, out yCoordinate);
    }

    private static bool TryReadCanonicalInteger(ReadOnlySpan<char> text, out long value)
    {
        // Round-tripping rejects non-canonical forms. For example, "007" parses to 7 but prints as
        // "7", and "+5" and "-0" fail the same way.
        value = 0; return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && text.SequenceEqual(value.ToString(CultureInfo.InvariantCulture));
    }

    private static GerberX3PopulationReadResult Invalid(string diagnostic)
        => new(null, AssemblyExportFixtureContractGuards.RequireText(diagnostic, nameof(diagnostic), false));

    /// <summary>
    /// The arguments select no byte-order mark and throwing on invalid bytes.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(false, true);
}

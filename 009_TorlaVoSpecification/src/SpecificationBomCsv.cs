/*
 * Parses a small, strict CSV bill of materials into parts sorted by reference. Read checks size
 * and UTF-8, and Rows splits the text into fields with the line each row started on. Read then
 * checks the header names, the column count of each row, the reference format and uniqueness, and
 * the Populate values. Any violation throws InvalidDataException with a message meant for the
 * user.
 */
using System.Text;
namespace TorlaVo.Specification;

public static class SpecificationBomCsv
{
    public const int MaximumBytes = 1_048_576, MaximumParts = 1000;
    public const string Format = "UTF-8, comma-separated CSV. Required headers: Reference,Value,Footprint. Optional: ManufacturerPartNumber,Populate. One reference per row; Populate is yes, no or unknown. Up to 1,000 parts and 1 MiB per BOM. Other columns and grouped references need an explicit export to this format.";
    public const string Template = "Reference,Value,Footprint,ManufacturerPartNumber,Populate\nR1,10k,Resistor_SMD:R_0603_1608Metric,,yes\nU1,Controller,Package_QFP:LQFP-48_7x7mm_P0.5mm,,unknown\n";
    private static readonly string[] Required = ["Reference", "Value", "Footprint"], Optional = ["ManufacturerPartNumber", "Populate"];

    public static IReadOnlyList<SpecificationBomPart> Read(byte[] bytes)
    {
        // An empty array or anything over 1,048,576 bytes is rejected before decoding.
        if (bytes.Length is < 1 or > MaximumBytes) throw new InvalidDataException("A BOM must contain 1 byte to 1 MiB of UTF-8 CSV.");
        string text;
        // Strict decoding throws on invalid byte sequences instead of substituting characters, and
        // a leading byte order mark character is removed so it cannot become part of the first
        // header name.
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException error) { throw new InvalidDataException("Export the BOM as UTF-8 CSV.", error); }
        var rows = Rows(text);
        var header = rows[0].Fields;
        // Header names match case-sensitively. All three required names must appear, no name may
        // repeat, and no name outside the five known ones is allowed, in any column order.
        if (Required.Any(name => !header.Contains(name, StringComparer.Ordinal)) || header.Distinct(StringComparer.Ordinal).Count() != header.Length || header.Any(name => !Required.Contains(name, StringComparer.Ordinal) && !Optional.Contains(name, StringComparer.Ordinal))) throw new InvalidDataException($"Unsupported BOM columns. {Format}");
        var parts = new List<SpecificationBomPart>();
        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Skip(1))
        {
            if (row.Fields.Length != header.Length) throw new InvalidDataException($"BOM line {row.Line} has a different number of columns from the header.");
            // Missing optional columns read as an empty string, so a part without
            // ManufacturerPartNumber gets "".
            string Field(string name) => Array.IndexOf(header, name) is var i && i >= 0 ? row.Fields[i] : "";
            string id = Field("Reference");
            // A reference needs 2 to 64 ASCII letters, digits or underscores, a leading letter and
            // at least one digit. For example, R1 passes, while R, 1R and R1-R4 fail. Uniqueness
            // ignores case, so R1 followed by r1 is a duplicate.
            if (id is not { Length: >= 2 and <= 64 } || !char.IsAsciiLetter(id[0]) || id.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_') || !id.Any(char.IsAsciiDigit) || !references.Add(id)) throw new InvalidDataException($"BOM line {row.Line} requires one unique reference, such as R1. Groups, ranges and duplicate references are unsupported.");
            // An empty or absent Populate field counts as unknown, and the allowed values are
            // case-sensitive.
            string populate = Field("Populate"); if (populate == "") populate = "unknown";
            if (populate is not ("yes" or "no" or "unknown")) throw new InvalidDataException($"BOM line {row.Line}: Populate must be yes, no or unknown.");
            parts.Add(new(id, Field("Value"), Field("Footprint"), Field("ManufacturerPartNumber"), populate, row.Line));
        }
        // Ordinal sorting makes the result independent of source row order.
        return Array.AsReadOnly(parts.OrderBy(part => part.Reference, StringComparer.Ordinal).ToArray());
    }

    private static List<(string[] Fields, int Line)> Rows(string text)
    {
        var rows = new List<(string[], int)>();
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, closed = false;
        int line = 1, start = 1;
        void EndField()
        {
            string value = field.ToString();
            // Fields are rejected if they have leading or trailing whitespace or any control
            // character. This also rejects a quoted field spanning lines, since its newline is
            // kept in the field, and the error names the row's starting line.
            if (value != value.Trim() || value.Any(char.IsControl)) throw new InvalidDataException($"BOM line {start} contains control characters or surrounding whitespace. Export single-line, trimmed fields.");
            fields.Add(value); field.Clear(); closed = false;
            // Five is the count of known columns, so an over-wide row fails early, before Read
            // checks it against the header.
            if (fields.Count > 5) throw new InvalidDataException($"The BOM has unsupported extra columns. {Format}");
        }
        void EndRow()
        {
            EndField(); rows.Add((fields.ToArray(), start)); fields.Clear();
            // 1,001 rows allows one header row plus 1,000 part rows.
            if (rows.Count > 1001) throw new InvalidDataException("The BOM exceeds 1,000 part rows.");
        }
        for (int i = 0; i < text.Length; i++)
        {
            char character = text[i];
            if (character == '"')
            {
                // Inside quotes, two quotes in a row give one literal quote. A quote opens a field
                // only at its very start, and a quote anywhere else is malformed.
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (quoted) { quoted = false; closed = true; }
                else if (!closed && field.Length == 0) quoted = true;
                else throw new InvalidDataException($"Malformed CSV quotation on line {line}.");
            }
            else if (quoted) field.Append(character);
            else if (character == ',') EndField();
            else if (character is '\n' or '\r')
            {
                EndRow();
                // A CR LF pair counts as one line break, so line numbers do not advance twice.
                if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                line++; start = line;
            }
            else
            {
                // After a closing quote, only a comma or a line break may follow, so input such as
                // "a"b fails here.
                if (closed) throw new InvalidDataException($"Unexpected text after a quoted field on line {line}.");
                field.Append(character);
            }
            if (field.Length > 512) throw new InvalidDataException("Each BOM field is limited to 512 characters.");
        }
        if (quoted) throw new InvalidDataException("The BOM ends inside a quoted field.");
        // The final row is emitted without a trailing newline. Text that ends in a newline leaves
        // nothing pending and adds no empty row, but a blank line in the middle becomes a
        // one-field row that Read rejects for its column count.
        if (field.Length > 0 || fields.Count > 0 || closed) EndRow();
        if (rows.Count == 0) throw new InvalidDataException("The BOM needs a header row.");
        return rows;
    }
}

/*
 * Decodes CSV bytes held to a strict envelope and splits them into rows of fields, handling
 * double-quoted fields with doubled-quote escapes. TryParse checks the envelope first, then walks
 * the decoded text character by character while three flags track quote state. It then requires
 * every row to have the expected column count and the first row to match the expected header. On
 * success only the rows after the header are returned; on failure a diagnostic names the first
 * problem found.
 */
using System.Text;

namespace TorlaVo.AI.Ir.Production;

internal static class AssemblyExportFixtureCsv
{
    /// <summary>
    /// Throwing on invalid bytes lets HasCanonicalEnvelope detect bad UTF-8 through
    /// DecoderFallbackException instead of silently getting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static bool HasCanonicalEnvelope(ReadOnlySpan<byte> exactBytes)
    {
        // Rejects empty input, a missing final LF, any CR anywhere, and a leading UTF-8 byte order
        // mark.
        if (exactBytes.Length == 0 ||
            exactBytes[^1] != (byte)'\n' ||
            exactBytes.Contains((byte)'\r') ||
            (exactBytes.Length >= 3 &&
             exactBytes[0] == 0xEF && exactBytes[1] == 0xBB && exactBytes[2] == 0xBF))
        {
            return false;
        }

        try
        {
            _ = StrictUtf8.GetString(exactBytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    internal static bool TryParse(
        ReadOnlySpan<byte> exactBytes,
        IReadOnlyList<string> expectedHeader,
        out IReadOnlyList<IReadOnlyList<string>> dataRows,
        out string? diagnostic)
    {
        ArgumentNullException.ThrowIfNull(expectedHeader);
        dataRows = null;
        diagnostic = null;
        if (!HasCanonicalEnvelope(exactBytes))
        {
            diagnostic = "CSV bytes are not strict UTF-8 without BOM using LF-only terminated records.";
            return false;
        }

        var text = StrictUtf8.GetString(exactBytes);
        var rows = new List<IReadOnlyList<string>>();
        var fields = new List<string>();
        var field = new StringBuilder();
        // inQuotes means the scan is inside a quoted field. closedQuote means a quote just closed,
        // so only a comma or LF may follow. allowQuote is true only at the start of a field.
        var inQuotes = false;
        var closedQuote = false;
        var allowQuote = true;
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            if (inQuotes)
            {
                if (current == '"')
                {
                    // A doubled quote inside a quoted field yields one literal quote; commas and
                    // LFs inside quotes are kept as field data.
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                    }
                    else
                    {
                        inQuotes = false;
                        closedQuote = true;
                    }
                }
                else
                {
                    field.Append(current);
                }

                continue;
            }

            if (closedQuote && current is not (',' or '\n'))
            {
                diagnostic = "A quoted CSV field has data after its closing quote.";
                return false;
            }

            if (current == '"')
            {
                // For example, ab"c is rejected, because a quote is allowed only as a field's
                // first character.
                if (!allowQuote)
                {
                    diagnostic = "A CSV quote appears after unquoted field data.";
                    return false;
                }

                inQuotes = true;
                allowQuote = false;
            }
            else if (current == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
                allowQuote = true;
                closedQuote = false;
            }
            else if (current == '\n')
            {
                fields.Add(field.ToString());
                field.Clear();
                rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(fields.ToArray()));
                fields.Clear();
                allowQuote = true;
                closedQuote = false;
            }
            else
            {
                field.Append(current);
                allowQuote = false;
            }
        }

        // An unclosed quote swallows the final LF and leaves the record open, as with the bytes "a
        // followed by LF.
        if (inQuotes || fields.Count != 0 || field.Length != 0 || rows.Count == 0)
        {
            diagnostic = "CSV records are incomplete or unterminated.";
            return false;
        }

        // Every row, header included, must have the header's column count, and the first row must
        // equal the expected header ordinally.
        if (rows.Any(candidate => candidate.Count != expectedHeader.Count) ||
            !rows[0].SequenceEqual(expectedHeader, StringComparer.Ordinal))
        {
            diagnostic = "CSV header or column count does not match the frozen schema.";
            return false;
        }

        // A header-only file succeeds with an empty list of data rows.
        dataRows = new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<string>>(rows.Skip(1).ToArray());
        return true;
    }
}

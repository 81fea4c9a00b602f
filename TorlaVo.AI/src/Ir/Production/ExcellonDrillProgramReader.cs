/*
 * Parses a byte payload as one fixed Excellon drill program layout and returns either an
 * observation (content hash plus per-tool hits) or a diagnostic. Read checks the encoding and the
 * LF envelope, splits the text into lines, and walks them with a LineCursor that throws
 * FormatException on any mismatch or early end. The order is header, tool table, `%`, then one
 * block per tool in table order, each holding drill hits or routed slots, and finally M30 as the
 * last line. Diameters and coordinates are converted from decimal millimeters to whole nanometers
 * by TryParseMillimeters.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Strict reader for the canonical Excellon drill program profile. Every header,
/// tool record, coordinate digit, route command, and terminator must match that
/// canonical envelope; no alternate Excellon decimal or dialect spellings are
/// accepted.
/// </summary>
internal static class ExcellonDrillProgramReader
{
    /// <summary>
    /// Scale from millimeters to nanometers, so 1.5 mm becomes 1_500_000 nm.
    /// </summary>
    private const long NanometersPerMillimeter = 1_000_000;
    /// <summary>
    /// With throwOnInvalidBytes, malformed UTF-8 raises DecoderFallbackException instead of being
    /// replaced, and the catch in Read reports it as invalid.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    internal static ExcellonDrillProgramReadResult Read(ReadOnlyMemory<byte> exactBytes)
    {
        // The hash at the end is computed over this array, the same bytes that are decoded.
        byte[] contentBytes = exactBytes.ToArray();
        try
        {
            if (contentBytes.Length == 0
                || contentBytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            {
                return Invalid(
                    "The Excellon payload is empty or begins with a UTF-8 byte-order mark.");
            }

            string text = s_strictUtf8.GetString(contentBytes);
            // Exactly one trailing LF and no CR, so "M48\n…M30\n" passes while a CRLF file or one
            // ending "\n\n" fails.
            if (text.Contains('\r', StringComparison.Ordinal)
                || !text.EndsWith('\n')
                || text.EndsWith("\n\n", StringComparison.Ordinal))
            {
                return Invalid(
                    "The Excellon payload does not have the canonical LF-only envelope.");
            }

            // Dropping the final LF keeps Split from yielding a trailing empty element, so any
            // empty element left is an interior blank line.
            string[] lines = text[..^1].Split('\n');
            if (lines.Any(static line => line.Length == 0))
            {
                return Invalid(
                    "The Excellon payload contains an unexpected blank line.");
            }

            LineCursor cursor = new(lines);
            cursor.Require("M48");
            cursor.Require("FMAT,2");
            cursor.Require("METRIC");

            List<(int Number, long DiameterNanometers)> definitions = [];
            // The tool table runs until `%`; running out of lines first makes Require("%") throw
            // through Current.
            while (!cursor.AtEnd && !string.Equals(cursor.Current, "%", StringComparison.Ordinal))
            {
                if (!TryParseToolDefinition(
                        cursor.Take(),
                        out int number,
                        out long diameterNanometers))
                {
                    throw new FormatException(
                        "The Excellon tool table contains invalid canonical syntax.");
                }

                // Tools must read T1, T2, T3… in order, so a table starting at T2 or repeating a
                // number is rejected.
                if (number != definitions.Count + 1)
                {
                    throw new FormatException("Excellon tool numbers must be contiguous and one-based.");
                }

                definitions.Add((number, diameterNanometers));
            }

            cursor.Require("%");
            cursor.Require("G90");
            cursor.Require("G05");

            List<ExcellonDrillToolObservation> tools = new(definitions.Count);
            foreach ((int number, long diameterNanometers) in definitions)
            {
                cursor.Require($"T{number}");
                List<ExcellonDrillHitObservation> hits = [];
                // A tool block ends at M30 or at any well-formed selector; the next iteration's
                // Require then rejects a selector for the wrong tool. A block may hold no hits.
                while (!cursor.AtEnd
                       && !string.Equals(cursor.Current, "M30", StringComparison.Ordinal)
                       && !IsToolSelector(cursor.Current))
                {
                    // A line starting with G00X opens a routed slot, which ParseSlot consumes as
                    // five lines.
                    if (cursor.Current.StartsWith("G00X", StringComparison.Ordinal))
                    {
                        ParseSlot(cursor, out ExcellonDrillHitObservation hit);
                        hits.Add(hit);
                        continue;
                    }

                    // Anything else must be a plain "X…Y…" drill hit, or ParseCoordinateLine
                    // throws.
                    ParseCoordinateLine(
                        cursor.Take(),
                        "X",
                        out long xNanometers,
                        out long yNanometers);
                    // Circle hits carry only their center; the endpoint fields stay null.
                    hits.Add(new ExcellonDrillHitObservation(
                        ExcellonDrillHitShape.Circle,
                        xNanometers,
                        yNanometers,
                        null,
                        null,
                        null,
                        null));
                }

                tools.Add(new ExcellonDrillToolObservation(
                    number,
                    diameterNanometers,
                    hits));
            }

            // A selector for a tool beyond the table stops the last block's loop and then fails
            // here.
            cursor.Require("M30");
            if (!cursor.AtEnd)
            {
                throw new FormatException("The Excellon payload has content after M30.");
            }

            return new ExcellonDrillProgramReadResult(
                new ExcellonDrillProgramObservation(
                    ArtifactHash.Compute(contentBytes),
                    tools),
                null);
        }
        catch (Exception ex) when (
            ex is DecoderFallbackException or FormatException or InvalidOperationException
            or OverflowException)
        {
            // Only these four exception types become a diagnostic; any other exception propagates
            // to the caller.
            return Invalid(
                $"The Excellon payload is invalid or noncanonical ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Expects G00X…Y… (start), M15, G01X…Y… (end), M16, G05, and reports an oblong hit centered on
    /// the midpoint.
    /// </summary>
    private static void ParseSlot(
        LineCursor cursor,
        out ExcellonDrillHitObservation hit)
    {
        ParseCoordinateLine(
            cursor.Take(),
            "G00X",
            out long startXNanometers,
            out long startYNanometers);
        cursor.Require("M15");
        ParseCoordinateLine(
            cursor.Take(),
            "G01X",
            out long endXNanometers,
            out long endYNanometers);
        cursor.Require("M16");
        cursor.Require("G05");

        // Checked addition turns overflow into OverflowException, which Read reports as invalid.
        long sumX = checked(startXNanometers + endXNanometers);
        long sumY = checked(startYNanometers + endYNanometers);
        // The midpoint must be a whole nanometer and the slot must have length. For example, start
        // X 0 and end X 2.5 mm give a center X of 1_250_000 nm.
        if ((sumX & 1) == 1
            || (sumY & 1) == 1
            || (startXNanometers == endXNanometers
                && startYNanometers == endYNanometers))
        {
            throw new FormatException(
                "The route-mode slot does not have an exact, non-zero centerline.");
        }

        hit = new ExcellonDrillHitObservation(
            ExcellonDrillHitShape.Oblong,
            sumX / 2,
            sumY / 2,
            startXNanometers,
            startYNanometers,
            endXNanometers,
            endYNanometers);
    }

    /// <summary>
    /// Parses T&lt;number&gt;C&lt;diameter&gt;, for example "T1C0.800" giving 1 and 800_000 nm. The
    /// diameter needs exactly three fraction digits and must be positive.
    /// </summary>
    private static bool TryParseToolDefinition(
        string line,
        out int number,
        out long diameterNanometers)
    {
        number = 0;
        diameterNanometers = 0;
        int cIndex = line.IndexOf('C');
        // cIndex < 2 requires at least one digit between T and the first C.
        if (line.Length < 6
            || line[0] != 'T'
            || cIndex < 2
            || !TryParsePositiveCanonicalInteger(line.AsSpan(1, cIndex - 1), out number)
            || !TryParseMillimeters(
                line[(cIndex + 1)..],
                requireThreeFractionDigits: true,
                out diameterNanometers))
        {
            return false;
        }

        return diameterNanometers > 0;
    }

    /// <summary>
    /// Splits "&lt;prefix&gt;&lt;x&gt;Y&lt;y&gt;" at the first Y after the prefix, so "X1.5Y-2.25"
    /// gives 1_500_000 and -2_250_000 nm.
    /// </summary>
    private static void ParseCoordinateLine(
        string line,
        string prefix,
        out long xNanometers,
        out long yNanometers)
    {
        if (!line.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new FormatException("An Excellon coordinate command has the wrong mode.");
        }

        int yIndex = line.IndexOf('Y', prefix.Length);
        // Rejects an empty X part, a missing Y, or an empty Y part.
        if (yIndex <= prefix.Length || yIndex == line.Length - 1)
        {
            throw new FormatException("An Excellon coordinate command is incomplete.");
        }

        string xText = line[prefix.Length..yIndex];
        string yText = line[(yIndex + 1)..];
        if (!TryParseMillimeters(xText, requireThreeFractionDigits: false, out xNanometers)
            || !TryParseMillimeters(yText, requireThreeFractionDigits: false, out yNanometers))
        {
            throw new FormatException("An Excellon coordinate is invalid or noncanonical.");
        }
    }

    /// <summary>
    /// Accepts only one spelling per value: an optional minus, a nonempty integer part without
    /// leading zeros, a point, and one to three fraction digits.
    /// </summary>
    private static bool TryParseMillimeters(
        string text,
        bool requireThreeFractionDigits,
        out long nanometers)
    {
        nanometers = 0;
        bool negative = text.Length > 0 && text[0] == '-';
        ReadOnlySpan<char> span = negative ? text.AsSpan(1) : text.AsSpan();
        int decimalIndex = span.IndexOf('.');
        // At least a digit, a point and a digit are needed, with exactly one point and digits on
        // both sides of it.
        if (span.Length < 3
            || decimalIndex <= 0
            || decimalIndex != span.LastIndexOf('.')
            || decimalIndex == span.Length - 1)
        {
            return false;
        }

        ReadOnlySpan<char> integer = span[..decimalIndex];
        ReadOnlySpan<char> fraction = span[(decimalIndex + 1)..];
        // In coordinate mode a trailing fraction zero is banned unless it is the only digit, so
        // "1.0" passes but "1.50" must be written "1.5". Tool mode instead needs exactly three
        // digits, as in "0.800".
        if (!AllAsciiDigits(integer)
            || !AllAsciiDigits(fraction)
            || (integer.Length > 1 && integer[0] == '0')
            || fraction.Length is < 1 or > 3
            || (requireThreeFractionDigits && fraction.Length != 3)
            || (!requireThreeFractionDigits && fraction.Length > 1 && fraction[^1] == '0')
            || !decimal.TryParse(
                text,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out decimal millimeters))
        {
            return false;
        }

        decimal nanometersDecimal = millimeters * NanometersPerMillimeter;
        // Rejects fractional nanometers and values outside the long range.
        if (nanometersDecimal != decimal.Truncate(nanometersDecimal)
            || nanometersDecimal < long.MinValue
            || nanometersDecimal > long.MaxValue)
        {
            return false;
        }

        nanometers = decimal.ToInt64(nanometersDecimal);
        // A negative zero such as "-0.0" is rejected, so zero has a single spelling.
        return !negative || nanometers != 0;
    }

    /// <summary>
    /// Accepts unsigned decimal digits with no leading zero, so "0" and "07" both fail.
    /// </summary>
    private static bool TryParsePositiveCanonicalInteger(
        ReadOnlySpan<char> text,
        out int value)
    {
        value = 0;
        return text.Length > 0
            && text[0] != '0'
            && AllAsciiDigits(text)
            && int.TryParse(
                text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out value)
            && value > 0;
    }

    private static bool AllAsciiDigits(ReadOnlySpan<char> text)
    {
        foreach (char character in text)
        {
            // Only ASCII 0–9 pass, so int and decimal parsing never see other Unicode digits.
            if (character is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A selector is T followed by a canonical positive integer; "T01" is not one and falls through
    /// to coordinate parsing, which rejects it.
    /// </summary>
    private static bool IsToolSelector(string line)
    {
        return line.Length >= 2
            && line[0] == 'T'
            && TryParsePositiveCanonicalInteger(line.AsSpan(1), out _);
    }

    /// <summary>
    /// Builds the failure result with no observation and the diagnostic text.
    /// </summary>
    private static ExcellonDrillProgramReadResult Invalid(string diagnostic)
    {
        return new ExcellonDrillProgramReadResult(
            null,
            DetachedFabricationFileCensusGuards.RequireText(
                diagnostic,
                nameof(diagnostic)));
    }

    /// <summary>
    /// Forward-only reader over the split lines. Reading past the end throws FormatException, so a
    /// truncated program becomes an invalid result rather than an index error.
    /// </summary>
    private sealed class LineCursor
    {
        private readonly string[] _lines;
        private int _index;

        internal LineCursor(string[] lines)
        {
            _lines = lines;
        }

        internal bool AtEnd => _index >= _lines.Length;

        internal string Current
        {
            get
            {
                if (AtEnd)
                {
                    throw new FormatException("The Excellon payload ended unexpectedly.");
                }

                return _lines[_index];
            }
        }

        internal string Take()
        {
            string current = Current;
            _index++;
            return current;
        }

        /// <summary>
        /// The line is consumed even on a mismatch; the exception ends parsing, so the cursor is
        /// not used afterward.
        /// </summary>
        internal void Require(string expected)
        {
            if (!string.Equals(Take(), expected, StringComparison.Ordinal))
            {
                throw new FormatException(
                    $"Expected canonical Excellon command '{expected}'.");
            }
        }
    }
}

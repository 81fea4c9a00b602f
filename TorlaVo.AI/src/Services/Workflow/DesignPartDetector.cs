using System.Text.RegularExpressions;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Deterministically parses explicit part declarations out of a message and returns them
/// as directive strings ("BLOCK R1 33k").
///
/// The pattern is <c>ref: value</c> (or <c>ref=value</c>) where ref matches <c>[A-Za-z]{1,3}\d+</c>.
/// A value counts as a part value when it contains a digit, or is an alphanumeric token of at
/// least three characters that is not a stop word.
/// </summary>
public static partial class DesignPartDetector
{
    // Matches "R1: 33k" / "Q2:IRLZ44N" / "C3=100n".
    // Group "ref" = reference designator, group "val" = the following non-whitespace run.
    // Uses \b so word-internal letters (the "R" in "Display") don't produce ref-like matches.
    [GeneratedRegex(@"\b(?<ref>[A-Za-z]{1,3}\d+)\s*[:=]\s*(?<val>\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex DeclarationRegex();

    // A value without a digit qualifies when it is an alphanumeric token of three or more
    // characters (also allowing . _ / -), e.g. OPAMP.
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._/-]{2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex ValueShapeRegex();

    /// <summary>
    /// Trailing punctuation from prose is stripped off the value. "R1: 33k," gives "33k".
    /// </summary>
    private static readonly char[] s_trailingPunctuation = { ',', ';', '.', ')' };

    // Words that appear after ':' and are obviously function descriptors, not part values.
    private static readonly HashSet<string> s_stopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "for", "with", "to", "of", "one", "two",
    };

    /// <summary>
    /// Parses every <c>ref: value</c> declaration in <paramref name="requestText"/> and returns
    /// the directives (deduplicated by reference, in order of first appearance). Returns an empty
    /// list when the text holds no plausible part declarations.
    /// </summary>
    public static IReadOnlyList<string> DetectDirectives(string? requestText)
    {
        if (string.IsNullOrWhiteSpace(requestText))
        {
            return [];
        }

        IEnumerable<(string Ref, string Val)> candidates = DeclarationRegex().Matches(requestText)
            .Select(m => (Ref: m.Groups["ref"].Value, Val: m.Groups["val"].Value.TrimEnd(s_trailingPunctuation)))
            .Where(c => c.Val.Length > 0 && IsPartValue(c.Val));

        var directives = new List<string>();
        var seenRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string refDes, string value) in candidates)
        {
            // The first declaration of a ref wins, compared case-insensitively. "R1: 10k r1: 22k"
            // yields only "BLOCK R1 10k".
            if (seenRefs.Add(refDes))
            {
                directives.Add($"BLOCK {refDes} {value}");
            }
        }

        return directives.Count == 0 ? [] : directives;
    }

    private static bool IsPartValue(string value) =>
        value.Any(char.IsAsciiDigit) || (ValueShapeRegex().IsMatch(value) && !s_stopWords.Contains(value));
}

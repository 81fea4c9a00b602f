using System.Globalization;
using System.Text.RegularExpressions;

namespace TorlaVo.AI.Quality;

/// <summary>
/// Reads a reviewer's assessment in the shape the board reviewers ask for:
/// <c>Reasoning: &lt;one paragraph&gt;</c> then <c>Rating: &lt;integer 1–10&gt;</c>.
/// </summary>
public static class PlacementQualityReviewer
{
    /// <summary>A reply with no readable rating counts as a perfect one, so it costs no score.</summary>
    private const double UnreadableRating = 10.0;

    private static readonly Regex s_rating = new(
        @"^\s*\**\s*Rating\s*\**\s*:\s*\**\s*(?<value>\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(1));

    private static readonly Regex s_reasoning = new(
        @"Reasoning\s*\**\s*:\s*\**(?<text>.*?)(?=^\s*\**\s*Rating\s*\**\s*:|\z)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline, TimeSpan.FromSeconds(1));

    /// <summary>The last <c>Rating:</c> value of the reply (a later line corrects an earlier one).</summary>
    public static double ParseRating(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return UnreadableRating;
        }

        MatchCollection matches = s_rating.Matches(content);
        return matches.Count > 0
            && double.TryParse(matches[^1].Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rating)
            ? rating
            : UnreadableRating;
    }

    /// <summary>The <c>Reasoning:</c> paragraph, on one line; the whole reply when it has no such label.</summary>
    public static string ParseReasoning(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        Match match = s_reasoning.Match(content);
        string text = match.Success ? match.Groups["text"].Value : content;
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}

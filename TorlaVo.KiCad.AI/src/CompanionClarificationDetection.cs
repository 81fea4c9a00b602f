using System.Text.RegularExpressions;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Spots a reply draft that asks the engineer for a decision in plain Markdown (questions,
/// numbered Q1/Q2 sections, option lists, "please choose/confirm" requests) instead of through
/// ask_user, so the turn can route it to selectable controls. Fenced code and quoted lines are
/// not read, since questions there are examples rather than requests.
/// </summary>
internal static partial class CompanionClarificationDetection
{
    public static bool NeedsRouting(string draft)
    {
        if (string.IsNullOrWhiteSpace(draft)) return false;
        var text = string.Join('\n', Prose(draft));
        return QuestionLine().IsMatch(text) || DecisionRequest().IsMatch(text);
    }

    /// <summary>The draft's lines outside fenced code blocks and block quotes.</summary>
    private static IEnumerable<string> Prose(string draft)
    {
        var fenced = false;
        foreach (var line in draft.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal)) { fenced = !fenced; continue; }
            if (!fenced && !trimmed.StartsWith('>')) yield return trimmed;
        }
    }

    /// <summary>A line ending in a question mark, or a Q1:/Question 1 heading.</summary>
    [GeneratedRegex(@"(\?\s*(\*\*|__)?\s*$)|(^(#+\s*|\*\*)?(Q\d+|Question\s+\d+)\b)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuestionLine();

    [GeneratedRegex(@"\b(please\s+(choose|select|pick|confirm|decide|specify|let\s+me\s+know)|let\s+me\s+know\s+(which|whether|if|how)|reply\s+with|type\s+your\s+(answer|choice)|which\s+(option|one)\s+(do|would)\s+you)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DecisionRequest();
}

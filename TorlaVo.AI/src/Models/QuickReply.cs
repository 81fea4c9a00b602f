using System.Text.RegularExpressions;

namespace TorlaVo.AI.Models;

/// <summary>
/// Parsed quick-reply options from an AI message containing [buttons: ...] or [select: ...] at the end.
/// </summary>
public sealed class QuickReply
{
    /// <summary>Whether this is a multi-select (buttons) or single-select (select) prompt.</summary>
    public QuickReplyKind Kind { get; init; }

    /// <summary>The options the user can pick from.</summary>
    public IReadOnlyList<string> Options { get; init; } = [];

    /// <summary>The raw [buttons: ...] or [select: ...] text that was stripped from the message.</summary>
    public string RawText { get; init; } = string.Empty;
}

/// <summary>
/// Extracts a quick-reply prompt from the end of an AI message.
///
/// Format:
///   [buttons: opt1 | opt2 | opt3]
///   [select: yes | no | no, close]
/// </summary>
public static partial class QuickReplyParser
{
    /// <summary>
    /// Tries to parse a quick-reply prompt from the AI message content.
    /// Returns null if no recognizable quick-reply tag is found.
    /// </summary>
    public static QuickReply? Parse(string content)
    {
        if (string.IsNullOrEmpty(content))
            return null;

        // Try strict format first: the bracketed tag at the end of the content
        var match = StrictPattern().Match(content);

        // Fallback: the tag starts a line but its closing bracket may be missing
        if (!match.Success)
            match = LenientPattern().Match(content);

        if (!match.Success)
            return null;

        var tag = match.Groups[1].Value;
        // Trailing whitespace is trimmed because the lenient pattern's option group runs to the
        // end of the content and can capture trailing spaces or a final newline.
        var optionsRaw = match.Groups[2].Value.TrimEnd();

        // IgnoreCase lets the tag be written as "Select" or "SELECT", so the tag is compared
        // ignoring case. Any tag other than select becomes Buttons.
        var kind = tag.Equals("select", StringComparison.OrdinalIgnoreCase)
            ? QuickReplyKind.Select
            : QuickReplyKind.Buttons;

        // Blank segments are dropped, so "yes | | no |" gives ["yes", "no"].
        var options = optionsRaw
            .Split('|')
            .Select(o => o.Trim())
            .Where(o => o.Length > 0)
            .ToList();

        // A tag holding only pipes or whitespace yields no quick reply rather than an empty one.
        if (options.Count == 0)
            return null;

        // RawText is the whole match, including any leading newline or trailing whitespace.
        // StripQuickReply searches for exactly this text.
        return new QuickReply
        {
            Kind = kind,
            Options = options,
            RawText = match.Value
        };
    }

    /// <summary>
    /// Returns the message content with the quick-reply tag removed.
    /// </summary>
    public static string StripQuickReply(string content, QuickReply quickReply)
    {
        if (string.IsNullOrEmpty(quickReply.RawText))
            return content;

        // Use LastIndexOf because LLMs can echo the format instruction in conversational text,
        // and the actual stream finalize appends the real tag at the end
        var idx = content.LastIndexOf(quickReply.RawText, StringComparison.Ordinal);
        // The content may differ from the text that was parsed. If the tag is not found, the
        // content is returned unchanged.
        if (idx < 0)
            return content;

        // Whitespace left before the removed tag is trimmed too.
        return content[..idx].TrimEnd();
    }

    /// <summary>
    /// Standard: bracketed tag at the end of content, optionally followed by whitespace.
    /// </summary>
    [GeneratedRegex(@"\[(buttons|select):\s*([^\]]+)\]\s*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex StrictPattern();

    /// <summary>
    /// Fallback: tag at the start of the content or of a line, running to the end
    /// of the content without a closing bracket.
    /// </summary>
    [GeneratedRegex(@"(?:^|\n)\s*\[(buttons|select):\s*([^\]]+)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex LenientPattern();
}

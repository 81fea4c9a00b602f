namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// One "@kind:name" suggestion of a task: what the picker shows (Name, Detail), the token it
/// inserts, and the saved identity the token resolves to.
/// </summary>
public sealed record CompanionMentionItem(
    Guid TaskId,
    string Kind,
    string Name,
    string Detail,
    string Token,
    CompanionMentionReference Identity);

/// <summary>
/// The mention being typed at the caret: where its token starts, its length so far, the kind once
/// given, and the text to search for.
/// </summary>
public sealed record CompanionMentionQuery(int Start, int Length, string? Kind, string Search);

/// <summary>
/// Bounds on the mention identities a message carries or history keeps: at most 32, all of this
/// task, of a known kind, with bounded single-line text.
/// </summary>
public static class CompanionMentionLimits
{
    public const int MaximumMentions = 32;
    private static readonly string[] Kinds = ["component", "sheet", "mcp"];

    /// <summary>
    /// Validated copies of mentions; anything out of bounds or of another task throws.
    /// </summary>
    public static CompanionMentionReference[] CopyValidate(Guid taskId, IReadOnlyList<CompanionMentionReference> mentions)
    {
        if (mentions is null || mentions.Count > MaximumMentions)
            throw new PluginException("A message can reference at most 32 saved design items or MCP servers.");
        return mentions.Select(mention =>
            mention is not null && mention.TaskId == taskId && taskId != Guid.Empty && Kinds.Contains(mention.Kind) &&
            Text(mention.Name, 256) && Text(mention.Token, 2048) && Text(mention.IdentityKey, 64) &&
            Optional(mention.DocumentPath, 1024) && Optional(mention.SheetKey, 1536)
                ? mention with { }
                : throw new PluginException("A mention identity is invalid or belongs to another task.")).ToArray();
    }

    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && Optional(value, maximum);

    private static bool Optional(string? value, int maximum) => value is null || value.Length <= maximum && !value.Any(char.IsControl);
}

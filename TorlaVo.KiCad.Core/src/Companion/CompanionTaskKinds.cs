namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Stable set of companion task kinds.
/// </summary>
public static class CompanionTaskKinds
{
    public const string Chat = "chat";
    public const string DesignReview = "design_review";

    /// <summary>Every user-selectable companion task, in display order.</summary>
    public static IReadOnlyList<CompanionTaskKindDefinition> Available { get; } =
    [
        new(Chat, "Chat", "Ask questions and work on your design with AI."),
        new(DesignReview, "Design review",
            "Follow a checklist and inspect findings beside the schematic and layout."),
    ];

    /// <summary>True for currently supported task ids.</summary>
    public static bool IsAvailable(string kind) => Available.Any(choice => choice.Id == kind);

    /// <summary>Display name with a safe fallback.</summary>
    public static string GetDisplayName(string kind) =>
        Available.FirstOrDefault(choice => choice.Id == kind)?.DisplayName ?? "Task";

    /// <summary>True for a well-formed task id, whether or not it is currently available.</summary>
    internal static bool IsValidIdentity(string kind) =>
        kind is { Length: > 0 and <= 64 } && char.IsAsciiLetterLower(kind[0]) &&
        kind.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_');
}

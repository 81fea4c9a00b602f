namespace TorlaVo.Specification;

/// <summary>
/// The resume candidate of one interview conversation: its newest checkpoint, the question,
/// status, source revision and sequence, and when that checkpoint was saved (UTC, round-trip format).
/// </summary>
public sealed record SpecificationIntakeSummary(
    SpecificationIntakeCheckpointIdentity Identity,
    string Message,
    string Status,
    long Revision,
    int Sequence,
    string SavedAt);

/// <summary>A reopened interview: its newest checkpoint and the completed turns, oldest first.</summary>
public sealed record SpecificationIntakeConversation(
    SpecificationIntakeCheckpointView Latest,
    IReadOnlyList<SpecificationConversationMessage> Messages);

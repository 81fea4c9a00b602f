using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>One row of the conversation timeline: either a saved message or an activity group.</summary>
public sealed record CompanionConversationEntry(CompanionTaskEvent? Message, CompanionActivitySnapshot? Activity);

/// <summary>One AI turn (or run of receipts) with its steps, as the activity view shows it.</summary>
public sealed record CompanionActivitySnapshot(
    Guid TaskId,
    string Key,
    CompanionActivityState State,
    string Summary,
    DateTimeOffset Started,
    DateTimeOffset? Finished,
    IReadOnlyList<CompanionActivityStep> Steps);

/// <summary>One step of an activity group; Finished is null while the step is still in progress.</summary>
public sealed record CompanionActivityStep(
    string Key,
    string Operation,
    string Summary,
    string? Details,
    CompanionActivityState State,
    DateTimeOffset Started,
    DateTimeOffset? Finished);

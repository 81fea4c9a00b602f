/*
 * Turns one archived run directory into a typed RunArtifacts by reading two files:
 * iteration-report.json is bound to private DTO records and mapped round by round into the public
 * report records, and each non-blank line of llm-calls.jsonl becomes one TranscriptCall. The DTOs
 * declare most text and list members nullable, and the mapping swaps missing strings for empty
 * ones and missing lists for empty lists, so callers rarely meet nulls. The transcript's lines
 * keep the order they have in the file and are not sorted by call index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Training;

/// <summary>One model call of a run as its transcript (<c>llm-calls.jsonl</c>) records it.</summary>
public sealed record TranscriptCall(int Round, int CallIndex, string Stage, bool ParseOk, string? SpecialistId, string Prompt, string Response);

/// <summary>A specialist finding as the iteration report records it (the action by name).</summary>
public sealed record ReportFinding(
    string SpecialistId,
    string Severity,
    string Region,
    string Rationale,
    string SuggestedAction,
    double Confidence,
    string FindingKind,
    string ObservedEvidence,
    string InferredConcern,
    string Recommendation,
    string MissingContext,
    IReadOnlyList<string>? KnowledgeIds);

/// <summary>An agenda item as the iteration report records it.</summary>
public sealed record ReportAgendaItem(string Action, string Target, string Rationale);

/// <summary>An item's outcome as the iteration report records it.</summary>
public sealed record ReportOutcome(string Action, bool Succeeded, string Detail, double? CounterfactualDelta);

/// <summary>A reverted round's diagnosis as the iteration report records it.</summary>
public sealed record ReportDiagnosis(
    double SchematicDelta,
    double BoardDelta,
    double MeanDelta,
    int ErcErrorDelta,
    int DrcViolationDelta,
    IReadOnlyList<string> WorsenedViolations,
    IReadOnlyList<string> AppliedItems);

/// <summary>One round of an archived run's iteration report.</summary>
public sealed record RoundReport(
    int Round,
    bool Reverted,
    ReportDiagnosis? Diagnosis,
    IReadOnlyList<ReportFinding> Findings,
    IReadOnlyList<ReportAgendaItem> AgendaItems,
    IReadOnlyList<string> Notes,
    IReadOnlyList<ReportOutcome> Outcomes);

/// <summary>
/// An archived quality-loop run: its id, the rounds of its <c>iteration-report.json</c> and the
/// calls of its <c>llm-calls.jsonl</c>, as written by the iteration report writer and the transcript recorder.
/// </summary>
public sealed record RunArtifacts(string RunId, IReadOnlyList<RoundReport> Rounds, IReadOnlyList<TranscriptCall> Calls)
{
    /// <summary>
    /// Case-insensitive binding lets the camelCase names in the transcript lines, such as callIndex
    /// and parseOk, fill the PascalCase record parameters; members with no matching parameter, such
    /// as sessionId or timestampUtc, are ignored.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Loads a run directory; throws when either file is missing or the report is not one.</summary>
    public static RunArtifacts Load(string runDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runDir);
        string reportPath = Path.Combine(runDir, "iteration-report.json");
        string callsPath = Path.Combine(runDir, "llm-calls.jsonl");
        // A report whose whole text is the JSON literal null deserializes to null and is rejected
        // here; text that is not valid JSON throws a JsonException instead, and a missing file
        // throws from the read.
        ReportFile report = JsonSerializer.Deserialize<ReportFile>(File.ReadAllText(reportPath), s_json)
            ?? throw new InvalidDataException($"'{reportPath}' is not an iteration report.");
        if (string.IsNullOrWhiteSpace(report.RunId))
        {
            throw new InvalidDataException($"'{reportPath}' names no run id.");
        }

        List<TranscriptCall> calls = [];
        // Lines are streamed one at a time, and blank lines anywhere in the file are skipped
        // rather than treated as calls.
        foreach (string line in File.ReadLines(callsPath).Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            // A line written by AppendAsync carries caller but no round, callIndex, stage or
            // parseOk, so it binds with round 0, index 0, an empty stage and parseOk false.
            CallLine call = JsonSerializer.Deserialize<CallLine>(line, s_json)
                ?? throw new InvalidDataException($"'{callsPath}' holds a null call.");
            // A missing stage, prompt or response becomes an empty string, while a missing
            // specialist id stays null.
            calls.Add(new TranscriptCall(call.Round, call.CallIndex, call.Stage ?? string.Empty, call.ParseOk,
                call.SpecialistId, call.Prompt ?? string.Empty, call.Response ?? string.Empty));
        }

        // A round with no delta gets a null diagnosis, and a round with no agenda gets neither
        // items nor notes. The finding's Action fills SuggestedAction, and Erc and Drc fill the
        // error and violation deltas.
        List<RoundReport> rounds = [.. (report.Rounds ?? []).Select(round => new RoundReport(
            round.Round,
            round.Reverted,
            round.Delta is null ? null : new ReportDiagnosis(
                round.Delta.Schematic, round.Delta.Board, round.Delta.Mean, round.Delta.Erc, round.Delta.Drc,
                round.Delta.Worsened ?? [], round.Delta.Applied ?? []),
            [.. (round.Findings ?? []).Select(f => new ReportFinding(
                f.SpecialistId ?? string.Empty, f.Severity ?? string.Empty, f.Region ?? string.Empty, f.Rationale ?? string.Empty,
                f.Action ?? string.Empty, f.Confidence, f.FindingKind ?? string.Empty, f.ObservedEvidence ?? string.Empty,
                f.InferredConcern ?? string.Empty, f.Recommendation ?? string.Empty, f.MissingContext ?? string.Empty, f.KnowledgeIds))],
            [.. (round.Agenda?.Items ?? []).Select(i => new ReportAgendaItem(i.Action ?? string.Empty, i.Target ?? string.Empty, i.Rationale ?? string.Empty))],
            round.Agenda?.Notes ?? [],
            [.. (round.Outcomes ?? []).Select(o => new ReportOutcome(o.Action ?? string.Empty, o.Succeeded, o.Detail ?? string.Empty, o.CounterfactualDelta))]))];
        return new RunArtifacts(report.RunId, rounds, calls);
    }

    /// <summary>
    /// Both members are nullable so that an absent run id reaches the check above and absent rounds
    /// map to an empty list.
    /// </summary>
    private sealed record ReportFile(string? RunId, List<RoundDto>? Rounds);

    private sealed record RoundDto(
        int Round,
        bool Reverted,
        DeltaDto? Delta,
        List<FindingDto>? Findings,
        AgendaDto? Agenda,
        List<OutcomeDto>? Outcomes);

    /// <summary>
    /// Missing numeric members bind as zero, so a delta that omits Erc reads as no change in ERC
    /// errors.
    /// </summary>
    private sealed record DeltaDto(double Schematic, double Board, double Mean, List<string>? Worsened, List<string>? Applied, int Erc, int Drc);

    private sealed record FindingDto(
        string? SpecialistId, string? Severity, string? Region, string? Rationale, string? Action, double Confidence,
        string? FindingKind, string? ObservedEvidence, string? InferredConcern, string? Recommendation, string? MissingContext,
        List<string>? KnowledgeIds);

    private sealed record AgendaDto(List<AgendaItemDto>? Items, List<string>? Notes);

    private sealed record AgendaItemDto(string? Action, string? Target, string? Rationale);

    private sealed record OutcomeDto(string? Action, bool Succeeded, string? Detail, double? CounterfactualDelta);

    /// <summary>
    /// The parameters mirror the per-call line that the transcript recorder's Wrap writes.
    /// </summary>
    private sealed record CallLine(
        int Round,
        int CallIndex,
        string? Stage,
        bool ParseOk,
        string? SpecialistId,
        string? Prompt,
        string? Response);
}

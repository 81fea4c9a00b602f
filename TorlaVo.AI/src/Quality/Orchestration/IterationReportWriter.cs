using System.Text.Json;
using TorlaVo.AI.Ir.Repairs;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Writes <c>iteration-report.json</c>: per round, the scores, the
/// diagnosis deltas, the specialist findings (observations → concern →
/// recommendation), the repair agenda and the outcome of each agenda item.
///
/// <para>Derives a <see cref="DesignDeltaKind"/> from each
/// <see cref="RepairAction"/> so the report lists which outcomes stand for
/// a design change, alongside their target and rationale.</para>
/// </summary>
public static class IterationReportWriter
{
    /// <summary>
    /// Cached once because JsonSerializerOptions builds and keeps its metadata cache per instance;
    /// creating a fresh one per call would redo that work on every write.
    /// </summary>
    private static readonly JsonSerializerOptions s_iterationReportJson = new() { WriteIndented = true };

    /// <summary>Serializes <paramref name="result"/>'s full iteration ladder
    /// + agenda + outcomes, and returns the total number of agenda notes
    /// across all rounds.</summary>
    public static async Task<int> WriteAsync(string reportDir, string runId, IterationResult result)
    {
        // All three checks run before anything touches the disk, so a null argument never leaves
        // behind an empty directory.
        ArgumentNullException.ThrowIfNull(reportDir);
        ArgumentNullException.ThrowIfNull(runId);
        ArgumentNullException.ThrowIfNull(result);

        // The anonymous type's property names become the JSON keys, so renaming a member here
        // changes the report's schema. Enums are written with ToString() so the file carries
        // names, not ordinals that shift when members are reordered.
        var report = new
        {
            runId,
            stopReason = result.StopReason,
            finalSchematicOverall = result.FinalSchematicOverall,
            finalBoardOverall = result.FinalBoardOverall,
            rounds = result.Rounds.Select(r => new
            {
                r.Round,
                r.SchematicOverall,
                r.BoardOverall,
                r.PreRoundSchematic,
                r.PreRoundBoard,
                r.Reverted,
                delta = r.Diagnosis is null ? null : new
                {
                    schematic = r.Diagnosis.SchematicDelta,
                    board = r.Diagnosis.BoardDelta,
                    mean = r.Diagnosis.MeanDelta,
                    worsened = r.Diagnosis.WorsenedViolations,
                    applied = r.Diagnosis.AppliedItems,
                    erc = r.Diagnosis.ErcErrorDelta,
                    drc = r.Diagnosis.DrcViolationDelta,
                },
                findings = r.Findings.Select(f => new
                {
                    f.SpecialistId,
                    f.Severity,
                    f.Region,
                    f.Rationale,
                    action = f.SuggestedAction.ToString(),
                    f.Confidence,
                    f.FindingKind,
                    f.ObservedEvidence,
                    f.InferredConcern,
                    f.Recommendation,
                    f.MissingContext,
                    f.KnowledgeIds,
                }),
                agenda = new
                {
                    items = r.Agenda.Items.Select(i => new
                    {
                        action = i.Action.ToString(),
                        i.Target,
                        i.Rationale,
                    }),
                    r.Agenda.Notes,
                },
                outcomes = r.Outcomes.Select(o => new
                {
                    action = o.Item.Action.ToString(),
                    o.Succeeded,
                    o.Detail,
                    o.CounterfactualDelta,
                }),
                applied = r.Outcomes
                    .Select(o => new { o, kind = DeltaKindForAction(o.Item.Action) })
                    .Where(x => x.kind is not null)
                    .Select(x => new
                    {
                        kind = x.kind!.Value.ToString(),
                        x.o.Item.Target,
                        x.o.Item.Rationale,
                        x.o.Detail,
                    }),
            }),
        };

        // CreateDirectory is a no-op when the directory already exists, so repeated runs into the
        // same directory succeed; the report file is overwritten each time.
        Directory.CreateDirectory(reportDir);
        await File.WriteAllTextAsync(
            Path.Combine(reportDir, "iteration-report.json"),
            JsonSerializer.Serialize(report, s_iterationReportJson)).ConfigureAwait(false);

        // The count covers every round, reverted ones included, so it can exceed the notes of the
        // rounds that were kept. With no rounds it is 0.
        return result.Rounds.Sum(r => r.Agenda.Notes.Count);
    }

    /// <summary>Maps a repair action to the design change it stands for.
    /// Returns null for actions without such a mapping, which the writer
    /// filters out of <c>applied</c>.</summary>
    private static DesignDeltaKind? DeltaKindForAction(RepairAction action) => action switch
    {
        RepairAction.AddDecoupling => DesignDeltaKind.AddDecoupling,
        RepairAction.InsertBlock => DesignDeltaKind.InsertBlock,
        RepairAction.SetZoneConnection => DesignDeltaKind.SetZoneConnection,
        RepairAction.BiasPlacement => DesignDeltaKind.BiasPlacement,
        RepairAction.AdjustBoardSize => DesignDeltaKind.SetBoardSize,
        _ => null,
    };
}

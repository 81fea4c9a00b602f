using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Specification;

/// <summary>
/// The schematic qualification review a workflow records for one frozen source: the engine and
/// input it ran on, its overall status, issues, the candidates it weighed with their gates, the
/// drawings of each candidate, readability notes and the findings behind its selection.
/// </summary>
public sealed record SpecificationSchematicReviewDocument(
    string SchemaId,
    string SourceRevision,
    string InputIdentity,
    string EngineIdentity,
    string Status,
    IReadOnlyList<SpecificationSchematicReviewIssue> Issues,
    IReadOnlyList<SpecificationSchematicCandidate> Candidates,
    IReadOnlyList<SpecificationCandidateFiles> Drawings,
    IReadOnlyList<string> Readability,
    IReadOnlyList<string>? SelectionFindings = null,
    string? SelectedCandidateId = null);

/// <summary>One issue the review raised: a stable code, its diagnostic and the candidate it concerns.</summary>
public sealed record SpecificationSchematicReviewIssue(string Code, string Diagnostic, string? CandidateId = null);

/// <summary>One candidate the review weighed and the gates it passed or failed.</summary>
public sealed record SpecificationSchematicCandidate(string CandidateId, IReadOnlyList<SpecificationSchematicGate>? Gates = null);

/// <summary>One qualification gate of a candidate and its outcome.</summary>
public sealed record SpecificationSchematicGate(string Gate, string Status, string? Detail = null);

/// <summary>The drawing files of one candidate, under its own "candidate-N" directory.</summary>
public sealed record SpecificationCandidateFiles(
    string CandidateId,
    string Directory,
    IReadOnlyList<SpecificationCandidateSheet> Files,
    IReadOnlyList<string>? Warnings = null);

/// <summary>One drawn sheet of a candidate with its recorded content hash and symbol inventory.</summary>
public sealed record SpecificationCandidateSheet(string RelativePath, string? ContentHash, IReadOnlyList<SpecificationCandidateSymbol> Symbols);

/// <summary>One placed symbol of a candidate sheet by reference, identity and value.</summary>
public sealed record SpecificationCandidateSymbol(string Reference, Guid Id, string Value);

/// <summary>A candidate sheet with the execution artifact it was saved as, when one was declared.</summary>
public sealed record SpecificationCandidateSheetView(SpecificationCandidateSheet Sheet, SpecificationExecutionArtifact? Artifact)
{
    public bool IsAvailable => Artifact is { IsAvailable: true, BlobId: not null };
}

/// <summary>A candidate sheet read from its exact saved bytes.</summary>
public sealed record SpecificationCandidateDrawing(SpecificationExecutionArtifactBytes File, Schematic Schematic);

/// <summary>The consistency checks of a review's candidates, drawings, issues and gates.</summary>
public static class SpecificationCandidateAttention
{
    /// <summary>The gate outcomes a review may record.</summary>
    private static readonly string[] GateStatuses = ["passed", "failed", "attention", "not-run"];

    /// <summary>
    /// Checks that candidates are named once, every drawing and issue names a weighed candidate,
    /// gate outcomes are listed ones, and a selected candidate was weighed and drawn.
    /// </summary>
    public static void Validate(SpecificationSchematicReviewDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var candidates = document.Candidates.Select(candidate => candidate.CandidateId).ToArray();
        if (candidates.Any(string.IsNullOrWhiteSpace) || candidates.Distinct(StringComparer.Ordinal).Count() != candidates.Length)
            throw new InvalidDataException("The recorded candidates are unnamed or repeated.");
        if (document.Drawings.Any(drawing => !candidates.Contains(drawing.CandidateId, StringComparer.Ordinal)) ||
            document.Issues.Any(issue => issue.CandidateId is { } id && !candidates.Contains(id, StringComparer.Ordinal)))
            throw new InvalidDataException("A recorded drawing or issue names a candidate the review did not weigh.");
        if (document.Candidates.Any(candidate => candidate.Gates?.Any(gate => !GateStatuses.Contains(gate.Status)) == true))
            throw new InvalidDataException("A recorded gate has an unsupported outcome.");
        if (document.SelectedCandidateId is { } selected && !document.Drawings.Any(drawing => drawing.CandidateId == selected))
            throw new InvalidDataException("The selected candidate has no recorded drawings.");
    }
}

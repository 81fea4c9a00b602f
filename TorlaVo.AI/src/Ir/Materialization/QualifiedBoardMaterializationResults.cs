using System.Collections.Immutable;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>One read-back failure: its code, the artifact path and what was wrong.</summary>
internal sealed record QualifiedBoardMaterializationReadIssue(
    QualifiedBoardMaterializationReadIssueCode Code,
    string RelativePath,
    string Diagnostic);

/// <summary>A manifest that passed strict read-back: the typed document, its exact bytes and the reference they were checked against.</summary>
internal sealed record QualifiedBoardMaterializationArtifact(
    QualifiedBoardMaterializationDocument Document,
    ReadOnlyMemory<byte> ExactBytes,
    ArtifactRef Artifact);

/// <summary>Holds either a read-back artifact or the one issue that stopped it, never both.</summary>
internal sealed class QualifiedBoardMaterializationReadResult
{
    private QualifiedBoardMaterializationReadResult(
        QualifiedBoardMaterializationArtifact? artifact,
        QualifiedBoardMaterializationReadIssue? issue)
    {
        Artifact = artifact;
        Issue = issue;
    }

    internal QualifiedBoardMaterializationArtifact? Artifact { get; }

    internal QualifiedBoardMaterializationReadIssue? Issue { get; }

    internal bool IsComplete => Artifact is not null;

    internal QualifiedBoardMaterializationArtifact RequireArtifact() =>
        Artifact ?? throw new InvalidOperationException(
            $"The board-materialization manifest failed read-back: {Issue!.Code} at {Issue.RelativePath}: {Issue.Diagnostic}");

    internal static QualifiedBoardMaterializationReadResult Complete(QualifiedBoardMaterializationArtifact artifact) =>
        new(artifact ?? throw new ArgumentNullException(nameof(artifact)), null);

    internal static QualifiedBoardMaterializationReadResult Invalid(
        QualifiedBoardMaterializationReadIssueCode code, string relativePath, string diagnostic) =>
        new(null, new QualifiedBoardMaterializationReadIssue(code, relativePath, diagnostic));
}

/// <summary>One mismatch between the manifest and the schematic root or board: its code, subject (an id, or null for a census) and diagnostic.</summary>
internal sealed record QualifiedBoardMaterializationValidationIssue(
    QualifiedBoardMaterializationValidationIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>Holds either the validated manifest body or a non-empty list of issues, never both.</summary>
internal sealed class QualifiedBoardMaterializationValidationResult
{
    private QualifiedBoardMaterializationValidationResult(
        QualifiedBoardMaterializationBody? body,
        IEnumerable<QualifiedBoardMaterializationValidationIssue> issues)
    {
        Issues = [.. issues
            .Distinct()
            .OrderBy(issue => issue.Code)
            .ThenBy(issue => issue.Subject, StringComparer.Ordinal)
            .ThenBy(issue => issue.Diagnostic, StringComparer.Ordinal)];
        if ((body is null) == Issues.IsEmpty)
            throw new ArgumentException("A materialization validation holds exactly one body or issues.");
        Body = body;
    }

    internal QualifiedBoardMaterializationBody? Body { get; }

    internal ImmutableArray<QualifiedBoardMaterializationValidationIssue> Issues { get; }

    internal bool IsValid => Body is not null;

    internal QualifiedBoardMaterializationBody RequireBody() =>
        Body ?? throw new InvalidOperationException(
            "The board materialization is invalid: " + string.Join(';', Issues.Select(issue => issue.Code)));

    internal static QualifiedBoardMaterializationValidationResult Valid(QualifiedBoardMaterializationBody body) =>
        new(body ?? throw new ArgumentNullException(nameof(body)), []);

    internal static QualifiedBoardMaterializationValidationResult Invalid(
        IEnumerable<QualifiedBoardMaterializationValidationIssue> issues) => new(null, issues);
}

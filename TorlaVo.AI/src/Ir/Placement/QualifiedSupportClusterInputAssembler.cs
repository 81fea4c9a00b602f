/*
 * Checks that a KiCad source board and a board-materialization artifact match the current design
 * root, then compiles the explicit support-cluster relationships against them into a ready
 * compiler input. The board artifact's path, media type, extension data and content hash are all
 * checked together, so one result can report both an identity problem and a hash mismatch. After
 * that, each stage stops at its first failure: strict board parsing, materialization read-back,
 * materialization validation, relationship freezing, and constraint compilation. Helper methods
 * add their issues to a shared findings list. Every failure becomes an Indeterminate result
 * carrying typed issues, and only a fully resolved compilation set produces Ready.
 */
using System.Collections.Immutable;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.AI.Ir.Materialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Assembles the exact authorities for bounded support-cluster supervision. It
/// never substitutes the sole logical part for an explicit referenced
/// placement root and never revalidates support condition from MPNs, pinout
/// text, or physical proximity.
/// </summary>
internal static class QualifiedSupportClusterInputAssembler
{
    /// <summary>
    /// Throws DecoderFallbackException on invalid UTF-8 instead of substituting replacement
    /// characters, so malformed board bytes are reported as SourceBoardBytesInvalid rather than
    /// parsed as altered text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// The typed result publishes I8, I10, and a ready I19 only after the
    /// source board, absolute 5-D materialization, and explicit relationship
    /// set all succeed through their decision-owning boundaries.
    /// </summary>
    internal static QualifiedSupportClusterInputAssemblyResult Assemble(
        SupportClusterPlacementSequenceSource source,
        ArtifactRef sourceBoardArtifact,
        ArtifactRef materializationArtifact,
        ReadOnlyMemory<byte> exactMaterializationBytes,
        IReadOnlyList<SupportClusterLogicalRelationship> relationships)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sourceBoardArtifact);
        ArgumentNullException.ThrowIfNull(materializationArtifact);
        ArgumentNullException.ThrowIfNull(relationships);
        // TryParseBoard and TryFreezeRelationships append their failure reasons to this list, so
        // each Indeterminate return that passes it already holds at least one issue.
        var findings = new List<QualifiedSupportClusterInputAssemblyIssue>(capacity: 4);

        // A single issue covers any of the three mismatches, and its subject is the artifact's own
        // path even when that path is the thing that differs.
        if (!string.Equals(sourceBoardArtifact.RelativePath, source.BoardRelativePath, StringComparison.Ordinal)
            || !string.Equals(sourceBoardArtifact.MediaType, "application/x-kicad-pcb", StringComparison.Ordinal)
            || sourceBoardArtifact.ExtensionData.Count != 0)
        {
            findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                QualifiedSupportClusterInputAssemblyIssueCode.SourceBoardArtifactInvalid,
                sourceBoardArtifact.RelativePath,
                "The source-board artifact path, media type, or extension surface is not the exact placement source."));
        }

        // The hash is recomputed over the exact bytes that will be parsed, which ties the parsed
        // board to the artifact's recorded content.
        if (ArtifactHash.Compute(source.ExactBoardBytes.AsSpan()) != sourceBoardArtifact.ContentHash)
        {
            findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                QualifiedSupportClusterInputAssemblyIssueCode.SourceBoardBytesHashMismatch,
                sourceBoardArtifact.RelativePath,
                "The exact placement-source board bytes do not reproduce the source-board artifact hash."));
        }

        // Both identity checks run before this return, so the caller sees every identity issue at
        // once, and nothing is parsed from an unverified board.
        if (findings.Count != 0)
        {
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(findings);
        }

        if (!TryParseBoard(source, findings, out var board, out var syntax))
        {
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(findings);
        }

        // The reader is bound to the current root's package id, board setup id, revision hash, the
        // canonical hash of its logical graph and the checked source-board artifact, so a
        // materialization made for another design state fails read-back.
        var materializationRead = QualifiedBoardMaterializationArtifactReader.Read(
            exactMaterializationBytes,
            materializationArtifact,
            source.CurrentRoot!.PackageId,
            source.CurrentRoot.PhysicalDesignPlan.BoardSetup.Id,
            source.CurrentRevisionHash,
            CanonicalDesignJson.ComputeHash(source.CurrentRoot.LogicalDesignGraph),
            sourceBoardArtifact);
        if (!materializationRead.IsComplete)
        {
            var issue = materializationRead.Issue;
            // When the read result carries no issue, the subject falls back to the materialization
            // artifact path and the parentheses in the diagnostic are empty.
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate([new QualifiedSupportClusterInputAssemblyIssue(
                QualifiedSupportClusterInputAssemblyIssueCode.MaterializationManifestInvalid,
                issue?.RelativePath ?? materializationArtifact.RelativePath,
                $"The board-materialization artifact failed strict read-back ({issue?.Code}).")]);
        }

        var materialization = materializationRead.RequireArtifact();
        // Validation cross-checks the root, the parsed board model, its raw syntax tree and the
        // materialization body; the body it returns is the one projected into the crosswalk below.
        var materializationValidation = QualifiedBoardMaterializationValidator.Validate(
            source.CurrentRoot,
            board,
            syntax,
            materialization.Document.Body);
        if (!materializationValidation.IsValid)
        {
            // Each validation issue maps to one assembly issue, keeping its subject and joining
            // code and diagnostic as "Code: Diagnostic".
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(materializationValidation.Issues
                .Select(issue => new QualifiedSupportClusterInputAssemblyIssue(
                    QualifiedSupportClusterInputAssemblyIssueCode.MaterializationValidationInvalid,
                    issue.Subject,
                    $"{issue.Code}: {issue.Diagnostic}")));
        }

        // Relationships are frozen only after the board and materialization pass, so relationship
        // problems are reported only for inputs that have passed those checks.
        var frozenRelationships = TryFreezeRelationships(relationships, findings);
        if (frozenRelationships is null)
        {
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(findings);
        }

        var crosswalk = ProjectCrosswalk(materializationValidation.RequireBody());
        var compilerInput = new SupportClusterConstraintCompilerInput(
            source.CurrentRoot.LogicalDesignGraph,
            source.CurrentRoot.ConstraintSet,
            board,
            frozenRelationships,
            crosswalk);
        // Only these four exception types become a closure issue; any other exception from the
        // compiler propagates to the caller.
        IReadOnlyList<SupportClusterConstraintCompilation> compilations;
        try
        {
            compilations = SupportClusterConstraintCompiler.Compile(compilerInput);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(
                [new QualifiedSupportClusterInputAssemblyIssue(
                    QualifiedSupportClusterInputAssemblyIssueCode.SupportRelationshipClosureInvalid,
                    Diagnostic: $"The explicit support relationship closure is invalid ({exception.GetType().Name}).")]);
        }

        // Ready requires at least one compilation, and each one must be exactly "resolved"
        // (ordinal, so "Resolved" fails), must have a compiled constraint and must have no issue
        // codes.
        if (compilations.Count == 0 || compilations.Any(compilation =>
            !string.Equals(compilation.Disposition, "resolved", StringComparison.Ordinal)
            || compilation.CompiledConstraint is null
            || compilation.IssueCodes.Count != 0))
        {
            // An empty set yields one generic issue; otherwise only the failing compilations are
            // reported, keyed by constraint id. For example, codes A and B give "...did not
            // compile: A,B", and a failure with no codes ends right after the colon.
            IEnumerable<QualifiedSupportClusterInputAssemblyIssue> compilationIssues = compilations.Count == 0
                ? new[]
                {
                    new QualifiedSupportClusterInputAssemblyIssue(
                        QualifiedSupportClusterInputAssemblyIssueCode.SupportRelationshipClosureInvalid,
                        Diagnostic: "The qualified root contains no explicitly related support-cluster constraint.")
                }
                : compilations
                    .Where(compilation => !string.Equals(compilation.Disposition, "resolved", StringComparison.Ordinal)
                        || compilation.CompiledConstraint is null
                        || compilation.IssueCodes.Count != 0)
                    .Select(compilation => new QualifiedSupportClusterInputAssemblyIssue(
                        QualifiedSupportClusterInputAssemblyIssueCode.SupportRelationshipClosureInvalid,
                        compilation.ConstraintId.ToString(),
                        "The explicit support relationship did not compile: " + string.Join(',', compilation.IssueCodes)));
            return QualifiedSupportClusterInputAssemblyResult.Indeterminate(compilationIssues);
        }

        // The compiler input carries the frozen relationships and the sorted crosswalk, so
        // consumers of Ready see the same ordering the compiler saw.
        return QualifiedSupportClusterInputAssemblyResult.Ready(new QualifiedSupportClusterInputAssembly(
            source,
            sourceBoardArtifact,
            materialization,
            compilerInput));
    }

    /// <summary>
    /// A single typed board family seals the exact source parse and model.
    /// Any recovery is a fail-closed projection limit, not advisory input.
    /// </summary>
    private static bool TryParseBoard(
        SupportClusterPlacementSequenceSource source,
        List<QualifiedSupportClusterInputAssemblyIssue> findings,
        out Board board,
        out SExprNode syntax)
    {
        // The out values are set so the method can return false early; callers read them only when
        // it returns true.
        board = null!;
        syntax = null!;
        try
        {
            var boardText = StrictUtf8.GetString(source.ExactBoardBytes.AsSpan());
            // Any recovery from the syntax parser rejects the board, because a recovered tree no
            // longer reflects the exact bytes.
            syntax = SExprParser.Parse(boardText, out var recovery);
            if (recovery.Count != 0)
            {
                findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                    QualifiedSupportClusterInputAssemblyIssueCode.SourceBoardRecoveryRequired,
                    source.BoardRelativePath,
                    "The exact placement-source board syntax required parser recovery."));
                return false;
            }
            // The thrown ParseException is caught below, so a wrong root keyword is reported as
            // invalid bytes rather than as recovery.
            if (!string.Equals(syntax.Keyword, "kicad_pcb", StringComparison.Ordinal))
            {
                throw new ParseException("Expected a kicad_pcb root.", syntax.Line);
            }

            // The same text is parsed a second time into the board model, and recoveries from that
            // parser reject the board too, so both the syntax tree and the model reflect the exact
            // source.
            board = KicadPcbParser.Parse(boardText);
            if (board.SourceRecoveries.Count != 0)
            {
                findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                    QualifiedSupportClusterInputAssemblyIssueCode.SourceBoardRecoveryRequired,
                    source.BoardRelativePath,
                    "The exact placement-source board model required parser recovery."));
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is DecoderFallbackException or ParseException or FormatException or OverflowException or ArgumentException)
        {
            findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                QualifiedSupportClusterInputAssemblyIssueCode.SourceBoardBytesInvalid,
                source.BoardRelativePath,
                $"The exact placement-source bytes are not a strict KiCad board ({exception.GetType().Name})."));
            return false;
        }
    }

    /// <summary>
    /// Parts, pins and nets are each sorted by the ordinal string form of their ids, so the
    /// crosswalk's order does not depend on the row order in the materialization body.
    /// </summary>
    private static SupportClusterMaterializationCrosswalk ProjectCrosswalk(QualifiedBoardMaterializationBody body)
        => new(
            body.Parts
                .OrderBy(row => row.PartId.ToString(), StringComparer.Ordinal)
                .Select(row => new SupportClusterPartMaterialization(
                    row.PartId,
                    row.MaterializedReference,
                    row.MaterializedFootprintLibraryId,
                    row.VerifiedFootprintContentHash))
                .ToArray(),
            body.Pins
                .OrderBy(row => row.PinId.ToString(), StringComparer.Ordinal)
                .Select(row => new SupportClusterPinMaterialization(row.PinId, row.FootprintPadKey))
                .ToArray(),
            body.Nets
                .OrderBy(row => row.NetId.ToString(), StringComparer.Ordinal)
                .Select(row => new SupportClusterNetMaterialization(
                    row.NetId,
                    row.BoardNetCode,
                    row.MaterializedNetName))
                .ToArray());

    /// <summary>
    /// Returns a deterministically ordered copy of the relationships, or null after adding exactly
    /// one finding when the list is empty, holds a null entry, or fails during projection.
    /// </summary>
    private static SupportClusterLogicalRelationship[]? TryFreezeRelationships(
        IReadOnlyList<SupportClusterLogicalRelationship> relationships,
        List<QualifiedSupportClusterInputAssemblyIssue> findings)
    {
        try
        {
            if (relationships.Count == 0)
            {
                findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                    QualifiedSupportClusterInputAssemblyIssueCode.SupportRelationshipClosureInvalid,
                    Diagnostic: "No explicit support relationship was supplied; topology and references are not authority."));
                return null;
            }

            // Throwing ArgumentException sends the null entry to the catch below, where it becomes
            // a typed finding.
            if (relationships.Any(relationship => relationship is null))
            {
                // Contains this resource-controlled defect as a typed input
                // result instead of collapsing it to ArgumentNull/null-ref.
                throw new ArgumentException("Support relationships cannot contain null entries.");
            }

            // The `with` expressions build new records, so the caller's records are left as they
            // are. Pins sort by PinId then Role, participants by PartId then Role, and
            // relationships by ConstraintId then Kind, all by ordinal string comparison. A null
            // Participants or Pins collection raises NullReferenceException, which is also caught
            // below.
            return relationships
                .Select(relationship => relationship with
                {
                    Participants = Array.AsReadOnly(relationship.Participants
                        .Select(participant => participant with
                        {
                            Pins = Array.AsReadOnly(participant.Pins
                                .OrderBy(pin => pin.PinId.ToString(), StringComparer.Ordinal)
                                .ThenBy(pin => pin.Role, StringComparer.Ordinal)
                                .ToArray())
                        })
                        .OrderBy(participant => participant.PartId.ToString(), StringComparer.Ordinal)
                        .ThenBy(participant => participant.Role, StringComparer.Ordinal)
                        .ToArray())
                })
                .OrderBy(relationship => relationship.ConstraintId.ToString(), StringComparer.Ordinal)
                .ThenBy(relationship => relationship.Kind, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception exception) when (exception is ArgumentException or NullReferenceException)
        {
            findings.Add(new QualifiedSupportClusterInputAssemblyIssue(
                QualifiedSupportClusterInputAssemblyIssueCode.SupportRelationshipClosureInvalid,
                Diagnostic: $"The explicit support relationship collection is invalid ({exception.GetType().Name})."));
            return null;
        }
    }
}

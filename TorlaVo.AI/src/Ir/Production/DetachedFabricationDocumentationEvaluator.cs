/*
 * Decides whether a detached fabrication-document SVG in an observed file tree is the exact,
 * coherent projection of a given kicad_pcb source under one fixed profile. Evaluate runs a gated
 * pipeline: it checks the profile, parses, replays and renders the source through
 * TryProjectSource, validates the file-census observation, finds and reads the payload, and then
 * runs comparisons. Each comparison writes one named check state and may add an issue. Every check
 * id starts Indeterminate and is overwritten only as stages succeed, and each exit goes through
 * Finish, which emits one row per check id in CheckIds order. Evidence hashes are length-prefixed
 * digests of the facts each check compared.
 */
namespace TorlaVo.AI.Ir.Production;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

internal static class DetachedFabricationDocumentationEvaluator
{
    /// <summary>
    /// No BOM is emitted on encode, and invalid bytes throw DecoderFallbackException on decode.
    /// TryProjectSource catches that exception and reports the source as indeterminate instead of
    /// silently substituting characters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding s_strictUtf8 = new(false, true);

    /// <summary>
    /// The profile must be non-null. The source bytes may be empty and the observation may be null;
    /// both produce issues rather than exceptions. Later stages run only after earlier ones
    /// succeed, so the issue list tells how far evaluation got.
    /// </summary>
    internal static DetachedFabricationDocumentationEvaluationResult Evaluate(
        System.ReadOnlyMemory<byte> exactSourceBoardBytes,
        DetachedFabricationDocumentationProfile profile,
        DetachedFabricationFileCensusObservation? observation)
    {
        System.ArgumentNullException.ThrowIfNull(profile);
        // Seeding every id means any check not reached before an early return still appears in the
        // result, with a diagnostic naming it. ToDictionary would throw if CheckIds held a
        // duplicate id.
        var states = DetachedFabricationDocumentationV1.CheckIds.ToDictionary(
            checkId => checkId,
            checkId => CheckState.Indeterminate(checkId + " has not been measured."),
            System.StringComparer.Ordinal);
        var issues = new System.Collections.Generic.List<DetachedFabricationDocumentationIssue>();

        // An unsupported profile stops evaluation before the source bytes are touched. Only
        // source-and-policy becomes Mismatch; every other check stays at its seeded Indeterminate
        // state.
        if (!IsSupported(profile))
        {
            states["source-and-policy"] = CheckState.Mismatch(
                "The detached fabrication-document profile is unsupported.",
                Evidence("unsupported-profile", DescribeProfile(profile)));
            issues.Add(Issue(
                DetachedFabricationDocumentationIssueCode.ProfileUnsupported,
                profile.ProfileId,
                "The profile identity, version, filename, source layers, dimension policy, drawing version, normalization, or effective units are unsupported."));
            return Finish(states, issues);
        }

        // The memory is copied into an array because the span comparisons, hashing and parsing
        // below all work on byte[].
        var exactBytes = exactSourceBoardBytes.ToArray();
        var sourceResult = TryProjectSource(exactBytes, profile);
        if (sourceResult.Projection is null)
        {
            // An empty source gets no evidence hash, since there are no bytes to digest.
            ArtifactHash? sourceEvidence = exactBytes.Length == 0
                ? null
                : ArtifactHash.Compute(exactBytes);
            // TryProjectSource reports parse and replay failures as indeterminate, and
            // qualification and render failures as mismatches; that choice carries straight into
            // this check state.
            states["source-and-policy"] = sourceResult.IsIndeterminate
                ? CheckState.Indeterminate(sourceResult.Diagnostic, sourceEvidence)
                : CheckState.Mismatch(sourceResult.Diagnostic, sourceEvidence);
            issues.Add(Issue(sourceResult.IssueCode, sourceResult.Subject, sourceResult.Diagnostic));
            return Finish(states, issues);
        }

        var source = sourceResult.Projection;
        // This source evidence binds the raw source hash, the full profile description and the
        // hash of the regenerated canonical SVG. It is reused inside documentEvidence below, so
        // every document check is tied to it.
        var sourceEvidenceHash = Evidence(
            ArtifactHash.Compute(exactBytes).ToString(),
            DescribeProfile(profile),
            source.CanonicalContentHash.ToString());
        states["source-and-policy"] = CheckState.Matched(
            "The exact canonical PCB is qualified and reproducible under the frozen observational policy.",
            sourceEvidenceHash);

        // The census is validated only after the source passes, so a census failure still leaves
        // source-and-policy recorded as Matched.
        if (!TryValidateObservation(observation, out var observationDiagnostic))
        {
            states["file-census"] = CheckState.Indeterminate(
                observationDiagnostic,
                observation?.Evaluation.CensusContentHash);
            issues.Add(Issue(
                DetachedFabricationDocumentationIssueCode.FileCensusNotExact,
                null,
                observationDiagnostic));
            return Finish(states, issues);
        }

        // TryValidateObservation returns true only for a non-null observation, so the
        // null-forgiving operator holds here.
        var census = observation!;
        states["file-census"] = CheckState.Matched(
            "The evaluator consumes one exact immutable detached file-tree observation.",
            census.Evaluation.CensusContentHash);

        // Dropping the control file leaves only payload files. This ToDictionary repeats the
        // indexing that TryValidateObservation already completed without throwing, so duplicate
        // paths cannot reach this point.
        var payloads = census.Files
            .Where(file => !string.Equals(
                file.RelativePath,
                "torlavo-fabrication-file-census.v1.json",
                System.StringComparison.Ordinal))
            .ToDictionary(file => file.RelativePath, System.StringComparer.Ordinal);
        string expectedPath = DetachedFabricationDocumentationV1.GetDocumentPath(profile.FilenamePrefix);
        // Every payload whose path ends in "-fabrication.svg", in any letter case, counts as a
        // document role. For example, if the tree holds both the expected path and a stray
        // "old-fabrication.svg", the sorted role set has two entries and the exact comparison
        // fails.
        string[] roleSet = payloads.Keys
            .Where(IsFabricationDocumentationRole)
            .Order(System.StringComparer.Ordinal)
            .ToArray();
        bool exactRoleSet = roleSet.AsSpan().SequenceEqual(
            [expectedPath],
            System.StringComparer.Ordinal);
        // A role-set mismatch only records an issue here. Evaluation continues, and exactRoleSet
        // later forces canonical-svg to Mismatch.
        if (!exactRoleSet)
        {
            issues.Add(Issue(
                DetachedFabricationDocumentationIssueCode.DocumentRoleSetMismatch,
                null,
                "The detached fabrication-document role set is absent, added to, or renamed."));
        }

        // Without the payload no document comparison is possible, so every check after the two
        // stage checks is refused as Mismatch.
        if (!payloads.TryGetValue(expectedPath, out DetachedFabricationFileSnapshot? payload))
        {
            issues.Add(Issue(
                DetachedFabricationDocumentationIssueCode.RequiredPayloadMissing,
                expectedPath,
                "The mandatory canonical fabrication-document payload is absent."));
            RefuseDocumentChecks(
                states,
                source,
                "The mandatory fabrication-document payload is absent.");
            return Finish(states, issues);
        }

        // The observed bytes are read by the same reader that reread the regenerated SVG in
        // TryProjectSource, so both sides reach the comparisons as the same observation type.
        var document = FabricationDocumentationSvgReader.Read(payload.ExactBytes.AsMemory());
        // A single evidence hash serves every document check. A null census hash contributes an
        // empty string, and the role set is comma-joined in ordinal order.
        var documentEvidence = Evidence(
            sourceEvidenceHash.ToString(),
            census.Evaluation.CensusContentHash?.ToString() ?? string.Empty,
            expectedPath,
            source.CanonicalContentHash.ToString(),
            payload.ContentHash.ToString(),
            string.Join(',', roleSet));
        // An unreadable SVG refuses all later checks and returns. The reader's own diagnostic is
        // used when one is given.
        if (!document.IsValid)
        {
            string diagnostic = document.Diagnostic ?? "The independent SVG reader refused the payload.";
            issues.Add(Issue(DetachedFabricationDocumentationIssueCode.SvgInvalidOrNonCanonical,
                expectedPath, diagnostic));
            RefuseDocumentChecks(states, source, diagnostic, documentEvidence);
            return Finish(states, issues);
        }

        // IsValid was checked above, so Observation is non-null here.
        FabricationDocumentationSvgObservation actual = document.Observation!;
        // Being canonical needs both an exact role set and a payload that is byte-for-byte
        // identical to the regenerated bytes. A single extra role file therefore fails this check
        // even when the payload bytes are perfect.
        bool canonicalPayload = exactRoleSet &&
            payload.ExactBytes.AsSpan().SequenceEqual(source.CanonicalBytes);
        states["canonical-svg"] = canonicalPayload
            ? CheckState.Matched(
                "The detached SVG exactly matches source-regenerated canonical UTF-8/LF bytes and role framing.",
                documentEvidence)
            : CheckState.Mismatch(
                "The detached SVG bytes, ordering, framing, or document role set is noncanonical.",
                documentEvidence);
        if (!canonicalPayload)
        {
            issues.Add(Issue(DetachedFabricationDocumentationIssueCode.CanonicalPayloadMismatch,
                expectedPath, "The observed SVG differs from the exact source-regenerated canonical payload or role set."));
        }

        // Each comparison below sets its own check independently, so every disagreeing aspect is
        // reported rather than only the first one. Notes compare the source observation against
        // the source facts recovered from the SVG rows.
        bool notes = NotesMatch(source.Observation, actual);
        SetComparison(states, issues,
            "source-note-census", notes, documentEvidence,
            DetachedFabricationDocumentationIssueCode.SourceNoteCensusMismatch,
            "The included and pathless-excluded source-note censuses agree exactly.");
        bool metadata = MetadataMatch(source.Observation, actual);
        SetComparison(states, issues,
            "source-metadata-census", metadata, documentEvidence,
            DetachedFabricationDocumentationIssueCode.SourceMetadataCensusMismatch,
            "Every present source metadata key and exact value agrees.");
        bool dimensions = DimensionsMatch(source.Observation, actual);
        SetComparison(states, issues,
            "source-dimension-census", dimensions, documentEvidence,
            DetachedFabricationDocumentationIssueCode.SourceDimensionCensusMismatch,
            "Every board-level dimension source fact agrees in canonical identity order.");
        // Displayed content is compared against ExpectedSvg, the reread of the regenerated SVG,
        // not against the source observation. This brings visible text envelopes, ids and paths
        // into the comparison.
        bool displayedContent = DisplayedNoteAndMetadataMatch(source.ExpectedSvg, actual);
        SetComparison(states, issues,
            "displayed-note-and-metadata-content",
            displayedContent, documentEvidence,
            DetachedFabricationDocumentationIssueCode.DisplayedNoteOrMetadataContentMismatch,
            "Every visible note and metadata string, envelope, path, and semantic owner agrees.");
        // Beyond matching the expected geometry and labels, each observed dimension must also be
        // self-consistent: its stored measured value and shown text must agree with its own
        // endpoints and format.
        bool displayGeometry = DimensionGeometryAndDisplayMatch(source.ExpectedSvg, actual) &&
            actual.Dimensions.All(row => DimensionDisplayIsInternallyConsistent(row.Source));
        SetComparison(states, issues,
            "dimension-geometry-and-display",
            displayGeometry, documentEvidence,
            DetachedFabricationDocumentationIssueCode.DimensionGeometryOrDisplayMismatch,
            "Every dimension geometry path and label agrees, and measurements remain internally consistent.");

        // Coherence is the conjunction of every earlier result plus a source outline check and a
        // full semantic comparison with ExpectedSvg. Any earlier mismatch therefore also fails
        // this check, so a single defect produces at least two issues.
        bool coherent = canonicalPayload && notes && metadata && dimensions && displayedContent && displayGeometry &&
            OutlineMatches(source.Observation.OutlineContours, actual.OutlineContours) &&
            SvgSemanticsMatch(source.ExpectedSvg, actual);
        states["document-source-cross-output"] = coherent
            ? CheckState.Matched(
                "The exact source, detached census, recovered semantics, visible paths, and canonical payload form one coherent observation.",
                documentEvidence)
            : CheckState.Mismatch(
                "The exact source, detached census, recovered semantics, visible paths, or canonical payload disagree.",
                documentEvidence);
        if (!coherent)
        {
            issues.Add(Issue(DetachedFabricationDocumentationIssueCode.DocumentSourceCrossOutputMismatch,
                expectedPath, "The detached document is not a coherent cross-output projection of the exact PCB source."));
        }

        return Finish(states, issues);
    }

    /// <summary>
    /// Every tested field must equal its single v1 value. Source note layers must match in order.
    /// Effective automatic units may be absent or one of millimeters, inches or mils.
    /// </summary>
    private static bool IsSupported(DetachedFabricationDocumentationProfile profile)
        => string.Equals(
                profile.ProfileId,
                "torlavo.ai.detached-fabrication-documentation",
                System.StringComparison.Ordinal)
            && profile.ProfileVersion == 1
            && profile.SourceNoteLayers.SequenceEqual(DetachedFabricationDocumentationV1.SourceNoteLayers)
            && profile.DimensionInclusionPolicy ==
                DetachedFabricationDocumentationDimensionInclusionPolicy.AllBoardLevelDimensions
            && profile.CanonicalDrawingVersion == 1
            && profile.Normalization ==
                DetachedFabricationDocumentationNormalization.PathOnlyPanelizedNewstroke
            && (!profile.EffectiveAutomaticUnits.HasValue
                || profile.EffectiveAutomaticUnits.Value is
                    DimensionUnits.Millimeters or DimensionUnits.Inches or DimensionUnits.Mils);

    /// <summary>
    /// The outer try covers decoding, parsing, replay and capture; its failures are indeterminate.
    /// The inner try covers rendering and rereading; its failures are mismatches because the source
    /// itself was accepted. On success the result carries the observation, the canonical bytes,
    /// their hash and the reread SVG observation.
    /// </summary>
    private static SourceProjectionResult TryProjectSource(
        byte[] exactBytes,
        DetachedFabricationDocumentationProfile profile)
    {
        try
        {
            // The strict encoder never writes a preamble, so source bytes that start with a BOM
            // could never equal the writer replay below. They are rejected early with a specific
            // diagnostic.
            if (exactBytes.Length == 0 || exactBytes.AsSpan().StartsWith(System.Text.Encoding.UTF8.Preamble))
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDocumentationIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source PCB bytes are absent or begin with a UTF-8 byte-order mark.");
            }

            string text = s_strictUtf8.GetString(exactBytes);
            // The generic S-expression parse confirms the root keyword and that no recovery was
            // needed before the board-specific parser runs. Any recorded recovery counts as
            // noncanonical.
            if (!string.Equals(SExprParser.Parse(text, out IReadOnlyList<SExprRecovery> recoveries).Keyword,
                    "kicad_pcb", System.StringComparison.Ordinal) ||
                recoveries.Count != 0)
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDocumentationIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source is not a recovery-free kicad_pcb document.");
            }

            Board board = KicadPcbParser.Parse(text);
            // Replay serializes the parsed board and re-encodes it. Only sources that are
            // byte-identical to the writer's own output pass, and a board carrying a source path
            // or recoveries is refused as well.
            byte[] serializedBytes = s_strictUtf8.GetBytes(KicadPcbSerializer.Serialize(board));
            if (board.SourcePath is not null || board.SourceRecoveries.Count != 0 ||
                !serializedBytes.AsSpan().SequenceEqual(exactBytes))
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDocumentationIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source PCB is not a canonical path-free TorlaVo writer replay.");
            }

            // Capture resolves automatic dimension units from the profile. Exceptions thrown here
            // fall to the outer catch, so they are reported as indeterminate.
            FabricationDocumentationQualification qualification = FabricationDocumentationObservation.Capture(
                board,
                profile.EffectiveAutomaticUnits);
            if (!qualification.IsQualified)
            {
                // Issue codes are comma-joined into the diagnostic; for example, two issues A and
                // B give "...observation: A, B.".
                string reasons = string.Join(
                    ", ",
                    qualification.Issues.Select(issue => issue.Code));
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDocumentationIssueCode.SourceObservationNotQualified,
                    "The source cannot form one complete fabrication-document observation: " + reasons + ".");
            }

            FabricationDocumentationObservation observation = qualification.Observation!;
            try
            {
                // The exporter's text is encoded and then reread by the independent reader. The
                // reread observation becomes the ExpectedSvg baseline used by the display and
                // semantic comparisons.
                byte[] svgBytes = s_strictUtf8.GetBytes(FabricationDocumentationExporter.Export(observation));
                FabricationDocumentationSvgReadResult reread = FabricationDocumentationSvgReader.Read(
                    svgBytes.AsMemory());
                if (!reread.IsValid)
                {
                    return SourceProjectionResult.Mismatch(
                        DetachedFabricationDocumentationIssueCode.SourceDocumentNotRenderable,
                        $"The source-derived canonical fabrication document was refused by the independent v1 reader ({reread.IssueCode}: {reread.Diagnostic}).");
                }

                return SourceProjectionResult.Complete(new SourceProjection(
                    observation,
                    svgBytes,
                    ArtifactHash.Compute(svgBytes),
                    reread.Observation!));
            }
            catch (FabricationDocumentationRenderException ex)
            {
                // Render exceptions carry the identity of the offending source item, which becomes
                // the issue subject.
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDocumentationIssueCode.SourceDocumentNotRenderable,
                    $"The source observation cannot be rendered canonically ({ex.Code}).",
                    ex.SourceIdentity);
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or
                System.InvalidOperationException or System.NotSupportedException or System.OverflowException)
            {
                // Other listed exceptions from export or reread are reported by type name only,
                // with no subject.
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDocumentationIssueCode.SourceDocumentNotRenderable,
                    "The source observation cannot be rendered canonically (" + ex.GetType().Name + ").");
            }
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or
            System.FormatException or System.InvalidOperationException or
            System.OverflowException or System.Text.DecoderFallbackException or
            ParseException)
        {
            // Any listed exception from decoding, parsing, serialization or capture lands here as
            // indeterminate. Exception types not listed propagate to the caller.
            return SourceProjectionResult.Indeterminate(
                DetachedFabricationDocumentationIssueCode.SourceBoardInvalidOrNonCanonical,
                "The exact source PCB could not be parsed and replayed (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Returns true only for an observation flagged exact whose file tree agrees with its own
    /// sealed descriptor. The diagnostic is set on every path.
    /// </summary>
    private static bool TryValidateObservation(
        DetachedFabricationFileCensusObservation? observation,
        out string diagnostic)
    {
        if (observation is null || !observation.IsExact)
        {
            diagnostic = "No exact immutable detached file-census observation is available.";
            return false;
        }

        try
        {
            // Expected files come from the sealed descriptor body. A duplicate path makes
            // ToDictionary throw ArgumentException, which is caught below.
            var expectedFiles = observation.Evaluation.Document.Body.Files
                .ToDictionary(file => file.RelativePath, System.StringComparer.Ordinal);
            var actualPayloads = observation.Files
                .Where(file => !string.Equals(
                    file.RelativePath,
                    "torlavo-fabrication-file-census.v1.json",
                    System.StringComparison.Ordinal))
                .ToDictionary(file => file.RelativePath, System.StringComparer.Ordinal);
            // The control file must appear exactly once, and its content hash must equal the
            // census hash recorded in the evaluation.
            DetachedFabricationFileSnapshot[] control = observation.Files
                .Where(file => string.Equals(
                    file.RelativePath,
                    "torlavo-fabrication-file-census.v1.json",
                    System.StringComparison.Ordinal))
                .ToArray();
            // The payload path sets must be equal in ordinal order, and each descriptor entry must
            // match its file in hash and length. The descriptor's media type must also equal the
            // one derived from the path. For example, a descriptor listing a 10-byte file that is
            // 12 bytes on disk makes exact false.
            bool exact = control.Length == 1 &&
                control[0].ContentHash == observation.Evaluation.CensusContentHash &&
                expectedFiles.Keys.Order(System.StringComparer.Ordinal).SequenceEqual(
                    actualPayloads.Keys.Order(System.StringComparer.Ordinal),
                    System.StringComparer.Ordinal) &&
                expectedFiles.All(pair =>
                    actualPayloads.TryGetValue(pair.Key, out DetachedFabricationFileSnapshot? actual) &&
                    pair.Value.ContentHash == actual.ContentHash &&
                    pair.Value.ByteLength == actual.ByteLength &&
                    string.Equals(
                        pair.Value.MediaType,
                        DetachedFabricationFileCensusV1.GetMediaType(pair.Key),
                        System.StringComparison.Ordinal));
            diagnostic = exact
                ? "The immutable observation is exact."
                : "The immutable observation object disagrees with its sealed descriptor or control-file census.";
            return exact;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            diagnostic = "The immutable observation cannot be indexed as one exact path census (" +
                ex.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Skips the first two entries of CheckIds, leaving those states untouched, and marks every
    /// later check Mismatch with the same diagnostic. Without an explicit evidence hash, it hashes
    /// the canonical content hash together with the diagnostic.
    /// </summary>
    private static void RefuseDocumentChecks(
        System.Collections.Generic.IDictionary<string, CheckState> states,
        SourceProjection projection,
        string diagnostic,
        ArtifactHash? evidenceHash = null)
    {
        ArtifactHash hash = evidenceHash ?? Evidence(projection.CanonicalContentHash.ToString(), diagnostic);
        foreach (string checkId in DetachedFabricationDocumentationV1.CheckIds.Skip(2))
        {
            states[checkId] = CheckState.Mismatch(diagnostic, hash);
        }
    }

    /// <summary>
    /// Writes one check state from a boolean. On mismatch, the diagnostic is the matched text
    /// prefixed with "Mismatch: ", and the issue carries no subject.
    /// </summary>
    private static void SetComparison(
        System.Collections.Generic.IDictionary<string, CheckState> states,
        System.Collections.Generic.List<DetachedFabricationDocumentationIssue> issues,
        string checkId,
        bool matches,
        ArtifactHash evidenceHash,
        DetachedFabricationDocumentationIssueCode issueCode,
        string matchedDiagnostic)
    {
        states[checkId] = matches
            ? CheckState.Matched(matchedDiagnostic, evidenceHash)
            : CheckState.Mismatch("Mismatch: " + matchedDiagnostic, evidenceHash);
        if (!matches)
        {
            issues.Add(Issue(issueCode, null, "Mismatch: " + matchedDiagnostic));
        }
    }

    /// <summary>
    /// Included and excluded notes are each compared element by element in order. Extra, missing or
    /// reordered rows fail the comparison.
    /// </summary>
    private static bool NotesMatch(
        FabricationDocumentationObservation expected,
        FabricationDocumentationSvgObservation actual)
        => SequenceMatches(expected.IncludedNotes, actual.Notes.Select(row => row.Source), NoteMatches)
            && SequenceMatches(
                expected.ExcludedNotes,
                actual.ExcludedNotes.Select(row => row.Source),
                ExcludedNoteMatches);

    /// <summary>
    /// SequenceEqual uses the element type's default equality, so key order and count matter as
    /// well as values.
    /// </summary>
    private static bool MetadataMatch(
        FabricationDocumentationObservation expected,
        FabricationDocumentationSvgObservation actual)
        => expected.Metadata.SequenceEqual(actual.Metadata.Select(row => row.Source));

    private static bool DimensionsMatch(
        FabricationDocumentationObservation expected,
        FabricationDocumentationSvgObservation actual)
        => SequenceMatches(
            expected.Dimensions,
            actual.Dimensions.Select(row => row.Source),
            DimensionMatches);

    /// <summary>
    /// Headings and empty-census texts are checked first; a nullable text matches only when both
    /// sides are null or both match. Rows are then compared by index, descriptor and displayed
    /// content, and metadata rows have no descriptor to compare.
    /// </summary>
    private static bool DisplayedNoteAndMetadataMatch(
        FabricationDocumentationSvgObservation expected,
        FabricationDocumentationSvgObservation actual)
    {
        if (!TextMatches(expected.NotesHeading, actual.NotesHeading) ||
            !NullableTextMatches(expected.NotesEmptyCensus, actual.NotesEmptyCensus) ||
            !TextMatches(expected.MetadataHeading, actual.MetadataHeading) ||
            !NullableTextMatches(expected.MetadataEmptyCensus, actual.MetadataEmptyCensus))
        {
            return false;
        }

        return SequenceMatches(
                expected.Notes,
                actual.Notes,
                (left, right) => left.Index == right.Index && TextMatches(left.Descriptor, right.Descriptor) &&
                    TextMatches(left.DisplayedContent, right.DisplayedContent)) &&
            SequenceMatches(
                expected.Metadata,
                actual.Metadata,
                (left, right) => left.Index == right.Index && TextMatches(left.DisplayedContent, right.DisplayedContent));
    }

    /// <summary>
    /// Compares each dimension's rendered geometry paths and optional label in order, without its
    /// source facts.
    /// </summary>
    private static bool DimensionGeometryAndDisplayMatch(
        FabricationDocumentationSvgObservation expected,
        FabricationDocumentationSvgObservation actual)
        => SequenceMatches(
            expected.Dimensions,
            actual.Dimensions,
            (left, right) => PathsMatch(left.GeometryPaths, right.GeometryPaths) &&
                NullableTextMatches(left.Label, right.Label));

    /// <summary>
    /// Compares the whole observed SVG with the reread of the regenerated one: outline, notes with
    /// their sources, excluded notes, metadata sources, dimensions with their paths and labels,
    /// title, notice, displayed text and every path. It overlaps the narrower checks and feeds only
    /// the coherence check.
    /// </summary>
    private static bool SvgSemanticsMatch(
        FabricationDocumentationSvgObservation expected,
        FabricationDocumentationSvgObservation actual)
        => OutlineMatches(expected.OutlineContours, actual.OutlineContours)
            && NotesMatchSvg(expected.Notes, actual.Notes)
            && ExcludedNotesMatchSvg(expected.ExcludedNotes, actual.ExcludedNotes)
            && expected.Metadata.Select(row => row.Source)
                .SequenceEqual(actual.Metadata.Select(row => row.Source))
            && SequenceMatches(
                expected.Dimensions,
                actual.Dimensions,
                (left, right) => DimensionMatches(left.Source, right.Source) &&
                    PathsMatch(left.GeometryPaths, right.GeometryPaths) &&
                    NullableTextMatches(left.Label, right.Label))
            && TextMatches(expected.DocumentTitle, actual.DocumentTitle)
            && TextMatches(expected.DocumentNotice, actual.DocumentNotice)
            && DisplayedNoteAndMetadataMatch(expected, actual)
            && PathsMatch(expected.Paths, actual.Paths);

    private static bool NotesMatchSvg(
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgNoteRow> expected,
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgNoteRow> actual)
        => SequenceMatches(
            expected,
            actual,
            (left, right) => left.Index == right.Index && NoteMatches(left.Source, right.Source) &&
                TextMatches(left.Descriptor, right.Descriptor) &&
                TextMatches(left.DisplayedContent, right.DisplayedContent));

    private static bool ExcludedNotesMatchSvg(
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgExcludedNoteRow> expected,
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgExcludedNoteRow> actual)
        => SequenceMatches(expected, actual,
            (left, right) => left.Index == right.Index &&
                ExcludedNoteMatches(left.Source, right.Source));

    /// <summary>
    /// Compares notes field by field. Geometry is a sequence and is compared element-wise in order.
    /// </summary>
    private static bool NoteMatches(
        FabricationNoteObservation left,
        FabricationNoteObservation right)
        => left.CensusKey == right.CensusKey && left.SourceId == right.SourceId &&
            left.SourceIdKeyword == right.SourceIdKeyword && left.SourceKind == right.SourceKind &&
            left.Layer == right.Layer && left.LayerName == right.LayerName && left.Content == right.Content &&
            left.Visibility == right.Visibility && left.GeometryKind == right.GeometryKind &&
            left.Geometry.SequenceEqual(right.Geometry) &&
            left.FootprintReference == right.FootprintReference;

    private static bool ExcludedNoteMatches(
        FabricationExcludedNoteObservation left,
        FabricationExcludedNoteObservation right)
        => NoteMatches(left.Item, right.Item) && left.Reasons.SequenceEqual(right.Reasons);

    /// <summary>
    /// Endpoints, style, format, text facts and type-specific facts must all agree. Both the lock
    /// state and whether it was written explicitly are compared.
    /// </summary>
    private static bool DimensionMatches(
        FabricationDimensionObservation left,
        FabricationDimensionObservation right)
        => left.SourceId == right.SourceId && left.Layer == right.Layer && left.IsLocked == right.IsLocked &&
            left.HasExplicitLocked == right.HasExplicitLocked && left.Start == right.Start && left.End == right.End &&
            left.Style == right.Style && FormatMatches(left.Format, right.Format) &&
            TextFactMatches(left.Text, right.Text) && TypeFactsMatch(left.TypeFacts, right.TypeFacts);

    /// <summary>
    /// Null matches only null; otherwise the format type's own == decides.
    /// </summary>
    private static bool FormatMatches(
        FabricationDimensionFormatObservation? left,
        FabricationDimensionFormatObservation? right)
        => left is null ? right is null : right is not null && left == right;

    /// <summary>
    /// Null matches only null. Otherwise every text fact must agree, with orientation compared
    /// through its Degrees value and the original angle text compared separately.
    /// </summary>
    private static bool TextFactMatches(
        FabricationDimensionTextObservation? left,
        FabricationDimensionTextObservation? right)
        => left is null
            ? right is null
            : right is not null && left.SourceId == right.SourceId && left.SourceIdKeyword == right.SourceIdKeyword &&
                left.Layer == right.Layer && left.Position == right.Position &&
                left.Orientation.Degrees.Equals(right.Orientation.Degrees) &&
                left.HasExplicitOrientation == right.HasExplicitOrientation &&
                left.SourceAngleText == right.SourceAngleText && left.HeightNm == right.HeightNm &&
                left.WidthNm == right.WidthNm && left.StrokeWidthNm == right.StrokeWidthNm &&
                left.ShownText == right.ShownText;

    /// <summary>
    /// Both sides must be the same concrete subtype. Center facts match on type alone, and any
    /// other subtype never matches.
    /// </summary>
    private static bool TypeFactsMatch(
        FabricationDimensionTypeFacts left,
        FabricationDimensionTypeFacts right)
        => left switch
        {
            FabricationAlignedDimensionFacts aligned =>
                right is FabricationAlignedDimensionFacts otherAligned && aligned == otherAligned,
            FabricationOrthogonalDimensionFacts orthogonal =>
                right is FabricationOrthogonalDimensionFacts otherOrthogonal && orthogonal == otherOrthogonal,
            FabricationRadialDimensionFacts radial =>
                right is FabricationRadialDimensionFacts otherRadial && radial == otherRadial,
            FabricationLeaderDimensionFacts leader =>
                right is FabricationLeaderDimensionFacts otherLeader && leader == otherLeader,
            FabricationCenterDimensionFacts => right is FabricationCenterDimensionFacts,
            _ => false,
        };

    /// <summary>
    /// Contours are compared in order, with each contour's points compared as an ordered sequence.
    /// </summary>
    private static bool OutlineMatches(
        System.Collections.Generic.IReadOnlyList<FabricationOutlineContour> expected,
        System.Collections.Generic.IReadOnlyList<FabricationOutlineContour> actual)
        => SequenceMatches(expected, actual,
            (left, right) => left.Points.SequenceEqual(right.Points));

    private static bool NullableTextMatches(
        FabricationDocumentationSvgTextObservation? left,
        FabricationDocumentationSvgTextObservation? right)
        => left is null ? right is null : right is not null && TextMatches(left, right);

    /// <summary>
    /// Text matches need the same id, content, bounds, line count and drawn paths.
    /// </summary>
    private static bool TextMatches(
        FabricationDocumentationSvgTextObservation left,
        FabricationDocumentationSvgTextObservation right)
        => left.Id == right.Id && left.Content == right.Content && left.Bounds == right.Bounds &&
            left.DisplayLineCount == right.DisplayLineCount && PathsMatch(left.Paths, right.Paths);

    /// <summary>
    /// Paths must agree in order on index, owner, role, stroke, stroke width and segment sequence.
    /// </summary>
    private static bool PathsMatch(
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgPathObservation> expected,
        System.Collections.Generic.IReadOnlyList<FabricationDocumentationSvgPathObservation> actual)
        => SequenceMatches(expected, actual, (left, right) => left.Index == right.Index &&
            left.Owner == right.Owner && left.Role == right.Role && left.StrokeWidthNm == right.StrokeWidthNm &&
            left.Stroke == right.Stroke && left.Segments.SequenceEqual(right.Segments));

    /// <summary>
    /// Checks one dimension on its own. Center dimensions must have no format and no text. Every
    /// other kind needs both, and the text must share the dimension's source id and layer.
    /// </summary>
    private static bool DimensionDisplayIsInternallyConsistent(
        FabricationDimensionObservation dimension)
    {
        if (dimension.Kind == FabricationDimensionKind.Center)
        {
            return dimension.Format is null && dimension.Text is null;
        }
        if (dimension.Format is null || dimension.Text is null ||
            dimension.Text.SourceId != dimension.SourceId || dimension.Text.Layer != dimension.Layer)
        {
            return false;
        }

        FabricationDimensionFormatObservation format = dimension.Format;
        // Leader text and override text are displays whose wording is not checked against the
        // measurement. The expected role follows from that: LeaderText for leaders, OverrideText
        // for overrides, MeasurementProof otherwise.
        bool proof = dimension.Kind == FabricationDimensionKind.Leader || format.OverrideTextEnabled;
        FabricationDimensionDisplayRole expectedRole = dimension.Kind == FabricationDimensionKind.Leader
            ? FabricationDimensionDisplayRole.LeaderText
            : format.OverrideTextEnabled
                ? FabricationDimensionDisplayRole.OverrideText
                : FabricationDimensionDisplayRole.MeasurementProof;
        // IsMeasurementProof must be the negation of proof, so it is true only for non-leader,
        // non-override dimensions. Unchecked displays must also record
        // NotACheckedUnitBearingDisplay and carry no expected strings.
        if (format.DisplayRole != expectedRole || format.IsMeasurementProof == proof ||
            (proof && (format.ShownTextAgreement !=
                    FabricationDimensionShownTextAgreement.NotACheckedUnitBearingDisplay ||
                format.ExpectedShownTextDot is not null || format.ExpectedShownTextComma is not null)))
        {
            return false;
        }

        // Leaders must not carry a measured value.
        if (dimension.Kind == FabricationDimensionKind.Leader)
        {
            return !format.MeasuredValueNm.HasValue;
        }

        // The stored measured value must equal one recomputed from the endpoints, even when the
        // shown text is an override.
        if (!TryMeasureDimension(dimension, out long measuredValue) ||
            format.MeasuredValueNm != measuredValue)
        {
            return false;
        }
        // Override text has passed the measured-value check, and its wording is not compared.
        if (proof)
        {
            return true;
        }

        // A reduced source unit is deliberately an unavailable fact even when its policy slot was Automatic.
        if (format.EffectiveUnits is not (DimensionUnits.Millimeters or DimensionUnits.Inches or DimensionUnits.Mils))
        {
            return false;
        }

        // Re-derive both decimal candidates from the exact measured numeric fact and effective policy.
        // The stored strings authenticate non-overridden source text identity but must never select
        // whichever equal-value sibling appears first in the bytes.
        FabricationDimensionFormattedText expectedText = FabricationDimensionFormatter.Format(
            measuredValue,
            format.EffectiveUnits.Value,
            format.Precision,
            format.SuppressZeroes,
            format.UnitsFormat,
            format.Prefix,
            format.Suffix);
        // The shown text must equal one candidate, and the recorded agreement must name that same
        // candidate. For example, if the text equals the comma form but the agreement says dot,
        // the check fails. Both stored expected strings must also equal the recomputed ones.
        bool dotMatch = dimension.Text.ShownText == expectedText.DotDecimal &&
            format.ShownTextAgreement == FabricationDimensionShownTextAgreement.DotDecimalAndMeasured;
        bool commaMatch = dimension.Text.ShownText == expectedText.CommaDecimal &&
            format.ShownTextAgreement == FabricationDimensionShownTextAgreement.CommaDecimalAndMeasured;
        return (dotMatch || commaMatch) &&
            format.ExpectedShownTextDot == expectedText.DotDecimal &&
            format.ExpectedShownTextComma == expectedText.CommaDecimal;
    }

    /// <summary>
    /// Uses BigInteger so that coordinate differences and squares cannot overflow. Orthogonal
    /// dimensions measure the absolute delta along one axis; all others measure the Euclidean
    /// length rounded to the nearest integer. For example, (0,0) to (3,4) gives sqrt(25) = 5. It
    /// returns false when the result does not fit in a long.
    /// </summary>
    private static bool TryMeasureDimension(
        FabricationDimensionObservation dimension,
        out long measuredValue)
    {
        System.Numerics.BigInteger value;
        if (dimension.TypeFacts is FabricationOrthogonalDimensionFacts orthogonal)
        {
            // Horizontal uses the X delta; any other orientation uses the Y delta.
            value = (FabricationDimensionOrientation)orthogonal.Orientation == FabricationDimensionOrientation.Horizontal
                ? System.Numerics.BigInteger.Abs(
                    (System.Numerics.BigInteger)dimension.End.X - dimension.Start.X)
                : System.Numerics.BigInteger.Abs(
                    (System.Numerics.BigInteger)dimension.End.Y - dimension.Start.Y);
        }
        else
        {
            System.Numerics.BigInteger deltaX = (System.Numerics.BigInteger)dimension.End.X - dimension.Start.X;
            System.Numerics.BigInteger deltaY = (System.Numerics.BigInteger)dimension.End.Y - dimension.Start.Y;
            value = RoundSquareRoot(deltaX * deltaX + deltaY * deltaY);
        }
        if (value > long.MaxValue)
        {
            measuredValue = 0;
            return false;
        }
        measuredValue = (long)value;
        return true;
    }

    /// <summary>
    /// Returns 0 for zero or negative input. Newton's method starts at a power of two no smaller
    /// than the root and stops when the next step no longer decreases, which leaves the floor of
    /// the square root. The final step rounds half up by testing whether (g + 0.5)^2 &lt;= v,
    /// computed in integers as (2g + 1)^2 &lt;= 4v. For example, 7 has floor 2, and 25 &lt;= 28, so
    /// it returns 3; 6 has floor 2, and 25 &gt; 24, so it stays 2.
    /// </summary>
    private static System.Numerics.BigInteger RoundSquareRoot(System.Numerics.BigInteger value)
    {
        if (value <= System.Numerics.BigInteger.Zero)
        {
            return System.Numerics.BigInteger.Zero;
        }

        // For a value of b bits the root is below 2^(b/2), so 2^((b+1)/2) is a valid starting
        // upper bound.
        System.Numerics.BigInteger guess = System.Numerics.BigInteger.One << ((GetBitLength(value) + 1) / 2);
        while (true)
        {
            System.Numerics.BigInteger next = (guess + value / guess) >> 1;
            if (next >= guess)
            {
                break;
            }
            guess = next;
        }
        // Corresponding endpoints are exchange-equivalent, so symmetric rounding removes direction.
        System.Numerics.BigInteger nextValue = guess * 2 + 1;
        return nextValue * nextValue <= value * 4 ? guess + 1 : guess;
    }

    /// <summary>
    /// Counts significant bits from the unsigned big-endian bytes: full bytes after the first, plus
    /// the bits of the leading byte. For example, 5 is [0x05], and its leading byte shifts 5, 2, 1
    /// to 0, giving 3. It is called only with positive values.
    /// </summary>
    private static int GetBitLength(System.Numerics.BigInteger value)
    {
        byte[] bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        int bitLength = (bytes.Length - 1) * 8;
        for (byte leadingByte = bytes[0]; leadingByte != 0; leadingByte >>= 1)
        {
            ++bitLength;
        }
        return bitLength;
    }

    /// <summary>
    /// Walks both sequences in lockstep. It is false as soon as one ends before the other or a pair
    /// fails, and true when both end together, so two empty sequences match. Order matters.
    /// </summary>
    private static bool SequenceMatches<TLeft, TRight>(
        System.Collections.Generic.IEnumerable<TLeft> left,
        System.Collections.Generic.IEnumerable<TRight> right,
        System.Func<TLeft, TRight, bool> comparer)
    {
        using var expected = left.GetEnumerator();
        using var actual = right.GetEnumerator();
        while (true)
        {
            bool hasExpected = expected.MoveNext();
            bool hasActual = actual.MoveNext();
            if (hasExpected != hasActual)
            {
                return false;
            }
            if (!hasExpected)
            {
                return true;
            }
            if (!comparer(expected.Current, actual.Current))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The suffix test ignores case, so case variants of the suffix also count as role files and
    /// can break an exact role set.
    /// </summary>
    private static bool IsFabricationDocumentationRole(string path)
        => path.EndsWith("-fabrication.svg", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins profile fields with '|' in a fixed order. Source layers are written as their integer
    /// values, comma-joined, and absent automatic units become "none", so distinct profiles give
    /// distinct evidence input.
    /// </summary>
    private static string DescribeProfile(DetachedFabricationDocumentationProfile profile)
        => string.Join(
            '|',
            profile.ProfileId,
            profile.ProfileVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            profile.FilenamePrefix,
            string.Join(
                ',',
                profile.SourceNoteLayers.Select(
                    layer => ((int)layer).ToString(System.Globalization.CultureInfo.InvariantCulture))),
            profile.DimensionInclusionPolicy.ToString(),
            profile.CanonicalDrawingVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            profile.Normalization.ToString(),
            profile.EffectiveAutomaticUnits?.ToString() ?? "none");

    /// <summary>
    /// Emits rows in CheckIds order. The indexer would throw for a missing id, but Evaluate seeds
    /// every id before any path can reach here.
    /// </summary>
    private static DetachedFabricationDocumentationEvaluationResult Finish(
        System.Collections.Generic.IReadOnlyDictionary<string, CheckState> states,
        System.Collections.Generic.IReadOnlyList<DetachedFabricationDocumentationIssue> issues)
        => new(
            DetachedFabricationDocumentationV1.CheckIds
                .Select(checkId => states[checkId].ToContract(checkId))
                .ToArray(),
            issues);

    /// <summary>
    /// Prefixes each fact with its UTF-8 byte length and a colon so that fact boundaries cannot
    /// blur. For example, ("ab","c") encodes as "2:ab1:c", which differs from ("a","bc"), encoded
    /// as "1:a2:bc".
    /// </summary>
    private static ArtifactHash Evidence(params string[] facts)
    {
        string encoded = string.Concat(facts.Select(fact =>
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{System.Text.Encoding.UTF8.GetByteCount(fact)}:{fact}")));
        return ArtifactHash.Compute(s_strictUtf8.GetBytes(encoded));
    }

    private static DetachedFabricationDocumentationIssue Issue(
        DetachedFabricationDocumentationIssueCode code,
        string? subject,
        string diagnostic)
        => new(code, subject, diagnostic);

    /// <summary>
    /// Holds the qualified source observation, its canonical SVG bytes and their hash, and the
    /// independent reader's reread of those bytes.
    /// </summary>
    private sealed record SourceProjection(
        FabricationDocumentationObservation Observation,
        byte[] CanonicalBytes,
        ArtifactHash CanonicalContentHash,
        FabricationDocumentationSvgObservation ExpectedSvg);

    /// <summary>
    /// Projection is non-null only from Complete. Evaluate reads IssueCode, Subject and Diagnostic
    /// only when Projection is null.
    /// </summary>
    private sealed record SourceProjectionResult(
        SourceProjection? Projection,
        bool IsIndeterminate,
        DetachedFabricationDocumentationIssueCode IssueCode,
        string? Subject,
        string Diagnostic)
    {
        internal static SourceProjectionResult Complete(SourceProjection projection)
            => new(
                projection,
                false,
                DetachedFabricationDocumentationIssueCode.ProfileUnsupported,
                null,
                "The source fabrication-document projection is complete.");
        /// <summary>
        /// Indeterminate marks a source that could not be established; Mismatch marks a valid
        /// source that failed qualification or rendering.
        /// </summary>
        internal static SourceProjectionResult Indeterminate(
            DetachedFabricationDocumentationIssueCode code,
            string diagnostic,
            string? subject = null) => new(null, true, code, subject, diagnostic);
        internal static SourceProjectionResult Mismatch(
            DetachedFabricationDocumentationIssueCode code,
            string diagnostic,
            string? subject = null) => new(null, false, code, subject, diagnostic);
    }

    /// <summary>
    /// A per-check outcome with an optional evidence hash, held in the working dictionary until
    /// ToContract attaches the check id for the result.
    /// </summary>
    private sealed record CheckState(
        DetachedFabricationDocumentationCheckOutcome Outcome,
        ArtifactHash? EvidenceHash,
        string Diagnostic)
    {
        internal static CheckState Matched(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(DetachedFabricationDocumentationCheckOutcome.Matched, evidenceHash, diagnostic);
        internal static CheckState Mismatch(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(DetachedFabricationDocumentationCheckOutcome.Mismatch, evidenceHash, diagnostic);
        internal static CheckState Indeterminate(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(DetachedFabricationDocumentationCheckOutcome.Indeterminate, evidenceHash, diagnostic);
        internal DetachedFabricationDocumentationCheck ToContract(string checkId)
            => new(checkId, Outcome, EvidenceHash, Diagnostic);
    }
}

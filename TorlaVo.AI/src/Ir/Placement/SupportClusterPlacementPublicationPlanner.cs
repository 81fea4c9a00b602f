/*
 * Turns an admitted support-cluster placement and the exact source board bytes into either a
 * qualified publication bundle or an indeterminate result carrying issue codes. Build runs a fixed
 * chain: check the input and quality settings, apply the placement to the parsed board, serialize
 * and round-trip the placed board, build and recheck the successor revision root, read back and
 * verify, recheck the report bytes, apply DQA precedence, then assemble content-addressed
 * artifacts. Values made early, such as the board artifact, read-back input and verification
 * input, are passed on to the verifier, the DQA step and the bundle. The first failing stage
 * returns, so the codes describe only that stage.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using TorlaVo.AI.Design.Verification;
using TorlaVo.AI.Ir.Analysis;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Stateless; every call to Build works only on its input and the static settings below, so calls
/// share no mutable state.
/// </summary>
internal static class SupportClusterPlacementPublicationPlanner
{
    /// <summary>
    /// Producer identity stamped on the successor-root artifact; the version is also used for the
    /// board and report artifacts.
    /// </summary>
    internal const string ProducerId = "torlavo.support-cluster-placement-publication";
    internal const string ProducerVersion = "v1";
    internal const string RootMediaType = "application/vnd.torlavo.design-revision-root+json";
    internal const string ReportMediaType =
        "application/vnd.torlavo.verification-report+json";

    /// <summary>
    /// Stage-level issue codes; each failing stage ends its issue list with exactly one of these.
    /// </summary>
    internal const string IssueInputInvalid = "placement-publication-input-invalid";
    internal const string IssueQualitySettingsInvalid = "placement-publication-quality-settings-invalid";
    internal const string IssueAdmissionInvalid = "placement-publication-admission-invalid";
    internal const string IssueSourceBoardInvalid = "placement-publication-source-board-invalid";
    internal const string IssueApplicationInvalid = "placement-publication-application-invalid";
    internal const string IssueRevisionInvalid = "placement-publication-revision-invalid";
    internal const string IssueSuccessorBytesInvalid = "placement-publication-successor-bytes-invalid";
    internal const string IssueCurrentBoardInvalid = "placement-publication-current-board-invalid";
    internal const string IssueReadBackInvalid = "placement-publication-read-back-invalid";
    internal const string IssueVerificationInvalid = "placement-publication-verification-invalid";
    internal const string IssueDqaPrecedenceInvalid = "placement-publication-dqa-precedence-invalid";
    internal const string IssueBundleInvalid = "placement-publication-bundle-invalid";

    /// <summary>
    /// Prefixes for issue codes passed up from a sub-stage, so a sub-stage code "x" becomes
    /// "placement-publication-application:x" and cannot clash with codes of another stage.
    /// </summary>
    private const string ApplicationIssuePrefix = "placement-publication-application:";
    private const string RevisionIssuePrefix = "placement-publication-revision:";
    private const string ReadBackIssuePrefix = "placement-publication-read-back:";
    private const string DqaIssuePrefix = "placement-publication-dqa:";
    private const string Sha256Prefix = "sha256:";
    /// <summary>
    /// No byte-order mark and throwOnInvalidBytes, so malformed UTF-8 raises
    /// DecoderFallbackException (an ArgumentException, caught by IsExpectedFailure) instead of
    /// being silently replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static SupportClusterPlacementPublicationResult Build(
        SupportClusterPlacementPublicationInput input)
    {
        // Only these four members are checked here; everything deeper is checked by the later
        // stages.
        if (input is null
            || input.Admission is null
            || input.ExactSourceBoardBytes.IsEmpty
            || input.BoardQualitySettings is null)
        {
            return Indeterminate(IssueInputInvalid);
        }

        // Quality settings are checked before the admission so that the later DQA run always uses
        // the owned copy built here, never the caller's instance.
        if (!TryCreateExactBoardGeneratedSettings(
                input.BoardQualitySettings,
                out var qualitySettings))
            return Indeterminate(IssueQualitySettingsInvalid);

        var model = input.Admission;
        // The admission model is revalidated rather than trusted; its own issue codes come first
        // and IssueAdmissionInvalid last.
        var admissionIntegrity =
            SupportClusterPlacementAdmission.ValidateModel(model);
        if (!admissionIntegrity.IsValid)
        {
            return SupportClusterPlacementPublicationResult.Indeterminate(
                admissionIntegrity.IssueCodes.Append(IssueAdmissionInvalid));
        }

        // The parser's board instance is the one handed to the applier and later serialized as the
        // placed board.
        if (!TryParseBoard(input.ExactSourceBoardBytes.AsMemory(), out var board))
            return Indeterminate(IssueSourceBoardInvalid);

        SupportClusterPlacementApplicationResult application;
        try
        {
            // A fresh EditHistory is passed, so nothing recorded from an earlier edit session
            // takes part in this application.
            application = SupportClusterPlacementApplier.Apply(
                new SupportClusterPlacementApplicationInput(
                    model,
                    board,
                    new EditHistory()));
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueApplicationInvalid);
        }

        // Any outcome other than Applied stops the pipeline, forwarding the applier's codes under
        // ApplicationIssuePrefix.
        if (application.Outcome != SupportClusterPlacementApplicationOutcome.Applied)
        {
            return SupportClusterPlacementPublicationResult.Indeterminate(
                application.IssueCodes.Select(
                    code => ApplicationIssuePrefix + code).Append(
                    IssueApplicationInvalid));
        }

        byte[] applicationBoardBytes;
        try
        {
            // Serializes the same board instance that was passed to Apply; these bytes become the
            // published board file.
            applicationBoardBytes = Encoding.UTF8.GetBytes(
                KicadPcbSerializer.Serialize(board));
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueCurrentBoardInvalid);
        }

        // The bytes must reparse without source recoveries and reserialize to identical bytes, so
        // the published file is a fixed point of the writer; applicationBoard, not the applied
        // instance, is what DQA later inspects.
        if (!TryParseBoard(
                applicationBoardBytes,
                out var applicationBoard)
            || !ExactBoardWriterRoundTrip(
                applicationBoard!,
                applicationBoardBytes))
        {
            return Indeterminate(IssueCurrentBoardInvalid);
        }

        // The successor revision is built from the admission model alone, independent of the board
        // bytes above.
        var revisionBuild =
            SupportClusterPlacementRevisionBuilder.Build(model);
        if (revisionBuild.Outcome !=
            SupportClusterPlacementRevisionBuildOutcome.Built)
        {
            return SupportClusterPlacementPublicationResult.Indeterminate(
                revisionBuild.IssueCodes.Select(
                    code => RevisionIssuePrefix + code).Append(
                    IssueRevisionInvalid));
        }

        var successorRoot = revisionBuild.RequireSuccessorRoot();
        var successorHash =
            revisionBuild.RequireSuccessorRevisionHash();
        // The builder's successor bytes are checked again here, before any artifact refers to
        // successorHash.
        if (!StrictSuccessorBytesMatch(
                model,
                successorRoot,
                successorHash,
                revisionBuild.ExactSuccessorBytes))
        {
            return Indeterminate(IssueSuccessorBytesInvalid);
        }

        // Only reached once the admission was valid, so the strict plan is expected to be present.
        var planArtifact = admissionIntegrity.RequireStrictPlan();

        ArtifactRef boardArtifact;
        try
        {
            // The board artifact lists the successor revision hash and plan hash as sources; a
            // hash failure in the path builder is reported as a bundle problem.
            boardArtifact = CreateBoardArtifact(
                applicationBoardBytes,
                successorHash,
                planArtifact.Artifact.ContentHash);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueBundleInvalid);
        }

        // The read-back receives both the original source bytes and the placed bytes, so it can
        // compare the board before and after.
        var readBackInput = new SupportClusterPlacementReadBackInput(
            model,
            successorRoot,
            input.ExactSourceBoardBytes.AsMemory(),
            applicationBoardBytes,
            boardArtifact);

        SupportClusterPlacementReadBackResult readBack;
        try
        {
            // Read-back must report Matched; any other outcome forwards its codes under
            // ReadBackIssuePrefix.
            readBack = SupportClusterPlacementReadBackVerifier.Verify(
                readBackInput);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueReadBackInvalid);
        }

        if (readBack.Outcome !=
            SupportClusterPlacementReadBackOutcome.Matched)
        {
            return SupportClusterPlacementPublicationResult.Indeterminate(
                readBack.IssueCodes.Select(
                    code => ReadBackIssuePrefix + code).Append(
                    IssueReadBackInvalid));
        }

        var verificationInput = CreateVerificationInput(
            successorRoot,
            successorHash,
            planArtifact.Artifact,
            boardArtifact);

        VerificationReport verification;
        byte[] verificationBytes;
        try
        {
            // The policy is looked up under stage "placement", the same stage named in the
            // verification input.
            var verificationPolicy =
                MandatoryStageVerificationPolicies.CreateCurrent()
                    .GetRequiredForStage("placement");
            verification = new SupportClusterPlacementVerificationAdapter(
                    readBackInput)
                .VerifyBound(verificationInput, verificationPolicy);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueVerificationInvalid);
        }

        // Passing needs all three: status exactly "pass" (ordinal, so "Pass" fails), a qualifiable
        // report and no hard failure.
        if (!string.Equals(verification.Status, "pass", StringComparison.Ordinal) ||
            !verification.IsQualifiable ||
            verification.HasHardFailure)
        {
            return Indeterminate(IssueVerificationInvalid);
        }

        // The report is serialized once here; these exact bytes are both checked and published,
        // and their hash becomes the report artifact's content hash.
        verificationBytes =
            CanonicalDesignJson.SerializeToUtf8Bytes(verification);
        if (!StrictReportBytesMatch(verification, verificationBytes))
        {
            return Indeterminate(IssueVerificationInvalid);
        }

        SupportClusterDqaPrecedenceResult dqaPrecedence;
        try
        {
            // DQA runs on the reparsed application board with the owned board-generated settings;
            // the precedence step then reconciles its raw findings with the read-back and
            // verification results.
            var rawDqa = BoardQualityEngine.CreateDefault().Run(
                applicationBoard!,
                qualitySettings);
            dqaPrecedence =
                SupportClusterGeneratedBoardDqaPrecedence.Apply(
                    rawDqa,
                    new SupportClusterDqaPrecedenceContext(
                        readBackInput,
                        readBack,
                        verificationInput,
                        verification,
                        qualitySettings));
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueDqaPrecedenceInvalid);
        }

        if (dqaPrecedence.Outcome != SupportClusterDqaPrecedenceOutcome.Matched)
        {
            return SupportClusterPlacementPublicationResult.Indeterminate(
                dqaPrecedence.IssueCodes.Select(
                    code => DqaIssuePrefix + code).Append(
                    IssueDqaPrecedenceInvalid));
        }

        try
        {
            // All artifact and bundle construction sits in one try, so a path or hash failure
            // anywhere here returns IssueBundleInvalid instead of a partial bundle.
            var evidence = readBack.RequireEvidence();
            // The report's sources tie it to the successor revision, plan, board and read-back
            // evidence together.
            var reportArtifact = CreateReportArtifact(
                verificationBytes,
                successorHash,
                planArtifact.Artifact.ContentHash,
                boardArtifact.ContentHash,
                evidence.Artifact.ContentHash);
            // Five files are published, each with a fixed role name: placed board, plan, successor
            // root, evidence and verification report, alongside the intermediate results that
            // justified them.
            var bundle = new SupportClusterPlacementPublicationBundle(
                model,
                successorRoot,
                successorHash,
                new SupportClusterPlacementPublicationFile(
                    "placed-board",
                    boardArtifact,
                    applicationBoardBytes.AsMemory()),
                new SupportClusterPlacementPublicationFile(
                    "placement-plan",
                    planArtifact.Artifact,
                    planArtifact.ExactBytes.AsMemory()),
                new SupportClusterPlacementPublicationFile(
                    "successor-revision-root",
                    CreateRootArtifact(
                        revisionBuild.ExactSuccessorBytes.AsSpan(),
                        model.CurrentRevisionHash,
                        planArtifact.Artifact.ContentHash),
                    revisionBuild.ExactSuccessorBytes.AsMemory()),
                new SupportClusterPlacementPublicationFile(
                    "placement-evidence",
                    evidence.Artifact,
                    evidence.ExactBytes.AsMemory()),
                new SupportClusterPlacementPublicationFile(
                    "placement-verification-report",
                    reportArtifact,
                    verificationBytes.AsMemory()),
                readBackInput,
                readBack,
                verificationInput,
                verification,
                dqaPrecedence);
            return SupportClusterPlacementPublicationResult.Qualified(bundle);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Indeterminate(IssueBundleInvalid);
        }
    }

    /// <summary>
    /// Content hash of the exact bytes drives both the path and contentHash, so the path changes
    /// whenever one byte of the board changes.
    /// </summary>
    private static ArtifactRef CreateBoardArtifact(
        ReadOnlySpan<byte> exactBytes,
        DesignRevisionHash successorHash,
        ArtifactHash planHash)
    {
        var hash = ArtifactHash.Compute(exactBytes);
        return new ArtifactRef(
            path: ContentAddressedPath(
                "boards",
                "support-cluster-placement",
                hash,
                ".kicad_pcb"),
            contentHash: hash,
            mediaType: "application/x-kicad-pcb",
            producerId: "torlavo.board-writer",
            producerVersion: ProducerVersion,
            sourceHashes: SortedDistinctHashes(
                successorHash.Value,
                planHash));
    }

    /// <summary>
    /// Same scheme as the board artifact but under design-revisions with the root media type.
    /// </summary>
    private static ArtifactRef CreateRootArtifact(
        ReadOnlySpan<byte> exactBytes,
        DesignRevisionHash sourceHash,
        ArtifactHash planHash)
    {
        var hash = ArtifactHash.Compute(exactBytes);
        return new ArtifactRef(
            path: ContentAddressedPath(
                "design-revisions",
                "support-cluster-placement-revision",
                hash,
                ".json"),
            contentHash: hash,
            mediaType: RootMediaType,
            producerId: ProducerId,
            producerVersion: ProducerVersion,
            sourceHashes: SortedDistinctHashes(
                sourceHash.Value,
                planHash));
    }

    /// <summary>
    /// Sources are deduplicated and sorted, so the listed order does not depend on argument order.
    /// </summary>
    private static ArtifactRef CreateReportArtifact(
        ReadOnlySpan<byte> exactBytes,
        DesignRevisionHash successorHash,
        ArtifactHash planHash,
        ArtifactHash boardHash,
        ArtifactHash evidenceHash)
    {
        var hash = ArtifactHash.Compute(exactBytes);
        return new ArtifactRef(
            path: ContentAddressedPath(
                "reports",
                "support-cluster-placement-verification",
                hash,
                ".json"),
            contentHash: hash,
            mediaType: ReportMediaType,
            producerId:
                "torlavo.support-cluster-placement-read-back",
            producerVersion: ProducerVersion,
            sourceHashes: SortedDistinctHashes(
                successorHash.Value,
                planHash,
                boardHash,
                evidenceHash));
    }

    /// <summary>
    /// The transaction id embeds the successor hash, so each distinct successor revision gets its
    /// own id; exactly two artifacts are inspected, and the artifact-set list is empty.
    /// </summary>
    private static DesignVerificationInput CreateVerificationInput(
        DesignRevisionRoot successorRoot,
        DesignRevisionHash successorHash,
        ArtifactRef planArtifact,
        ArtifactRef boardArtifact)
    {
        return new DesignVerificationInput(
            transactionId:
                $"support-cluster-placement-publication-v1:{successorHash}",
            packageId: successorRoot.PackageId,
            packageRevision: successorRoot.Revision,
            designRevisionHash: successorHash,
            applicableProposalHash: null,
            stage: "placement",
            inspectedArtifactSetHashes: Array.Empty<ArtifactSetHash>(),
            inspectedArtifacts: new[] { planArtifact, boardArtifact });
    }

    /// <summary>
    /// Succeeds only when parsing raises no expected exception and records no source recoveries; a
    /// board that needed any recovery is treated as unparsable.
    /// </summary>
    private static bool TryParseBoard(
        ReadOnlyMemory<byte> bytes,
        out Board? board)
    {
        try
        {
            board = KicadPcbParser.Parse(
                StrictUtf8.GetString(bytes.Span));
            if (board.SourceRecoveries.Count == 0)
                return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // An exception type outside IsExpectedFailure is not caught here and propagates out of
            // Build.
            board = null;
            return false;
        }

        board = null;
        return false;
    }

    /// <summary>
    /// Returns true only when serializing the board yields exactly exactBytes, byte for byte; a
    /// serializer failure counts as a mismatch.
    /// </summary>
    private static bool ExactBoardWriterRoundTrip(
        Board board,
        ReadOnlySpan<byte> exactBytes)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(
                KicadPcbSerializer.Serialize(board));
            return exactBytes.SequenceEqual(bytes);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Four checks in order: non-empty, content hash equals the successor hash, the bytes are
    /// already canonical JSON, and the parsed root canonically equals the builder's root; finally
    /// the successor hash is recomputed from the current root and its history.
    /// </summary>
    private static bool StrictSuccessorBytesMatch(
        SupportClusterPlacementAdmissionModel admission,
        DesignRevisionRoot successorRoot,
        DesignRevisionHash successorHash,
        ImmutableArray<byte> exactBytes)
    {
        try
        {
            // The cheap hash comparison runs first, so mismatched bytes are rejected before any
            // JSON parsing.
            if (exactBytes.IsEmpty ||
                ArtifactHash.Compute(exactBytes.AsSpan()) !=
                successorHash.Value)
            {
                return false;
            }

            var parsed = CanonicalDesignJson.Deserialize<DesignRevisionRoot>(
                StrictUtf8.GetString(exactBytes.AsSpan()));
            var canonical =
                CanonicalDesignJson.SerializeToUtf8Bytes(parsed);
            // Rejects bytes that parse but are not in canonical form, such as different whitespace
            // or key order, even when they denote the same root.
            if (!exactBytes.AsSpan().SequenceEqual(canonical) ||
                !CanonicalEquals(successorRoot, parsed))
            {
                return false;
            }

            // Recomputing ties the successor to the admission's current root and history, so a
            // root whose bytes hash correctly but follows a different predecessor still fails.
            var computedHash = DesignRevisionHasher.ComputeSuccessor(
                admission.CurrentRoot,
                parsed,
                admission.CurrentRootHistory);
            return computedHash == successorHash;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Requires the bytes to be canonical, to match the in-memory report exactly, to stay
    /// qualifiable after parsing, and to pass the report hasher's own check.
    /// </summary>
    private static bool StrictReportBytesMatch(
        VerificationReport report,
        ReadOnlySpan<byte> exactBytes)
    {
        try
        {
            var parsed = CanonicalDesignJson.Deserialize<VerificationReport>(
                StrictUtf8.GetString(exactBytes));
            var canonical = CanonicalDesignJson.SerializeToUtf8Bytes(parsed);
            return exactBytes.SequenceEqual(canonical) &&
                   CanonicalEquals(report, parsed) &&
                   parsed.IsQualifiable &&
                   VerificationReportHasher.Verify(parsed);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only plain board-generated settings: no overrides, exclusions, waivers or fixed
    /// placements, the mainstream prototype fab, and a profile equal to BoardGenerated; any other
    /// combination returns false.
    /// </summary>
    private static bool TryCreateExactBoardGeneratedSettings(
        QualitySettings settings,
        out QualitySettings? owned)
    {
        owned = null;
        try
        {
            var requiredProfile = QualityProfile.BoardGenerated;
            if (settings.Profile is null ||
                settings.Profile.Name is null ||
                settings.Profile.SeverityOverrides is null ||
                settings.Profile.ScoreExemptRuleIds is null ||
                settings.Profile.ConfidenceCeilings is null ||
                settings.Fab is null ||
                settings.FixedPlacements is null ||
                settings.SeverityOverrides.Count != 0 ||
                settings.ExcludedViolationIds.Count != 0 ||
                settings.Waivers.Count != 0 ||
                settings.FixedPlacements.Count != 0 ||
                settings.Fab != FabProfile.MainstreamPrototype ||
                !ProfileEquals(settings.Profile, requiredProfile))
            {
                return false;
            }

            // The owned profile is rebuilt from BoardGenerated rather than from the caller's
            // profile, using new collections, so later changes to the caller's settings cannot
            // reach the DQA run.
            var ownedProfile = new QualityProfile
            {
                Name = requiredProfile.Name,
                PinnedGridIu = requiredProfile.PinnedGridIu,
                SeverityOverrides = requiredProfile.SeverityOverrides.ToDictionary(
                    static pair => pair.Key,
                    static pair => pair.Value,
                    StringComparer.Ordinal),
                ScoreExemptRuleIds = Array.AsReadOnly(
                    [.. requiredProfile.ScoreExemptRuleIds]),
                ConfidenceCeilings = requiredProfile.ConfidenceCeilings.ToDictionary(
                    static pair => pair.Key,
                    static pair => pair.Value)
            };
            // "with { }" creates a fresh record instance of the fab profile, and fixed placements
            // are a new empty read-only array.
            owned = new QualitySettings
            {
                Profile = ownedProfile,
                Fab = FabProfile.MainstreamPrototype with { },
                FixedPlacements = Array.AsReadOnly(
                    Array.Empty<FixedPlacement>())
            };
            return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            owned = null;
            return false;
        }
    }

    /// <summary>
    /// Dictionaries are compared by count plus a lookup of each left key, so insertion order is
    /// ignored; rule ids are sorted ordinally first, so ["b","a"] equals ["a","b"], while
    /// duplicates still count, so ["a","a"] differs from ["a"].
    /// </summary>
    private static bool ProfileEquals(
        QualityProfile left,
        QualityProfile right)
    {
        return string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
               left.PinnedGridIu == right.PinnedGridIu &&
               left.SeverityOverrides.Count ==
               right.SeverityOverrides.Count &&
               left.SeverityOverrides.All(
                   pair => right.SeverityOverrides.TryGetValue(
                               pair.Key,
                               out var value) &&
                           value == pair.Value) &&
               left.ScoreExemptRuleIds.OrderBy(
                       static value => value,
                       StringComparer.Ordinal)
                   .SequenceEqual(
                       right.ScoreExemptRuleIds.OrderBy(
                           static value => value,
                           StringComparer.Ordinal),
                       StringComparer.Ordinal) &&
               left.ConfidenceCeilings.Count ==
               right.ConfidenceCeilings.Count &&
               left.ConfidenceCeilings.All(
                   pair => right.ConfidenceCeilings.TryGetValue(
                               pair.Key,
                               out var value) &&
                           value == pair.Value);
    }

    /// <summary>
    /// Distinct removes equal hashes, so a plan hash equal to another source appears once; ordering
    /// by ordinal text gives the same array for the same set in any argument order.
    /// </summary>
    private static ArtifactHash[] SortedDistinctHashes(
        params ArtifactHash[] hashes)
    {
        return hashes
            .Distinct()
            .OrderBy(static hash => hash.ToString(), StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A hash whose text is "sha256:ab12" with directory "boards", stem "support-cluster-placement"
    /// and extension ".kicad_pcb" yields "boards/support-cluster-placement.sha256-ab12.kicad_pcb".
    /// </summary>
    private static string ContentAddressedPath(
        string directory,
        string stem,
        ArtifactHash contentHash,
        string extension)
    {
        // Unknown or non-SHA-256 hashes throw ArgumentException, which callers inside Build turn
        // into IssueBundleInvalid.
        if (!contentHash.IsKnown)
        {
            throw new ArgumentException(
                "Content-addressed path requires a known hash.",
                nameof(contentHash));
        }

        var text = contentHash.ToString();
        if (!text.StartsWith(Sha256Prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Content-addressed path requires a SHA-256 hash.",
                nameof(contentHash));
        }

        return $"{directory}/{stem}.sha256-{text[Sha256Prefix.Length..]}{extension}";
    }

    /// <summary>
    /// Equality here means identical canonical JSON bytes, not reference or member-wise equality.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right)
        where T : class
    {
        return CanonicalDesignJson.SerializeToUtf8Bytes(left)
            .AsSpan()
            .SequenceEqual(
                CanonicalDesignJson.SerializeToUtf8Bytes(right));
    }

    /// <summary>
    /// Only these exception types become indeterminate results; any other type propagates out of
    /// Build.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception)
    {
        return exception is ArgumentException or
            InvalidOperationException or
            KeyNotFoundException or
            FormatException or
            OverflowException or
            JsonException or
            NotSupportedException;
    }

    /// <summary>
    /// Wraps one stage code as the whole issue list, used where a stage has no sub-codes to
    /// forward.
    /// </summary>
    private static SupportClusterPlacementPublicationResult Indeterminate(
        string issueCode)
    {
        return SupportClusterPlacementPublicationResult.Indeterminate(
            new[] { issueCode });
    }
}

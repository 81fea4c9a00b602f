/*
 * Checks placement-plan and placement-evidence artifacts, given as exact bytes, against a
 * caller-supplied artifact reference and the expected design identities. Each check returns either
 * a typed artifact that wraps the document, the bytes and the reference, or an Invalid result with
 * an issue code, a path and a diagnostic. Each reader runs a fixed chain, and the first failing
 * check decides the code reported. The chain runs in this order: caller expectations, reference
 * shell, raw-byte hash, strict UTF-8 and canonical round-trip, body seal, identity fields,
 * producer and input bindings, and finally plan or evidence links. Bad caller expectations throw
 * instead, because they are caller errors and not artifact faults.
 */
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Simulation.Placement;

namespace TorlaVo.AI.Ir.Placement;

internal static partial class SupportClusterPlacementArtifactReader
{
    /// <summary>
    /// The second argument makes invalid byte sequences throw DecoderFallbackException instead of
    /// being replaced with U+FFFD, so lossy input is reported as malformed. The first argument
    /// stops a byte order mark being emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Passes null as the approved reference, so the approval, status and affected-part checks in
    /// ReadPlanCore are skipped.
    /// </summary>
    internal static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> ReadPlan(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        DesignRevisionHash expectedSourceRevisionHash,
        DesignBoardPlanId expectedBoardPlanId)
        => ReadPlanCore(exactBytes, expectedArtifact, expectedSourceRevisionHash, expectedBoardPlanId, null);
    /// <summary>
    /// Adds the approved-reference checks to the plain chain. A null reference throws here so that
    /// it cannot fall back to the unchecked path.
    /// </summary>
    internal static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> ReadPlan(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        DesignRevisionHash expectedSourceRevisionHash,
        DesignBoardPlanId expectedBoardPlanId,
        PlacementPlanRef expectedApprovedPlan)
    {
        ArgumentNullException.ThrowIfNull(expectedApprovedPlan);
        return ReadPlanCore(exactBytes, expectedArtifact, expectedSourceRevisionHash, expectedBoardPlanId,
            expectedApprovedPlan);
    }

    /// <summary>
    /// Needs the already-read plan and the board artifact reference because the evidence body must
    /// link to both. Unlike a plan, evidence also binds the evaluated revision, which is checked
    /// after the source revision.
    /// </summary>
    internal static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact> ReadEvidence(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        DesignRevisionHash expectedSourceRevisionHash,
        DesignRevisionHash expectedEvaluatedRevisionHash,
        DesignBoardPlanId expectedBoardPlanId,
        SupportClusterPlacementPlanArtifact expectedPlan,
        ArtifactRef expectedBoardArtifact)
    {
        ValidateExpectedBindings(expectedArtifact, expectedSourceRevisionHash, expectedBoardPlanId, expectedEvaluatedRevisionHash);
        var issue = ValidateReferenceShell(
            expectedArtifact,
            "application/vnd.torlavo.support-cluster-placement-evidence+json",
            SupportClusterPlacementArtifactFactory.EvidenceRelativePath);
        if (issue is not null) return InvalidEvidence(issue);
        // The raw bytes are hashed before any decoding, so bytes that do not match the reference
        // are rejected without being parsed. A reformatted copy of a valid document would fail
        // here.
        if (ArtifactHash.Compute(exactBytes.Span) != expectedArtifact.ContentHash)
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.ExactBytesHashMismatch,
                expectedArtifact.RelativePath, "The exact placement-evidence bytes do not reproduce the expected artifact hash.");
        if (!TryDeserializeCanonical<SupportClusterPlacementEvidenceDocument>(exactBytes,
                SupportClusterPlacementV1.EvidenceSchemaId, SupportClusterPlacementV1.EvidenceSchemaVersion,
                out var document, out issue)) return InvalidEvidence(issue!);
        // The seal is a separate hash over the canonical body. A document whose bytes match the
        // reference still fails here if its stored BodyHash was not computed from its own body.
        if (CanonicalDesignJson.ComputeHash(document!.Body) != document.BodyHash)
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.BodySealMismatch,
                expectedArtifact.RelativePath, "The placement-evidence body does not reproduce its semantic seal.");

        var body = document.Body;
        // Identity checks come before the producer and dependency checks, so a document for
        // another revision reports SourceRevisionMismatch even when its inputs also differ.
        if (body.SourceDesignRevisionHash != expectedSourceRevisionHash)
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.SourceRevisionMismatch,
                expectedArtifact.RelativePath, "The placement evidence binds a different source design revision.");
        if (body.EvaluatedDesignRevisionHash != expectedEvaluatedRevisionHash)
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.EvaluatedRevisionMismatch,
                expectedArtifact.RelativePath, "The placement evidence binds a different evaluated design revision.");
        if (body.BoardPlanId != expectedBoardPlanId)
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.BoardPlanMismatch,
                expectedArtifact.RelativePath, "The placement evidence binds a different board plan.");
        // The expected input hashes are derived from the evidence body by the same factory that
        // defines the canonical evidence path. The reference's InputHashes must equal that set, in
        // any order.
        issue = ValidateReferenceBodyBindings(expectedArtifact, body.VerifierId, body.VerifierVersion,
            SupportClusterPlacementArtifactFactory.EvidenceInputHashes(body));
        if (issue is not null) return InvalidEvidence(issue);
        // Any difference between the evidence's link to the caller's plan, under the same source
        // revision and board plan, collapses into the single EvidencePlanBindingMismatch code.
        if (!EvidencePlanBindingMatches(body, expectedPlan,
                expectedSourceRevisionHash, expectedBoardPlanId)) return InvalidEvidence(
                SupportClusterPlacementArtifactReadIssueCode.EvidencePlanBindingMismatch,
                expectedArtifact.RelativePath,
                "The evidence plan hashes, identity, selected constraints, or expected poses do not match the exact plan.");
        // Both references being null counts as a match, while exactly one being null does not.
        if (!ArtifactBindingMatches(body.BoardArtifact, expectedBoardArtifact))
            return InvalidEvidence(SupportClusterPlacementArtifactReadIssueCode.EvidenceBoardBindingMismatch,
                expectedArtifact.RelativePath, "The evidence board artifact does not exactly match the caller-bound materialization.");
        return SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact>.Complete(
            new SupportClusterPlacementEvidenceArtifact(document, exactBytes, expectedArtifact));
    }

    /// <summary>
    /// expectedApprovedPlan is null from the first ReadPlan overload and non-null from the second.
    /// </summary>
    private static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> ReadPlanCore(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        DesignRevisionHash expectedSourceRevisionHash,
        DesignBoardPlanId expectedBoardPlanId,
        PlacementPlanRef? expectedApprovedPlan)
    {
        ValidateExpectedBindings(expectedArtifact, expectedSourceRevisionHash, expectedBoardPlanId);
        var issue = ValidateReferenceShell(
            expectedArtifact,
            "application/vnd.torlavo.support-cluster-placement-plan+json",
            SupportClusterPlacementArtifactFactory.PlanRelativePath);
        if (issue is not null) return InvalidPlan(issue);
        if (ArtifactHash.Compute(exactBytes.Span) != expectedArtifact.ContentHash)
            return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.ExactBytesHashMismatch,
                expectedArtifact.RelativePath, "The exact placement-plan bytes do not reproduce the expected artifact hash.");
        if (!TryDeserializeCanonical<SupportClusterPlacementPlanDocument>(exactBytes,
                SupportClusterPlacementV1.PlanSchemaId, SupportClusterPlacementV1.PlanSchemaVersion,
                out var document, out issue)) return InvalidPlan(issue!);
        if (CanonicalDesignJson.ComputeHash(document!.Body) != document.BodyHash)
            return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.BodySealMismatch,
                expectedArtifact.RelativePath, "The placement-plan body does not reproduce its semantic seal.");

        var body = document.Body;
        if (body.SourceDesignRevisionHash != expectedSourceRevisionHash)
            return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.SourceRevisionMismatch,
                expectedArtifact.RelativePath, "The placement plan binds a different source design revision.");
        if (body.BoardPlanId != expectedBoardPlanId)
            return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.BoardPlanMismatch,
                expectedArtifact.RelativePath, "The placement plan binds a different board plan.");
        // A plan reference must list exactly one dependency, the source revision hash. For
        // example, InputHashes of [source, board] fails with DependencyBindingMismatch.
        issue = ValidateReferenceBodyBindings(expectedArtifact, body.EngineId, body.EngineVersion,
            [body.SourceDesignRevisionHash.Value]);
        if (issue is not null) return InvalidPlan(issue);
        // These checks run only after the plan document has fully validated, so a bad approved
        // reference is never reported as a bad plan.
        if (expectedApprovedPlan is not null)
        {
            // Status is compared ordinally, so "Approved" fails. The reference's Artifact must
            // serialize identically to expectedArtifact, so a null Artifact fails, since
            // expectedArtifact is non-null once ValidateExpectedBindings has passed.
            if (expectedApprovedPlan.ExtensionData.Count != 0 ||
                expectedApprovedPlan.Id != body.PlanId ||
                !string.Equals(expectedApprovedPlan.Status, "approved", StringComparison.Ordinal) ||
                !ArtifactBindingMatches(expectedApprovedPlan.Artifact, expectedArtifact))
            {
                return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.PlanBindingMismatch,
                    expectedArtifact.RelativePath,
                    "The expected Core reference is not the exact approved placement plan.");
            }
            // Builds the union of part IDs over every participant of every planned constraint. For
            // example, participants {U1, C1} and {U1, C2} give {U1, C1, C2}.
            var expectedAffected = body.PlannedConstraints
                .SelectMany(planned => planned.Constraint.Participants)
                .Select(static participant => participant.PartId)
                .Distinct()
                .ToArray();
            // Against that union, [C2, U1, C1] passes and [U1, C1] fails because it misses C2.
            // [U1, U1, C1, C2] also fails, on the duplicate test, even though its set matches.
            if (expectedApprovedPlan.AffectedPartIds.Distinct().Count() != expectedApprovedPlan.AffectedPartIds.Count ||
                !expectedApprovedPlan.AffectedPartIds.ToHashSet().SetEquals(expectedAffected))
            {
                return InvalidPlan(SupportClusterPlacementArtifactReadIssueCode.AffectedPartCensusMismatch,
                    expectedArtifact.RelativePath,
                    "The approved placement-plan reference does not cover the exact participant union.");
            }
        }
        return SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact>.Complete(
            new SupportClusterPlacementPlanArtifact(document, exactBytes, expectedArtifact));
    }

    /// <summary>
    /// Looks only at the reference, before the bytes are touched.
    /// </summary>
    private static SupportClusterPlacementArtifactReadIssue? ValidateReferenceShell(
        ArtifactRef artifact, string expectedMediaType, Func<ArtifactHash, string> expectedPath)
    {
        // The canonical path is derived from the content hash, so a path and hash that disagree
        // are rejected first, with ArtifactReferenceInvalid rather than a binding code.
        if (!string.Equals(artifact.RelativePath, expectedPath(artifact.ContentHash), StringComparison.Ordinal))
            return Issue(SupportClusterPlacementArtifactReadIssueCode.ArtifactReferenceInvalid, artifact.RelativePath,
                "The artifact path is not the canonical path for its exact content hash.");
        // Extension data, a different media type, or a blank producer ID or version all map to the
        // same ArtifactReferenceBindingMismatch code.
        if (artifact.ExtensionData.Count != 0 ||
            !string.Equals(artifact.MediaType, expectedMediaType, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(artifact.ProducerId) || string.IsNullOrWhiteSpace(artifact.ProducerVersion))
            return Issue(SupportClusterPlacementArtifactReadIssueCode.ArtifactReferenceBindingMismatch,
                artifact.RelativePath, "The artifact media type, producer tuple, or extension surface is foreign.");
        return null;
    }
    /// <summary>
    /// Producer ID and version must equal the body's values ordinally. For the input hashes, stored
    /// [A, B] against expected [B, A] passes, and stored [A, A] fails. Stored [A] against expected
    /// [A, A] passes, because only the expected list's distinct count is compared.
    /// </summary>
    private static SupportClusterPlacementArtifactReadIssue? ValidateReferenceBodyBindings(
        ArtifactRef artifact, string producerId, string producerVersion,
        IReadOnlyList<ArtifactHash> expectedInputHashes)
    {
        if (!string.Equals(artifact.ProducerId, producerId, StringComparison.Ordinal) ||
            !string.Equals(artifact.ProducerVersion, producerVersion, StringComparison.Ordinal))
            return Issue(SupportClusterPlacementArtifactReadIssueCode.ArtifactReferenceBindingMismatch,
                artifact.RelativePath, "The artifact producer tuple does not match its sealed body.");
        // Exact dependency census is independent of list order; the stored
        // collection must already be duplicate-free.
        if (artifact.InputHashes.Distinct().Count() != artifact.InputHashes.Count ||
            artifact.InputHashes.Count != expectedInputHashes.Distinct().Count() ||
            !artifact.InputHashes.ToHashSet().SetEquals(expectedInputHashes))
            return Issue(SupportClusterPlacementArtifactReadIssueCode.DependencyBindingMismatch,
                artifact.RelativePath, "The artifact input hashes do not exactly match its sealed upstream dependencies.");
        return null;
    }

    /// <summary>
    /// The conditional operator binds looser than ||, so the test is whether either side is null.
    /// If so, the result is true only when both are null.
    /// </summary>
    private static bool ArtifactBindingMatches(ArtifactRef? actual, ArtifactRef? expected)
        => actual is null || expected is null
            ? actual is null && expected is null
            : CanonicalEquals(actual, expected);
    /// <summary>
    /// Compares the canonical serialized bytes rather than references or record equality, so two
    /// objects match exactly when every serialized field matches.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right) where T : class
    {
        try
        {
            // A serialization failure on either side counts as a mismatch instead of escaping to
            // the caller.
            return CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan().SequenceEqual(
                CanonicalDesignJson.SerializeToUtf8Bytes(right));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException
            or FormatException or OverflowException) { return false; }
    }
    /// <summary>
    /// Works in three stages: a strict decode and untyped parse, an envelope check of body.schemaId
    /// and body.schemaVersion, and a typed deserialization whose re-serialization must reproduce
    /// the input bytes. Issues here carry a null path because no reference is passed in.
    /// </summary>
    private static bool TryDeserializeCanonical<TDocument>(
        ReadOnlyMemory<byte> exactBytes, string expectedSchemaId, int expectedSchemaVersion,
        out TDocument? document, out SupportClusterPlacementArtifactReadIssue? issue)
        where TDocument : class
    {
        document = null;
        string text;
        JsonElement root;
        JsonElement body;
        JsonElement schemaId;
        JsonElement schemaVersion;
        try
        {
            text = StrictUtf8.GetString(exactBytes.Span);
            root = CanonicalDesignJson.Deserialize<JsonElement>(text);
        }
        catch (Exception ex) when (ex is DecoderFallbackException or JsonException)
        {
            issue = Issue(SupportClusterPlacementArtifactReadIssueCode.DocumentInvalidOrNonCanonical, null,
                "The artifact is malformed or is not strict UTF-8 (" + ex.GetType().Name + ").");
            return false;
        }
        // The envelope is read before typed deserialization, so a document of another schema
        // reports UnsupportedSchema instead of failing its typed contract. A missing body, a
        // non-string ID or a version outside Int32 counts as malformed.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("body", out body) || body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("schemaId", out schemaId) || schemaId.ValueKind != JsonValueKind.String ||
            !body.TryGetProperty("schemaVersion", out schemaVersion) || schemaVersion.ValueKind != JsonValueKind.Number ||
            !schemaVersion.TryGetInt32(out var version))
        {
            issue = Issue(SupportClusterPlacementArtifactReadIssueCode.DocumentInvalidOrNonCanonical, null,
                "The artifact does not contain a complete typed schema envelope.");
            return false;
        }
        // For example, a body.schemaVersion of 2 against PlanSchemaVersion 1 yields
        // UnsupportedSchema.
        if (!string.Equals(schemaId.GetString(), expectedSchemaId, StringComparison.Ordinal) || version != expectedSchemaVersion)
        {
            issue = Issue(SupportClusterPlacementArtifactReadIssueCode.UnsupportedSchema, null,
                "The artifact schema ID or version is unsupported.");
            return false;
        }
        try
        {
            document = CanonicalDesignJson.Deserialize<TDocument>(text);
            // Any byte difference from what the serializer writes back, such as added whitespace
            // or a different property order, makes the document non-canonical.
            if (!CanonicalDesignJson.SerializeToUtf8Bytes(document).AsSpan().SequenceEqual(exactBytes.Span))
            {
                issue = Issue(SupportClusterPlacementArtifactReadIssueCode.DocumentInvalidOrNonCanonical, null,
                    "The exact document bytes are not canonical for the declared schema.");
                document = null;
                return false;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException
            or FormatException or OverflowException)
        {
            // document is cleared on this path too, so it is null on every false return.
            issue = Issue(SupportClusterPlacementArtifactReadIssueCode.DocumentInvalidOrNonCanonical, null,
                "The artifact does not satisfy its typed contract (" + ex.GetType().Name + ").");
            document = null;
            return false;
        }
        issue = null;
        return true;
    }

    /// <summary>
    /// Guards the caller's input, not the artifact: a null reference, or an unknown source revision
    /// or board plan, throws. The property pattern matches only a supplied evaluated hash that is
    /// unknown, so passing null skips that check.
    /// </summary>
    private static void ValidateExpectedBindings(ArtifactRef expectedArtifact,
        DesignRevisionHash expectedSourceRevisionHash, DesignBoardPlanId expectedBoardPlanId,
        DesignRevisionHash? expectedEvaluatedRevisionHash = null)
    {
        ArgumentNullException.ThrowIfNull(expectedArtifact);
        if (!expectedSourceRevisionHash.IsKnown || !expectedBoardPlanId.IsKnown ||
            expectedEvaluatedRevisionHash is { IsKnown: false })
            throw new ArgumentException("Artifact reader expectations require complete revision and board identities.");
    }

    private static SupportClusterPlacementArtifactReadIssue Issue(
        SupportClusterPlacementArtifactReadIssueCode code, string? relativePath, string diagnostic)
        => new(code, relativePath, diagnostic);

    /// <summary>
    /// Unpacks a stored issue into an Invalid plan result. The evidence helpers below mirror this
    /// pair.
    /// </summary>
    private static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> InvalidPlan(
        SupportClusterPlacementArtifactReadIssue issue)
        => SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact>.Invalid(
            issue.Code, issue.RelativePath, issue.Diagnostic);
    private static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact> InvalidPlan(
        SupportClusterPlacementArtifactReadIssueCode code, string? relativePath, string diagnostic)
        => SupportClusterPlacementArtifactReadResult<SupportClusterPlacementPlanArtifact>.Invalid(code, relativePath, diagnostic);
    private static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact> InvalidEvidence(
        SupportClusterPlacementArtifactReadIssue issue)
        => SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact>.Invalid(
            issue.Code, issue.RelativePath, issue.Diagnostic);
    private static SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact> InvalidEvidence(
        SupportClusterPlacementArtifactReadIssueCode code, string? relativePath, string diagnostic)
        => SupportClusterPlacementArtifactReadResult<SupportClusterPlacementEvidenceArtifact>.Invalid(code, relativePath, diagnostic);
}

/*
 * Decides whether a byte buffer is an admissible qualified routing plan, returning either a
 * Complete result that wraps the parsed document, the original bytes and the expected reference,
 * or an Invalid result that carries one issue code and a diagnostic. ReadPlanCore runs the checks
 * in a fixed order: caller expectations (which throw), the reference shell, a hash of the raw
 * bytes, strict UTF-8 and canonical JSON decoding, the body seal, identity fields, producer and
 * input bindings, routing-intent closure and, when supplied, the approved-plan reference. The
 * first failing check decides the result, so each later check may assume that every earlier one
 * held.
 */
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Admits a qualified-routing plan artifact only when the exact bytes, every
/// hash of the closed plan body, the schema/version, package/source/board-plan
/// identity, canonical exact source-PCB artifact, compiled constraint posture,
/// and affected-net census all agree.
/// </summary>
internal static class QualifiedRoutingArtifactReader
{
    /// <summary>
    /// Decoder that throws DecoderFallbackException on malformed UTF-8 instead of substituting
    /// replacement characters, so a damaged buffer is reported as invalid rather than decoded into
    /// different text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Reads without an approved-plan reference, so ReadPlanCore skips the approved-plan check.
    /// </summary>
    internal static QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact> ReadPlan(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        PackageId expectedPackageId,
        DesignRevisionHash expectedSourceRevisionHash,
        ArtifactRef expectedSourceBoardArtifact,
        DesignBoardPlanId expectedBoardPlanId,
        RoutingIntent expectedRoutingIntent) =>
        ReadPlanCore(
            exactBytes,
            expectedArtifact,
            expectedPackageId,
            expectedSourceRevisionHash,
            expectedSourceBoardArtifact,
            expectedBoardPlanId,
            expectedRoutingIntent,
            expectedApprovedPlan: null);

    internal static QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact> ReadPlan(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        PackageId expectedPackageId,
        DesignRevisionHash expectedSourceRevisionHash,
        ArtifactRef expectedSourceBoardArtifact,
        DesignBoardPlanId expectedBoardPlanId,
        RoutingIntent expectedRoutingIntent,
        RoutingPlanRef expectedApprovedPlan)
    {
        // Null is rejected here because ReadPlanCore treats a null approved plan as "skip that
        // check", so passing null through would quietly give the other overload's behavior.
        ArgumentNullException.ThrowIfNull(expectedApprovedPlan);
        return ReadPlanCore(
            exactBytes,
            expectedArtifact,
            expectedPackageId,
            expectedSourceRevisionHash,
            expectedSourceBoardArtifact,
            expectedBoardPlanId,
            expectedRoutingIntent,
            expectedApprovedPlan);
    }

    private static QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact> ReadPlanCore(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        PackageId expectedPackageId,
        DesignRevisionHash expectedSourceRevisionHash,
        ArtifactRef expectedSourceBoardArtifact,
        DesignBoardPlanId expectedBoardPlanId,
        RoutingIntent expectedRoutingIntent,
        RoutingPlanRef? expectedApprovedPlan)
    {
        // Missing or unknown expectations are caller errors and throw, unlike problems with the
        // artifact itself, which come back as Invalid results.
        ValidateExpectations(
            expectedArtifact,
            expectedPackageId,
            expectedSourceRevisionHash,
            expectedSourceBoardArtifact,
            expectedBoardPlanId,
            expectedRoutingIntent);

        // The reference is checked on its own before the bytes are touched, so a non-canonical
        // path or a foreign media type is reported even when the bytes would hash correctly.
        QualifiedRoutingArtifactReadIssue? issue = ValidateReferenceShell(expectedArtifact);
        if (issue is not null)
        {
            return Invalid(issue);
        }

        // Hashing the raw bytes before decoding means that any byte difference, including
        // whitespace or encoding, is rejected before JSON parsing is attempted.
        if (ArtifactHash.Compute(exactBytes.Span) != expectedArtifact.ContentHash)
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.ExactBytesHashMismatch,
                expectedArtifact.RelativePath,
                "The exact routing-plan bytes do not reproduce the expected artifact hash.");
        }

        // Every false return from TryDeserializeCanonical assigns a non-null issue, which is what
        // the null-forgiving operator relies on.
        if (!TryDeserializeCanonical(exactBytes, out QualifiedRoutingPlanDocument? document, out issue))
        {
            return Invalid(issue!);
        }

        // The seal is recomputed from the typed body's canonical JSON, so the document's own
        // BodyHash must agree with its body independently of the outer artifact hash.
        if (CanonicalDesignJson.ComputeHash(document!.Body) != document.BodyHash)
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.BodySealMismatch,
                expectedArtifact.RelativePath,
                "The routing-plan body does not reproduce its semantic seal.");
        }

        QualifiedRoutingPlanBody body = document.Body;
        // Identity checks run in the order package, source revision, board plan, then source PCB
        // reference, and each mismatch has its own issue code.
        if (body.PackageId != expectedPackageId)
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.PackageMismatch,
                expectedArtifact.RelativePath,
                "The routing plan belongs to a different design package namespace.");
        }

        if (body.SourceDesignRevisionHash != expectedSourceRevisionHash)
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.SourceRevisionMismatch,
                expectedArtifact.RelativePath,
                "The routing plan binds a different source design revision.");
        }

        if (body.BoardPlanId != expectedBoardPlanId)
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.BoardPlanMismatch,
                expectedArtifact.RelativePath,
                "The routing plan binds a different board plan.");
        }

        // The PCB reference is compared by canonical serialization, so every serialized field must
        // match byte for byte.
        if (!CanonicalEquals(body.SourceBoardArtifact, expectedSourceBoardArtifact))
        {
            return Invalid(
                QualifiedRoutingArtifactReadIssueCode.SourceBoardMismatch,
                expectedArtifact.RelativePath,
                "The routing plan binds a different exact source PCB artifact.");
        }

        // Producer and input-hash bindings run only after the body has passed its seal, because
        // the expected input hashes are derived from the body.
        issue = ValidateReferenceBodyBindings(expectedArtifact, body);
        if (issue is not null)
        {
            return Invalid(issue);
        }

        issue = ValidateRoutingIntent(body, expectedRoutingIntent);
        if (issue is not null)
        {
            return Invalid(issue);
        }

        // Null only when the overload without an approved plan was called.
        if (expectedApprovedPlan is not null)
        {
            issue = ValidateApprovedPlan(body, expectedArtifact, expectedApprovedPlan);
            if (issue is not null)
            {
                return Invalid(issue);
            }
        }

        // The result keeps the exact input bytes alongside the parsed document and the caller's
        // reference.
        return QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact>.Complete(
            new QualifiedRoutingPlanArtifact(document, exactBytes, expectedArtifact));
    }

    /// <summary>
    /// Checks the reference without the body: the path must equal, ordinally, the one
    /// PlanRelativePath derives from the content hash, and the reference must carry no extension
    /// data, the exact plan media type and non-blank producer fields.
    /// </summary>
    private static QualifiedRoutingArtifactReadIssue? ValidateReferenceShell(ArtifactRef artifact)
    {
        if (!string.Equals(
                artifact.RelativePath,
                QualifiedRoutingArtifactFactory.PlanRelativePath(artifact.ContentHash),
                StringComparison.Ordinal))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ArtifactReferenceInvalid,
                artifact.RelativePath,
                "The artifact path is not canonical for its exact content hash.");
        }

        if (artifact.ExtensionData.Count != 0 ||
            !string.Equals(
                artifact.MediaType,
                "application/vnd.torlavo.qualified-routing-plan+json",
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(artifact.ProducerId) ||
            string.IsNullOrWhiteSpace(artifact.ProducerVersion))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ArtifactReferenceBindingMismatch,
                artifact.RelativePath,
                "The artifact media type, producer tuple, or extension surface is foreign.");
        }

        return null;
    }

    /// <summary>
    /// Requires the exact finalizer producer tuple and an input-hash list that is duplicate-free
    /// and equal as a set to InputHashes(body). Example: inputs [A, B, A] against expected [A, B]
    /// fail the distinct check; [A, C] against [A, B] pass both count checks but fail SetEquals.
    /// </summary>
    private static QualifiedRoutingArtifactReadIssue? ValidateReferenceBodyBindings(
        ArtifactRef artifact,
        QualifiedRoutingPlanBody body)
    {
        if (!string.Equals(
                artifact.ProducerId,
                "torlavo.routing.qualified-plan-finalizer",
                StringComparison.Ordinal) ||
            !string.Equals(
                artifact.ProducerVersion,
                "v1",
                StringComparison.Ordinal))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ArtifactReferenceBindingMismatch,
                artifact.RelativePath,
                "The artifact producer tuple is not the qualified routing finalizer.");
        }

        IReadOnlyList<ArtifactHash> expectedInputs = QualifiedRoutingArtifactFactory.InputHashes(body);
        if (artifact.InputHashes.Distinct().Count() != artifact.InputHashes.Count ||
            artifact.InputHashes.Count != expectedInputs.Count ||
            !artifact.InputHashes.ToHashSet().SetEquals(expectedInputs))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.DependencyBindingMismatch,
                artifact.RelativePath,
                "The artifact input hashes do not exactly match the sealed source revision and input closure.");
        }

        return null;
    }

    /// <summary>
    /// Checks the plan against the exact routing intent; these issues carry no path because they
    /// concern the intent rather than the artifact location.
    /// </summary>
    private static QualifiedRoutingArtifactReadIssue? ValidateRoutingIntent(
        QualifiedRoutingPlanBody body,
        RoutingIntent expected)
    {
        // The plan binds the intent by both ID and the canonical hash of the intent object as
        // given, and that intent must carry no extension data.
        if (expected.ExtensionData.Count != 0 ||
            body.RoutingIntentId != expected.Id ||
            body.RoutingIntentHash != CanonicalDesignJson.ComputeHash(expected))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.RoutingIntentMismatch,
                relativePath: null,
                "The routing plan does not bind the exact closed routing intent.");
        }

        // The intent's allowed nets must be duplicate-free, and the plan's affected nets must
        // equal them as a set, with order ignored.
        if (expected.AllowedNetIds.Distinct().Count() != expected.AllowedNetIds.Count ||
            !body.AffectedNetIds.ToHashSet().SetEquals(expected.AllowedNetIds))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.AffectedNetCensusMismatch,
                relativePath: null,
                "The routing plan does not cover the exact allowed-net census.");
        }

        // Flattens every net rule's layer list; each layer must appear among the intent's layers
        // under ordinal comparison, so "F.Cu" does not match "f.cu".
        if (body.NetRules.SelectMany(static value => value.AllowedLayerKeys).Any(
                layer => !expected.AllowedLayerKeys.Contains(layer, StringComparer.Ordinal)))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.RoutingIntentMismatch,
                relativePath: null,
                "A resolved net profile permits a layer outside the routing intent.");
        }

        // Only inclusion is required: the plan may compile constraints beyond those the intent
        // names.
        if (expected.ConstraintIds.Any(id => !body.EnumerateCompiledConstraintIds().Contains(id)))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ConstraintClosureMismatch,
                relativePath: null,
                "The routing plan omits a constraint named by the routing intent.");
        }

        // Each excluded region must be represented by at least one keepout with the same RegionId.
        if (expected.ExcludedRegionIds.Any(region => !body.Keepouts.Any(value => value.RegionId == region)))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ConstraintClosureMismatch,
                relativePath: null,
                "The routing plan omits an excluded routing region.");
        }

        // A null budget means no global limit. Example: a budget of 3 with 4 selected vias fails,
        // while exactly 3 passes.
        if (expected.ViaBudget is { } viaBudget &&
            body.SelectedCopper.Vias.Count > viaBudget)
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.ConstraintClosureMismatch,
                relativePath: null,
                "Selected copper exceeds the routing intent's global via budget.");
        }

        return null;
    }

    /// <summary>
    /// The approved reference must have no extension data, name this plan's ID, have status exactly
    /// "approved" and point at the same artifact reference by canonical serialization; its affected
    /// nets must be duplicate-free and set-equal to the body's.
    /// </summary>
    private static QualifiedRoutingArtifactReadIssue? ValidateApprovedPlan(
        QualifiedRoutingPlanBody body,
        ArtifactRef artifact,
        RoutingPlanRef approved)
    {
        if (approved.ExtensionData.Count != 0 ||
            approved.Id != body.PlanId ||
            !string.Equals(approved.Status, "approved", StringComparison.Ordinal) ||
            !CanonicalEquals(approved.Artifact, artifact))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.PlanBindingMismatch,
                artifact.RelativePath,
                "The expected Core reference is not the exact approved routing plan.");
        }

        if (approved.AffectedNetIds.Distinct().Count() != approved.AffectedNetIds.Count ||
            !approved.AffectedNetIds.ToHashSet().SetEquals(body.AffectedNetIds))
        {
            return Issue(
                QualifiedRoutingArtifactReadIssueCode.AffectedNetCensusMismatch,
                artifact.RelativePath,
                "The approved routing-plan reference has an inexact affected-net census.");
        }

        return null;
    }

    /// <summary>
    /// Decodes in two stages: an untyped JsonElement pass checks the schema envelope first, so an
    /// unknown schema ID or version yields UnsupportedSchema rather than a typed-contract failure;
    /// only then is the typed document deserialized and re-serialized.
    /// </summary>
    private static bool TryDeserializeCanonical(
        ReadOnlyMemory<byte> exactBytes,
        out QualifiedRoutingPlanDocument? document,
        out QualifiedRoutingArtifactReadIssue? issue)
    {
        document = null;
        string text;
        JsonElement root;
        try
        {
            text = StrictUtf8.GetString(exactBytes.Span);
            root = CanonicalDesignJson.Deserialize<JsonElement>(text);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or JsonException)
        {
            // Only decoding and JSON errors are mapped to an issue here; any other exception type
            // propagates to the caller.
            issue = Issue(
                QualifiedRoutingArtifactReadIssueCode.DocumentInvalidOrNonCanonical,
                relativePath: null,
                $"The artifact is malformed or is not strict UTF-8 ({exception.GetType().Name}).");
            return false;
        }

        // Requires an object root with an object body whose schemaId is a string and whose
        // schemaVersion reads as a 32-bit integer; a numeric version such as 1.5 fails
        // TryGetInt32.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("body", out JsonElement body) ||
            body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("schemaId", out JsonElement schemaIdElement) ||
            schemaIdElement.ValueKind != JsonValueKind.String ||
            !body.TryGetProperty("schemaVersion", out JsonElement schemaVersionElement) ||
            !schemaVersionElement.TryGetInt32(out int schemaVersion))
        {
            issue = Issue(
                QualifiedRoutingArtifactReadIssueCode.DocumentInvalidOrNonCanonical,
                relativePath: null,
                "The artifact does not contain a complete typed schema envelope.");
            return false;
        }

        if (!string.Equals(
                schemaIdElement.GetString(),
                "torlavo.ai.qualified-routing-plan",
                StringComparison.Ordinal) ||
            schemaVersion != 1)
        {
            issue = Issue(
                QualifiedRoutingArtifactReadIssueCode.UnsupportedSchema,
                relativePath: null,
                "The artifact schema ID or version is unsupported.");
            return false;
        }

        try
        {
            document = CanonicalDesignJson.Deserialize<QualifiedRoutingPlanDocument>(text);
            // The round trip makes canonical form mandatory: input whose bytes differ in any way
            // from the serializer's own output is rejected, even if it decodes to the same values.
            if (!CanonicalDesignJson.SerializeToUtf8Bytes(document).AsSpan().SequenceEqual(exactBytes.Span))
            {
                issue = Issue(
                    QualifiedRoutingArtifactReadIssueCode.DocumentInvalidOrNonCanonical,
                    relativePath: null,
                    "The exact document bytes are not canonical for the declared schema.");
                // The document is cleared so that a failure never comes back together with a
                // parsed document.
                document = null;
                return false;
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException or
                FormatException or OverflowException)
        {
            issue = Issue(
                QualifiedRoutingArtifactReadIssueCode.DocumentInvalidOrNonCanonical,
                relativePath: null,
                $"The artifact does not satisfy its typed contract ({exception.GetType().Name}).");
            document = null;
            return false;
        }

        issue = null;
        return true;
    }

    /// <summary>
    /// Reference objects must be non-null and every identity value must report IsKnown; otherwise
    /// ArgumentException is thrown.
    /// </summary>
    private static void ValidateExpectations(
        ArtifactRef expectedArtifact,
        PackageId expectedPackageId,
        DesignRevisionHash expectedSourceRevisionHash,
        ArtifactRef expectedSourceBoardArtifact,
        DesignBoardPlanId expectedBoardPlanId,
        RoutingIntent expectedRoutingIntent)
    {
        ArgumentNullException.ThrowIfNull(expectedArtifact);
        ArgumentNullException.ThrowIfNull(expectedSourceBoardArtifact);
        ArgumentNullException.ThrowIfNull(expectedRoutingIntent);
        if (!expectedPackageId.IsKnown ||
            !expectedSourceRevisionHash.IsKnown ||
            !expectedBoardPlanId.IsKnown ||
            !expectedRoutingIntent.Id.IsKnown)
        {
            throw new ArgumentException(
                "Routing artifact reader expectations require complete authority identities.");
        }
    }

    /// <summary>
    /// Equality is by canonical bytes; if either side fails to serialize with one of the listed
    /// exceptions, the values count as unequal, so callers report a mismatch instead of throwing.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right)
        where T : class
    {
        try
        {
            return CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan().SequenceEqual(
                CanonicalDesignJson.SerializeToUtf8Bytes(right));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            JsonException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a standalone issue value; the Invalid overloads below wrap one into a failed read
    /// result.
    /// </summary>
    private static QualifiedRoutingArtifactReadIssue Issue(
        QualifiedRoutingArtifactReadIssueCode code,
        string? relativePath,
        string diagnostic) => new(code, relativePath, diagnostic);

    private static QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact> Invalid(
        QualifiedRoutingArtifactReadIssue issue) =>
        QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact>.Invalid(issue);

    private static QualifiedRoutingArtifactReadResult<QualifiedRoutingPlanArtifact> Invalid(
        QualifiedRoutingArtifactReadIssueCode code,
        string? relativePath,
        string diagnostic) => Invalid(Issue(code, relativePath, diagnostic));
}

/*
 * Validates a qualified board materialization manifest, given as exact bytes, against what the
 * caller expects, and returns either a complete artifact or an invalid result with an issue code,
 * the relative path and a diagnostic. Read first checks the artifact reference: the canonical
 * path, media type, producer tuple and content hash. It then decodes strict UTF-8, checks the
 * schema envelope, deserializes the typed document and requires that re-serializing it reproduces
 * the input bytes. Finally it checks the body seal, each bound identity, the source-board artifact
 * and the input hashes, returning the first failure found.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Materialization;

internal static class QualifiedBoardMaterializationArtifactReader
{
    /// <summary>
    /// Because throwOnInvalidBytes is true, malformed UTF-8 raises DecoderFallbackException, which
    /// Read reports as DocumentInvalidOrNonCanonical instead of decoding it with replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static QualifiedBoardMaterializationReadResult Read(
        ReadOnlyMemory<byte> exactBytes,
        ArtifactRef expectedArtifact,
        PackageId expectedPackageId,
        DesignBoardPlanId expectedBoardPlanId,
        DesignRevisionHash expectedSourceRevisionHash,
        ArtifactHash expectedLogicalGraphHash,
        ArtifactRef expectedSourceBoardArtifact)
    {
        // Null references and unknown identifiers are caller errors and throw, while problems with
        // the bytes or the reference's contents come back as Invalid results.
        ArgumentNullException.ThrowIfNull(expectedArtifact);
        ArgumentNullException.ThrowIfNull(expectedSourceBoardArtifact);
        if (!expectedPackageId.IsKnown || !expectedBoardPlanId.IsKnown || !expectedSourceRevisionHash.IsKnown || !expectedLogicalGraphHash.IsKnown)
        {
            throw new ArgumentException("Materialization-reader expectations must be complete.");
        }

        var relativePath = expectedArtifact.RelativePath;
        // The path must be exactly the one the factory derives from the reference's own content
        // hash, compared ordinally.
        if (!string.Equals(relativePath, QualifiedBoardMaterializationArtifactFactory.RelativePath(expectedArtifact.ContentHash), StringComparison.Ordinal))
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.ArtifactReferenceInvalid, relativePath, "The manifest path is not canonical for its exact content hash.");
        }
        if (expectedArtifact.ExtensionData.Count != 0
            || !string.Equals(expectedArtifact.MediaType, "application/vnd.torlavo.qualified-board-materialization+json", StringComparison.Ordinal)
            || !string.Equals(expectedArtifact.ProducerId, "torlavo.board-materialization-manifest", StringComparison.Ordinal)
            || !string.Equals(expectedArtifact.ProducerVersion, "v1", StringComparison.Ordinal))
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.ArtifactReferenceBindingMismatch, relativePath, "The manifest media type, producer tuple, or extension surface is foreign.");
        }
        // Hashing the raw bytes before any decoding means a reference whose path and hash agree is
        // still rejected when the supplied bytes differ.
        if (ArtifactHash.Compute(exactBytes.Span) != expectedArtifact.ContentHash)
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.ExactBytesHashMismatch, relativePath, "The exact manifest bytes do not reproduce the expected artifact hash.");
        }

        QualifiedBoardMaterializationDocument document;
        JsonElement root;
        string text;
        try
        {
            text = StrictUtf8.GetString(exactBytes.Span);
            // This first pass parses into an untyped JsonElement, so a wrong schema ID or version
            // is reported as UnsupportedSchema rather than as a failure of the typed contract.
            root = CanonicalDesignJson.Deserialize<JsonElement>(text);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or JsonException)
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.DocumentInvalidOrNonCanonical, relativePath, "The manifest is malformed or is not strict UTF-8 (" + exception.GetType().Name + ").");
        }
        // Requires a root object whose body object holds a string schemaId and a schemaVersion
        // that fits in Int32.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("body", out var body)
            || body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("schemaId", out var schemaId)
            || schemaId.ValueKind != JsonValueKind.String
            || !body.TryGetProperty("schemaVersion", out var schemaVersion)
            || !schemaVersion.TryGetInt32(out var version))
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.DocumentInvalidOrNonCanonical, relativePath, "The manifest does not contain a complete typed schema envelope.");
        }
        if (!string.Equals(schemaId.GetString(), "torlavo.ai.qualified-board-materialization", StringComparison.Ordinal) || version != 1)
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.UnsupportedSchema, relativePath, "The materialization schema ID or version is unsupported.");
        }

        try
        {
            document = CanonicalDesignJson.Deserialize<QualifiedBoardMaterializationDocument>(text);
            // Round-trip check: any byte that differs from what CanonicalDesignJson writes for the
            // same document is rejected, so only one byte form is accepted for each document.
            if (!CanonicalDesignJson.SerializeToUtf8Bytes(document).AsSpan().SequenceEqual(exactBytes.Span))
            {
                return Invalid(QualifiedBoardMaterializationReadIssueCode.DocumentInvalidOrNonCanonical, relativePath, "The exact manifest bytes are not canonical for the declared schema.");
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or FormatException or OverflowException)
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.DocumentInvalidOrNonCanonical, relativePath, "The manifest does not satisfy its typed contract (" + exception.GetType().Name + ").");
        }

        // The stored BodyHash must equal a hash recomputed from the deserialized body.
        if (CanonicalDesignJson.ComputeHash(document.Body) != document.BodyHash)
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.BodySealMismatch, relativePath, "The materialization body does not reproduce its semantic seal.");
        }
        // These checks compare the body's bound identities one at a time in a fixed order, so only
        // the first mismatch is reported.
        var body0 = document.Body;
        if (body0.PackageId != expectedPackageId) return Invalid(QualifiedBoardMaterializationReadIssueCode.PackageMismatch, relativePath, "The manifest binds a different package.");
        if (body0.BoardPlanId != expectedBoardPlanId) return Invalid(QualifiedBoardMaterializationReadIssueCode.BoardPlanMismatch, relativePath, "The manifest binds a different board plan.");
        if (body0.SourceDesignRevisionHash != expectedSourceRevisionHash) return Invalid(QualifiedBoardMaterializationReadIssueCode.SourceRevisionMismatch, relativePath, "The manifest binds a different source design revision.");
        if (body0.LogicalGraphHash != expectedLogicalGraphHash) return Invalid(QualifiedBoardMaterializationReadIssueCode.LogicalGraphMismatch, relativePath, "The manifest binds a different logical graph.");
        // Compares the two ArtifactRefs by their canonical serialized bytes, so every serialized
        // field must match.
        if (!CanonicalEquals(body0.SourceBoardArtifact, expectedSourceBoardArtifact))
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.SourceBoardMismatch, relativePath, "The manifest binds a different exact source-board artifact.");
        }
        var expectedInputs = QualifiedBoardMaterializationArtifactFactory.InputHashes(body0).ToArray();
        // The reference must have no duplicate input hashes, the same count as the derived hashes,
        // and the same set. For example, [A, A] against a derived [A, B] fails the duplicate test
        // first.
        if (expectedArtifact.InputHashes.Distinct().Count() != expectedArtifact.InputHashes.Count
            || expectedArtifact.InputHashes.Count != expectedInputs.Length
            || !expectedArtifact.InputHashes.ToHashSet().SetEquals(expectedInputs))
        {
            return Invalid(QualifiedBoardMaterializationReadIssueCode.DependencyBindingMismatch, relativePath, "The manifest input hashes do not exactly bind its source revision and board bytes.");
        }

        // The complete artifact keeps the parsed document together with the original bytes and the
        // reference that vouched for them.
        return QualifiedBoardMaterializationReadResult.Complete(
            new QualifiedBoardMaterializationArtifact(document, exactBytes, expectedArtifact));
    }

    /// <summary>
    /// Both references are serialized on every call, and equality means the two byte sequences are
    /// identical.
    /// </summary>
    private static bool CanonicalEquals(ArtifactRef left, ArtifactRef right) =>
        CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan().SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(right));

    /// <summary>
    /// Forwards to the result factory so that each failure in Read fits on one short line.
    /// </summary>
    private static QualifiedBoardMaterializationReadResult Invalid(
        QualifiedBoardMaterializationReadIssueCode code,
        string relativePath,
        string diagnostic) =>
        QualifiedBoardMaterializationReadResult.Invalid(code, relativePath, diagnostic);
}

/*
 * Frames a specification transfer as a four-byte big-endian header length, then the canonical
 * UTF-8 JSON header, then the raw Git bundle. WriteAsync validates and encodes the header and
 * checks the bundle against the manifest before writing. Readers call ReadHeaderAsync and then
 * ReadBundleAsync on the same stream, in that order. ValidateHeader is re-run at each step, so
 * each step enforces the limits and the reviewed manifest hash.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

/// <summary>The project storage allowance cannot accommodate the accepted transfer.</summary>
public sealed class SpecificationTransferQuotaExceededException : IOException
{
    /// <summary>Initializes the exception.</summary>
    public SpecificationTransferQuotaExceededException()
        : base("The project storage allowance cannot accommodate this transfer.")
    {
    }
}

/// <summary>Encodes the exact client-to-service specification transfer body.</summary>
public static class SpecificationTransferProtocol
{
    /// <summary>Versioned transfer envelope schema.</summary>
    public const string SchemaId = "torlavo.specification.transfer-envelope.v1";
    
    /// <summary>Media type for the framed Git transfer body.</summary>
    public const string ContentType = "application/vnd.torlavo.specification-transfer";

    /// <summary>Maximum canonical header bytes.</summary>
    public const int MaximumHeaderBytes = 16 * 1024 * 1024;

    /// <summary>Maximum accepted exact body bytes.</summary>
    public const long MaximumBytes = 64L * 1024 * 1024 + 4 + MaximumHeaderBytes;

    /// <summary>Serializes a validated header.</summary>
    public static byte[] EncodeHeader(SpecificationTransferHeader header)
    {
        // Validation runs before serialization so that an invalid header is never encoded. The
        // size check uses the canonical bytes, because the length prefix counts those bytes.
        ValidateHeader(header);
        var json = CanonicalDesignJson.SerializeToUtf8Bytes(header);
        // This 16 MiB cap is the same ceiling that ReadHeaderAsync applies to the length prefix,
        // so any header encoded here can be read back.
        return json.Length <= MaximumHeaderBytes ? json : throw new SpecificationPayloadTooLargeException();
    }

    /// <summary>Validates a parsed header and its embedded transfer manifest.</summary>
    public static void ValidateHeader(SpecificationTransferHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        // Envelope fields are checked before the manifest is dereferenced: the kind must be import
        // or export, the identifiers must not be empty, and the actor must be non-blank and at
        // most 512 characters.
        if (header.SchemaId != SchemaId || header.Kind is not ("import" or "export") ||
            header.ProjectId == Guid.Empty || header.OperationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(header.ActorId) || header.ActorId.Length > 512 || header.Manifest is null)
        {
            throw new InvalidDataException("Invalid specification transfer envelope.");
        }
        var manifest = header.Manifest;
        SpecificationRemoteProtocol.ValidateWorkflow(manifest.WorkflowId);
        SpecificationRemoteProtocol.ValidateCommit(manifest.DraftCommit);
        if (header.ExpectedCommit is not null)
        {
            SpecificationRemoteProtocol.ValidateCommit(header.ExpectedCommit);
        }
        // The bundle must be 32 bytes up to the 64 MiB limit, with at least one object. The
        // short-circuit || tests the lists for null before reading their Count. The manifest's
        // canonical hash must equal ReviewedManifestHash, so any change made after review fails
        // here.
        if (manifest.SchemaId != "torlavo.specification.git-transfer.v1" ||
            manifest.BundleBytes is < 32 or > SpecificationGitTransferLimits.BundleBytes ||
            manifest.ObjectCount is < 1 or > SpecificationGitTransferLimits.Objects ||
            manifest.References is null || manifest.Commits is null || manifest.Files is null ||
            manifest.References.Count > SpecificationGitTransferLimits.References ||
            manifest.Commits.Count > SpecificationGitTransferLimits.Commits ||
            manifest.Files.Count > SpecificationGitTransferLimits.Files ||
            header.ReviewedManifestHash != CanonicalDesignJson.ComputeHash(manifest))
        {
            throw new InvalidDataException("The transfer manifest is invalid or differs from its reviewed hash.");
        }
    }

    /// <summary>Writes the big-endian-length envelope followed by the exact bundle.</summary>
    public static async Task WriteAsync(Stream stream, SpecificationTransferHeader header,
        ReadOnlyMemory<byte> bundle, CancellationToken cancellationToken)
    {
        var json = EncodeHeader(header);
        // Length and hash are both checked before the first write, so a rejected bundle leaves the
        // stream untouched.
        if (bundle.Length != (long)header.Manifest.BundleBytes ||
            ArtifactHash.Compute(bundle.Span) != header.Manifest.BundleHash)
        {
            throw new InvalidDataException("The transfer bundle differs from the envelope.");
        }
        // No terminator follows the bundle; the reader relies on the manifest's BundleBytes to
        // know where it ends.
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, json.Length);
        await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(json, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bundle, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads and validates only the envelope header.</summary>
    public static async Task<SpecificationTransferHeader> ReadHeaderAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        var count = BinaryPrimitives.ReadInt32BigEndian(length);
        // The prefix is checked before allocating, so the buffer is never larger than 16 MiB. Zero
        // and negative values are rejected, for example a prefix with its top bit set, which reads
        // as negative.
        if (count is < 1 or > MaximumHeaderBytes)
        {
            throw new SpecificationPayloadTooLargeException();
        }
        var json = new byte[count];
        await stream.ReadExactlyAsync(json, cancellationToken).ConfigureAwait(false);
        // throwOnInvalidBytes is true, so malformed UTF-8 raises an exception instead of being
        // replaced silently.
        var parsed = CanonicalDesignJson.Deserialize<SpecificationTransferHeader>(
            new UTF8Encoding(false, true).GetString(json));
        ValidateHeader(parsed);
        return parsed;
    }

    /// <summary>Reads exactly the bundle named by the validated header.</summary>
    public static async Task<SpecificationTransferEnvelope> ReadBundleAsync(
        Stream stream, SpecificationTransferHeader header, CancellationToken cancellationToken)
    {
        // Re-validating bounds BundleBytes to at most 64 MiB, so the checked int cast below always
        // fits.
        ValidateHeader(header);
        var bundle = new byte[checked((int)header.Manifest.BundleBytes)];
        await stream.ReadExactlyAsync(bundle, cancellationToken).ConfigureAwait(false);
        // After exactly BundleBytes bytes, one more read must return zero, meaning end of stream.
        // Any trailing byte, or a hash that differs from the manifest, rejects the whole body.
        var extra = new byte[1];
        if (await stream.ReadAsync(extra, cancellationToken).ConfigureAwait(false) != 0 ||
            ArtifactHash.Compute(bundle) != header.Manifest.BundleHash)
        {
            throw new InvalidDataException("The transfer has unexpected trailing or changed bundle bytes.");
        }
        return new SpecificationTransferEnvelope(header, bundle);
    }
}

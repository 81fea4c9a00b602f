/*
 * Pack checks that the bytes read as a circuit record, then turns records of at least 256 KiB into
 * a camel-case JSON envelope holding schema, encoding, original length, hash and Brotli data, and
 * keeps it only when it comes out smaller. Expand caps input size, returns JSON without the
 * envelope schema unchanged, and otherwise checks every envelope field, decompresses into a buffer
 * of the declared length and compares hashes. Both directions recognise an envelope only by its
 * schema string.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// Packs large circuit records into a Brotli-compressed capture envelope and expands such envelopes
/// back to the original bytes after verifying their declared length and hash.
/// </summary>
public static class SpecificationCircuitEvidenceArchive
{
    public const string CurrentSchema = "torlavo.specification.circuit-capture.v1";
    /// <summary>
    /// Unknown properties fail deserialization, and so, through the required constructor
    /// parameters, do missing ones, so an envelope must carry exactly the five record fields.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };
    /// <summary>
    /// 262144 bytes is 256 KiB; anything shorter is returned as a copy without compression.
    /// </summary>
    private const int CompressionThreshold = 262144;

    public static byte[] Pack(byte[] original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The parsed record is discarded; the call lets Read's own failures stop packing.
        _ = SpecificationCircuitRecord.Read(original);
        if (original.Length < CompressionThreshold || IsEnvelope(original))
        {
            // ToArray returns a new array, so the caller never shares a buffer with the input.
            return original.ToArray();
        }

        byte[] packed = new byte[BrotliEncoder.GetMaxCompressedLength(original.Length)];
        if (!BrotliEncoder.TryCompress(original, packed, out int written, quality: 6, window: 22))
        {
            throw new InvalidDataException("The circuit record could not be packed for capture.");
        }

        byte[] capture = JsonSerializer.SerializeToUtf8Bytes(
            new Envelope(
                CurrentSchema,
                "brotli",
                original.Length,
                ArtifactHash.Compute(original).ToString(),
                packed.AsSpan(0, written).ToArray()),
            Options);
        // The data field is written as base64, which grows it by about a third, so poorly
        // compressing input can give an envelope longer than the original; then a copy of the
        // original is returned.
        return capture.Length < original.Length ? capture : original.ToArray();
    }

    public static byte[] Expand(byte[] captured)
    {
        ArgumentNullException.ThrowIfNull(captured);
        // The limit is 8 MiB, 8,388,608 bytes, and also bounds the declared length and data below.
        if (captured.Length is < 1 or > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("The captured circuit record is empty or too large.");
        }

        using JsonDocument document = JsonDocument.Parse(
            captured,
            new JsonDocumentOptions { MaxDepth = 24 });
        if (!IsEnvelope(document.RootElement))
        {
            // Plain records come back as the same array, not a copy.
            return captured;
        }

        SpecificationCircuitRecord.RejectDuplicates(document.RootElement);
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(
            document.RootElement,
            Options) ?? throw new InvalidDataException("The circuit capture envelope is empty.");
        if (envelope.Schema != CurrentSchema
            || envelope.Encoding != "brotli"
            || envelope.Length is < 1 or > 8 * 1024 * 1024
            || envelope.Data is null
            || envelope.Data.Length is < 1 or > 8 * 1024 * 1024
            || !ArtifactHash.TryParse(envelope.Hash, out ArtifactHash expectedHash))
        {
            throw new InvalidDataException("The circuit capture envelope has invalid or unsupported fields.");
        }

        // Decompression must end Done, consume all data and fill this buffer exactly, so truncated
        // or trailing data fails even before the hash check.
        byte[] expanded = new byte[envelope.Length];
        using var decoder = new BrotliDecoder();
        if (decoder.Decompress(
                envelope.Data,
                expanded,
                out int consumed,
                out int written) != OperationStatus.Done
            || consumed != envelope.Data.Length
            || written != expanded.Length
            || ArtifactHash.Compute(expanded) != expectedHash)
        {
            throw new InvalidDataException("The circuit capture differs from its declared original bytes.");
        }

        // Expanding is single-level, so an envelope inside an envelope is refused rather than
        // unwrapped again.
        if (IsEnvelope(expanded))
        {
            throw new InvalidDataException("Nested circuit capture envelopes are not supported.");
        }

        return expanded;
    }

    private static bool IsEnvelope(byte[] bytes)
    {
        using var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 24 });
        return IsEnvelope(document.RootElement);
    }

    private static bool IsEnvelope(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("schema", out JsonElement schema)
            && schema.ValueKind == JsonValueKind.String
            && schema.GetString() == CurrentSchema;
    }

    private sealed record Envelope(string Schema, string Encoding, int Length, string Hash, byte[] Data);
}

/*
 * Rewrites an archived circuit payload so that large or non-ASCII request text is moved out of
 * each exchange into a shared, content-addressed chunk table. Fields lists every request text
 * field with its own byte limit, and Archive encodes each one as UTF-8, charges it against a total
 * budget, and splits it into chunks at points chosen by the content. Each field becomes a list of
 * chunk addresses, and the chunks are stored once, in base64, under "historyText".
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// Separates verbatim circuit request text from machine facts in archived exploration.
/// </summary>
internal static partial class SpecificationCircuitHistoryText
{
    /// <summary>
    /// A chunk has at least MinimumChunkBytes and at most MaximumChunkBytes, except the final chunk
    /// of a field. MaximumExpandedBytes caps the combined UTF-8 size of all fields.
    /// </summary>
    internal const int MinimumChunkBytes = 512, MaximumChunkBytes = 4_096, MaximumExpandedBytes = 64 * 1024 * 1024;
    private const int MaximumChunks = 16_384;
    /// <summary>
    /// Throws instead of substituting when the text is not valid Unicode, such as an unpaired
    /// surrogate.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static void Archive(JsonObject payload, JsonSerializerOptions options)
    {
        // Shared across all fields, so the same chunk is stored once. Ordinal sorting makes the
        // serialized table's order depend only on its keys.
        SortedDictionary<string, string> chunks = new(StringComparer.Ordinal);
        int decodedLength = 0;
        foreach (var (owner, field, fieldMaximum) in Fields(payload, options))
        {
            if (owner[field] is not JsonValue value || !value.TryGetValue(out string? text) || text is null)
                throw Invalid();
            byte[] bytes;
            try
            {
                bytes = StrictUtf8.GetBytes(text);
            }
            catch (EncoderFallbackException error)
            {
                throw new InvalidDataException("The archived circuit history contains invalid Unicode.", error);
            }
            Charge(bytes.Length, fieldMaximum, ref decodedLength);
            // Short pure-ASCII text stays inline as a plain string, but it still counts against
            // the budget.
            if (bytes.Length < MinimumChunkBytes && text.All(char.IsAscii)) continue;
            JsonArray references = new();
            ulong rolling = 0;
            int chunkStart = 0;
            void Emit(ReadOnlySpan<byte> chunk)
            {
                string address = ArtifactHash.Compute(chunk).ToString();
                chunks.TryAdd(address, Convert.ToBase64String(chunk));
                // The cap counts distinct chunks, because TryAdd ignores duplicates.
                if (chunks.Count > MaximumChunks) throw Invalid();
                references.Add(address);
            };
            for (int index = 0; index < bytes.Length; index++)
            {
                ulong mixed = unchecked((bytes[index] + 1UL) * 0x9E3779B97F4A7C15UL);
                mixed ^= mixed >> 31; rolling = unchecked((rolling << 1) + mixed);
                int length = index - chunkStart + 1;
                if (length < MinimumChunkBytes) continue;
                // A cut happens when the low 11 bits of the hash are zero, or at 4096 bytes. For a
                // 5000-byte field with no hash cut, the chunks are 4096 and 904 bytes.
                if ((rolling & 0x7FFUL) == 0 || length >= MaximumChunkBytes)
                {
                    Emit(bytes.AsSpan(chunkStart, length));
                    chunkStart = index + 1;
                    rolling = 0;
                }
            }
            if (chunkStart < bytes.Length) Emit(bytes.AsSpan(chunkStart));
            owner[field] = new JsonObject { ["chunks"] = references };
        }
        payload["historyText"] = JsonSerializer.SerializeToNode(chunks, options);
    }

    private static IEnumerable<(JsonObject Owner, string Field, int Maximum)> Fields(
        JsonObject payload, JsonSerializerOptions options)
    {
        string Name(string name) => SpecificationCircuitRecordJsonConverter.Name(name, options);
        // Names come from the converter, so they match the serialized property names.
        if (payload[Name(nameof(SpecificationCircuitProgress.Exchanges))] is not JsonArray exchanges || exchanges.Count > 96)
            throw Invalid();
        foreach (JsonNode? node in exchanges)
        {
            if (node?[Name(nameof(SpecificationCircuitExchange.Request))] is not JsonObject request)
                throw Invalid();
            yield return (request, Name(nameof(SpecificationIntakeRequest.ContextJson)), 960_000);
            yield return (request, Name(nameof(SpecificationIntakeRequest.SystemInstruction)), 80_000);
            if (request[Name(nameof(SpecificationIntakeRequest.ResponseFormat))] is JsonObject format)
                yield return (format, Name(nameof(SpecificationStructuredResponseFormat.Schema)), 8 * 1024 * 1024);
        }
    }

    private static void Charge(int length, int fieldMaximum, ref int total)
    {
        // Comparing against the budget that remains avoids integer overflow in the total.
        if (length > fieldMaximum || length > MaximumExpandedBytes - total) throw Invalid();
        total += length;
    }

    private static InvalidDataException Invalid()
        => new("The archived circuit history is invalid or exceeds its decoding budget.");
}

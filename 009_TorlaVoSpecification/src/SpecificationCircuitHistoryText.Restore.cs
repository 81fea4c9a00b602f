using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

internal static partial class SpecificationCircuitHistoryText
{
    /// <summary>
    /// Reverses Archive: every chunked field is rebuilt from its hash-addressed chunks, each chunk
    /// checked against its address, and the chunk table is removed. A chunk table that holds an
    /// unused chunk or lacks a referenced one is rejected, so only Archive's own output restores.
    /// </summary>
    internal static void Restore(JsonObject payload, JsonSerializerOptions options)
    {
        string tableName = "historyText";
        if (payload[tableName] is not JsonObject table) throw Invalid();
        payload.Remove(tableName);
        Dictionary<string, byte[]> chunks = new(StringComparer.Ordinal);
        foreach (var (address, node) in table)
        {
            if (node is not JsonValue value || !value.TryGetValue(out string? text) || text is null) throw Invalid();
            byte[] bytes;
            try { bytes = Convert.FromBase64String(text); }
            catch (FormatException error) { throw new InvalidDataException("The archived circuit history is not valid base64.", error); }
            if (bytes.Length is < 1 or > MaximumChunkBytes || ArtifactHash.Compute(bytes).ToString() != address) throw Invalid();
            chunks.Add(address, bytes);
        }
        if (chunks.Count > MaximumChunks) throw Invalid();
        HashSet<string> used = new(StringComparer.Ordinal);
        int decodedLength = 0;
        foreach (var (owner, field, fieldMaximum) in Fields(payload, options).ToArray())
        {
            // Inline text stays as it is; it was short pure ASCII when archived.
            if (owner[field] is JsonValue) continue;
            if (owner[field] is not JsonObject reference || reference.Count != 1 || reference["chunks"] is not JsonArray addresses ||
                addresses.Count == 0) throw Invalid();
            using MemoryStream buffer = new();
            foreach (JsonNode? address in addresses)
            {
                if (address is not JsonValue key || !key.TryGetValue(out string? name) || name is null ||
                    !chunks.TryGetValue(name, out byte[]? chunk)) throw Invalid();
                used.Add(name);
                buffer.Write(chunk);
            }
            Charge((int)buffer.Length, fieldMaximum, ref decodedLength);
            try { owner[field] = StrictUtf8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length); }
            catch (DecoderFallbackException error) { throw new InvalidDataException("The archived circuit history contains invalid UTF-8.", error); }
        }
        if (used.Count != chunks.Count) throw Invalid();
    }
}

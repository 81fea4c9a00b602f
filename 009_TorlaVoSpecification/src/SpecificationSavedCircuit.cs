using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>
/// Circuit research already captured as evidence in a revision: the exported circuit record, packed
/// by SpecificationCircuitEvidenceArchive. A capture whose record cannot be read carries a Problem
/// instead of a Record.
/// </summary>
public sealed record SpecificationSavedCircuit(
    SpecificationEvidenceView Evidence,
    SpecificationCircuitRecord? Record,
    string? Problem)
{
    /// <summary>Every captured JSON source of a snapshot whose schema names a circuit capture or record.</summary>
    public static IReadOnlyList<SpecificationSavedCircuit> Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        List<SpecificationSavedCircuit> saved = [];
        foreach (var view in SpecificationEvidence.Read(snapshot)
            .Where(view => view.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            var bytes = files[view.Source.RelativePath];
            if (!IsCircuit(bytes)) continue;
            try
            {
                saved.Add(new(view, SpecificationCircuitRecord.Read(SpecificationCircuitEvidenceArchive.Expand(bytes)), null));
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException)
            {
                saved.Add(new(view, null, "The captured circuit research cannot be read: " + exception.Message));
            }
        }
        return saved.AsReadOnly();
    }

    private static bool IsCircuit(byte[] bytes) => SchemaOf(bytes) is { } schema
        && (schema == SpecificationCircuitEvidenceArchive.CurrentSchema
            || schema.StartsWith("torlavo.specification.circuit-exploration.v", StringComparison.Ordinal));

    /// <summary>The "schema" text of a captured JSON object, or null when the bytes hold none.</summary>
    internal static string? SchemaOf(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("schema", out var schema)
                && schema.ValueKind == JsonValueKind.String ? schema.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>
/// A CAD artifact evaluation already captured as evidence in a revision. A capture whose evaluation
/// cannot be read back carries no Report.
/// </summary>
public sealed record SpecificationSavedEvaluation(SpecificationEvidenceView Evidence, SpecificationArtifactEvaluation? Report)
{
    private const string SchemaPrefix = "torlavo.specification.artifact-evaluation.v";

    /// <summary>Every captured JSON source of a snapshot whose schema names an artifact evaluation.</summary>
    public static IReadOnlyList<SpecificationSavedEvaluation> Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        List<SpecificationSavedEvaluation> saved = [];
        foreach (var view in SpecificationEvidence.Read(snapshot)
            .Where(view => view.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            var bytes = files[view.Source.RelativePath];
            if (!IsEvaluation(bytes)) continue;
            SpecificationArtifactEvaluation? report;
            try
            {
                report = SpecificationArtifactEvaluation.Parse(bytes);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException)
            {
                report = null;
            }
            saved.Add(new(view, report));
        }
        return saved.AsReadOnly();
    }

    private static bool IsEvaluation(byte[] bytes) =>
        SpecificationSavedCircuit.SchemaOf(bytes)?.StartsWith(SchemaPrefix, StringComparison.Ordinal) == true;
}

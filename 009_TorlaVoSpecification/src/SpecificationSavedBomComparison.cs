namespace TorlaVo.Specification;

/// <summary>A BOM comparison already captured as evidence in a revision, checked against its BOMs.</summary>
public sealed record SpecificationSavedBomComparison(SpecificationEvidenceView Evidence, SpecificationBomComparison Comparison)
{
    /// <summary>Every captured "bom-comparison.json" of a snapshot, each read back and compared again.</summary>
    public static IReadOnlyList<SpecificationSavedBomComparison> Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        return [.. SpecificationEvidence.Read(snapshot)
            .Where(view => view.FileName == "bom-comparison.json")
            .Select(view => new SpecificationSavedBomComparison(view, SpecificationBomComparison.Read(snapshot, files[view.Source.RelativePath])))];
    }
}

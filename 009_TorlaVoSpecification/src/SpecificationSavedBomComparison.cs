namespace TorlaVo.Specification;

/// <summary>A BOM comparison already captured as evidence in a revision, checked against its BOMs.</summary>
public sealed record SpecificationSavedBomComparison(SpecificationEvidenceView Evidence, SpecificationBomComparison Comparison)
{
    /// <summary>Every captured "bom-comparison.json" of a snapshot, each read back and compared again.</summary>
    public static IReadOnlyList<SpecificationSavedBomComparison> Read(SpecificationSnapshot snapshot) =>
        ReadCaptured(snapshot, "bom-comparison.json", (view, bytes) => new SpecificationSavedBomComparison(view, SpecificationBomComparison.Read(snapshot, bytes)));

    /// <summary>Every captured evidence file of this name in a snapshot, each read back from its bytes.</summary>
    internal static IReadOnlyList<T> ReadCaptured<T>(SpecificationSnapshot snapshot, string fileName, Func<SpecificationEvidenceView, byte[], T> read)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        return [.. SpecificationEvidence.Read(snapshot)
            .Where(view => view.FileName == fileName)
            .Select(view => read(view, files[view.Source.RelativePath]))];
    }
}

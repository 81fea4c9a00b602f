using System.Text;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A literal field comparison of a captured BOM against the placed components under one captured
/// CAD root, saved as "bom-cad-comparison.json" evidence with the problems that make it incomplete.
/// </summary>
public sealed partial record SpecificationBomCadComparison(
    string Schema,
    string PackageId,
    string BomEvidenceHash,
    string CadRoot,
    int BomParts,
    int CadParts,
    IReadOnlyList<SpecificationBomChange> Changes,
    IReadOnlyList<string> Problems)
{
    private const string CurrentSchema = "torlavo.specification.bom-cad-comparison.v1";

    /// <summary>
    /// Reads a saved comparison and checks it belongs to this specification, in canonical form, and
    /// names a BOM captured in it with the part count it compared.
    /// </summary>
    public static SpecificationBomCadComparison Read(SpecificationSnapshot snapshot, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = CanonicalDesignJson.Deserialize<SpecificationBomCadComparison>(new UTF8Encoding(false, true).GetString(bytes))
            ?? throw new InvalidDataException("The BOM/CAD comparison is empty.");
        if (saved.Schema != CurrentSchema || saved.PackageId != snapshot.Root.PackageId.ToString() ||
            string.IsNullOrWhiteSpace(saved.CadRoot) || saved.Changes is null || saved.Problems is null ||
            !CanonicalDesignJson.SerializeToUtf8Bytes(saved).AsSpan().SequenceEqual(bytes) ||
            SpecificationBomComparison.Parts(snapshot, saved.BomEvidenceHash).Count != saved.BomParts)
            throw new InvalidDataException("The BOM/CAD comparison does not match its captured BOM.");
        return saved;
    }
}

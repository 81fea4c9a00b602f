/*
 * Compares two CSV BOMs that were captured as evidence in the same snapshot. Parts finds each BOM
 * by its evidence record hash and reads its rows. Compare keys both BOMs by reference and records
 * literal differences in ordinal reference order. PrepareCapture wraps the result as evidence.
 * Read validates a saved copy by running Compare again and demanding byte-identical canonical
 * JSON, and Parts is also used by the BOM/CAD comparison.
 */
using System.Text;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>One literal field difference for a reference; a missing part has a null side.</summary>
public sealed record SpecificationBomChange(string Reference, string Field, string? Earlier, string? Later);

/// <summary>
/// A field-by-field comparison of two captured BOMs by reference, saved as "bom-comparison.json"
/// evidence. Row order does not change part identity.
/// </summary>
public sealed record SpecificationBomComparison(
    string Schema,
    string PackageId,
    string EarlierEvidenceHash,
    string LaterEvidenceHash,
    int EarlierParts,
    int LaterParts,
    IReadOnlyList<SpecificationBomChange> Changes)
{
    /// <summary>
    /// FileName is the file name given to the evidence in PrepareCapture.
    /// </summary>
    private const string CurrentSchema = "torlavo.specification.bom-comparison.v1", FileName = "bom-comparison.json";

    /// <summary>Compares two captured CSV BOMs of this specification, named by their evidence record hashes.</summary>
    public static SpecificationBomComparison Compare(SpecificationSnapshot snapshot, string earlierEvidenceHash, string laterEvidenceHash)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A BOM with a repeated reference throws here from ToDictionary. Comparing a BOM with
        // itself gives no changes.
        var earlier = Parts(snapshot, earlierEvidenceHash).ToDictionary(part => part.Reference, StringComparer.Ordinal);
        var later = Parts(snapshot, laterEvidenceHash).ToDictionary(part => part.Reference, StringComparer.Ordinal);
        var changes = new List<SpecificationBomChange>();
        // Example: earlier has C1 and R1, later has R1 and R2. The result is C1 Reference C1 →
        // null, then any R1 field changes, then R2 Reference null → R2.
        foreach (string reference in earlier.Keys.Union(later.Keys).Order(StringComparer.Ordinal))
        {
            earlier.TryGetValue(reference, out var before);
            later.TryGetValue(reference, out var after);
            if (before is null || after is null)
            {
                changes.Add(new(reference, "Reference", before?.Reference, after?.Reference));
                continue;
            }
            // Line is not compared, so reordering rows alone produces no change.
            void Field(string name, string left, string right) { if (left != right) changes.Add(new(reference, name, left, right)); }
            Field("Value", before.Value, after.Value);
            Field("Footprint", before.Footprint, after.Footprint);
            Field("ManufacturerPartNumber", before.ManufacturerPartNumber, after.ManufacturerPartNumber);
            Field("Populate", before.Populate, after.Populate);
        }
        // EarlierParts and LaterParts count distinct references.
        return new(CurrentSchema, snapshot.Root.PackageId.ToString(), earlierEvidenceHash, laterEvidenceHash, earlier.Count, later.Count, changes);
    }

    /// <summary>Reads a saved comparison and checks it by comparing the two BOMs again.</summary>
    public static SpecificationBomComparison Read(SpecificationSnapshot snapshot, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = CanonicalDesignJson.Deserialize<SpecificationBomComparison>(new UTF8Encoding(false, true).GetString(bytes))
            ?? throw new InvalidDataException("The BOM comparison is empty.");
        // The saved bytes must equal a fresh comparison of the current evidence. Any non-canonical
        // formatting, a different package id, or a changed or missing BOM fails the check.
        if (saved.Schema != CurrentSchema ||
            !CanonicalDesignJson.SerializeToUtf8Bytes(Compare(snapshot, saved.EarlierEvidenceHash, saved.LaterEvidenceHash)).AsSpan().SequenceEqual(bytes))
            throw new InvalidDataException("The BOM comparison does not match its captured BOMs.");
        return saved;
    }

    /// <summary>The evidence capture of this reviewed comparison, linked to the top-level module.</summary>
    public SpecificationEvidenceInput PrepareCapture(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // With no changes, both sides hold the same references, so LaterParts equals EarlierParts.
        string statement = Changes.Count == 0
            ? $"The two BOMs list the same {LaterParts} parts with identical literal fields."
            : $"{Changes.Count} literal field difference{(Changes.Count == 1 ? "" : "s")} between {EarlierParts} and {LaterParts} parts: " +
              string.Join("; ", Changes.Take(20).Select(change => $"{change.Reference} {change.Field}: {change.Earlier ?? "absent"} → {change.Later ?? "absent"}")) +
              (Changes.Count > 20 ? $"; {Changes.Count - 20} more." : ".");
        // Each hash label is characters 7 to 14, which throws for hashes shorter than 15
        // characters.
        return new SpecificationEvidenceInput("BOM comparison", $"BOM {EarlierEvidenceHash[7..15]} → {LaterEvidenceHash[7..15]}",
            statement, "Inconclusive",
            [snapshot.Root.LogicalDesignGraph.Modules.First(module => !module.ParentModuleId.HasValue).Id.ToString()],
            FileName, CanonicalDesignJson.SerializeToUtf8Bytes(this), new CanonicalInstant(DateTimeOffset.UtcNow));
    }

    /// <summary>The parts of a captured CSV BOM named by its evidence record hash.</summary>
    internal static IReadOnlyList<SpecificationBomPart> Parts(SpecificationSnapshot snapshot, string evidenceHash)
    {
        // The hash must match as an exact string and the file must end in .csv, in any case.
        // SingleOrDefault throws if two evidence views match.
        var source = SpecificationEvidence.Read(snapshot).SingleOrDefault(view => view.Record.EvidenceRecordHash?.ToString() == evidenceHash &&
            Path.GetExtension(view.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Choose a BOM captured in this specification.");
        // The indexer throws if the evidence's source path is absent from the exported files.
        return SpecificationBomCsv.Read(snapshot.ExportFiles()[source.Source.RelativePath]);
    }
}

/*
 * Builds a literal comparison between a captured CSV BOM and the placed components under one CAD
 * root. Compare gets the BOM rows through SpecificationBomComparison.Parts and the CAD records
 * from the imported document, then folds the CAD records into one part per reference. It emits one
 * change for each differing field, or one change when a reference is on only one side. Disagreeing
 * or faulty records become problem strings. PrepareCapture turns a finished comparison into an
 * evidence input: a summary statement with at most twenty changes, plus the record's canonical
 * JSON.
 */
using System.Globalization;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial record SpecificationBomCadComparison
{
    /// <summary>
    /// SpecificationSavedBomCadComparison.Read spells this name out literally rather than using the
    /// constant, so the two strings must stay equal.
    /// </summary>
    private const string FileName = "bom-cad-comparison.json";

    /// <summary>
    /// Compares a captured CSV BOM with the placed components under one captured CAD root, field by
    /// field by reference. Units of one symbol are one part; components excluded from the BOM are
    /// left out; conflicting units and unreadable records are problems.
    /// </summary>
    public static SpecificationBomCadComparison Compare(SpecificationSnapshot snapshot, string bomEvidenceHash, string cadRoot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ToDictionary throws on a repeated key, so a BOM that lists one reference on two rows
        // fails here rather than being compared.
        var bom = SpecificationBomComparison.Parts(snapshot, bomEvidenceHash).ToDictionary(part => part.Reference, StringComparer.Ordinal);
        // Read returns null when the revision has no CAD observations artifact; that case becomes
        // this message.
        var document = SpecificationCadDocument.Read(snapshot) ?? throw new InvalidDataException("Import the CAD sources before comparing them with a BOM.");
        var (records, hierarchyProblems) = SpecificationBomCadInventory.Read(document, snapshot.ExportFiles(), cadRoot);
        var problems = new List<string>(hierarchyProblems);
        var cad = new Dictionary<string, SpecificationBomCadPart>(StringComparer.Ordinal);
        // Only records whose InBom is exactly "no" are dropped; an empty or any other value
        // counts. Grouping is ordinal, so "R1" and "r1" stay separate references.
        foreach (var group in records.Where(record => record.InBom != "no").GroupBy(record => record.Reference, StringComparer.Ordinal))
        {
            // The first record stands for the whole reference. Its locator prefixes every problem
            // of the group, so problems from a second unit of U1 at b.kicad_sch:40 still read "U1
            // (a.kicad_sch:10): …".
            var first = group.First();
            problems.AddRange(group.SelectMany(record => record.Problems).Distinct(StringComparer.Ordinal)
                .Select(problem => $"{first.Reference} ({first.Locator}): {problem}"));
            // Only the four fields also compared against the BOM are checked here; a different
            // LibraryId or Unit across a reference's records is not reported.
            if (group.Any(record => record.Value != first.Value || record.Footprint != first.Footprint ||
                    record.ManufacturerPartNumber != first.ManufacturerPartNumber || record.Populate != first.Populate))
                problems.Add($"{first.Reference}: its records disagree on the compared fields.");
            // The first record is still compared against the BOM when its records disagree; the
            // problem added above is what marks the result incomplete.
            cad[group.Key] = first;
        }
        var changes = new List<SpecificationBomChange>();
        // Ordinal ordering of the merged keys fixes the order of changes, so the same inputs
        // always serialise to the same canonical bytes.
        foreach (var reference in bom.Keys.Union(cad.Keys).Order(StringComparer.Ordinal))
        {
            bom.TryGetValue(reference, out var listed);
            cad.TryGetValue(reference, out var placed);
            // A reference on one side only yields a single "Reference" change with null on the
            // missing side, and its fields are not compared.
            if (listed is null || placed is null)
            {
                changes.Add(new(reference, "Reference", listed?.Reference, placed?.Reference));
                continue;
            }
            // Equality is ordinal, so "10k" against "10K" is a difference.
            void Field(string name, string left, string right) { if (left != right) changes.Add(new(reference, name, left, right)); }
            Field("Value", listed.Value, placed.Value);
            Field("Footprint", listed.Footprint, placed.Footprint);
            Field("ManufacturerPartNumber", listed.ManufacturerPartNumber, placed.ManufacturerPartNumber);
            Field("Populate", listed.Populate, placed.Populate);
        }
        // BomParts and CadParts count distinct references. Problems are deduplicated again because
        // hierarchy problems and group problems can repeat each other.
        return new(CurrentSchema, snapshot.Root.PackageId.ToString(), bomEvidenceHash, cadRoot, bom.Count, cad.Count, changes,
            problems.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>The evidence capture of this reviewed comparison, linked to the top-level module.</summary>
    public SpecificationEvidenceInput PrepareCapture(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Counts are formatted with the invariant culture. With 23 changes, the first 20 are
        // listed and the statement ends "; 3 more.".
        var statement = (Changes.Count == 0
            ? string.Create(CultureInfo.InvariantCulture, $"The BOM's {BomParts} parts agree with the {CadParts} placed parts under {CadRoot} in every literal compared field.")
            : string.Create(CultureInfo.InvariantCulture, $"{Changes.Count} literal field difference{(Changes.Count == 1 ? "" : "s")} between {BomParts} BOM parts and {CadParts} placed parts under {CadRoot}: ") +
              string.Join("; ", Changes.Take(20).Select(change => $"{change.Reference} {change.Field}: {change.Earlier ?? "absent"} → {change.Later ?? "absent"}")) +
              (Changes.Count > 20 ? $"; {Changes.Count - 20} more." : ".")) +
            (Problems.Count == 0 ? "" : string.Create(CultureInfo.InvariantCulture, $" {Problems.Count} problems make the comparison incomplete."));
        // The label slices characters 7 to 14 of the hash, which throws if the hash is shorter
        // than 15 characters. First throws if no module lacks a parent. The timestamp is the
        // current UTC time, so two captures differ.
        return new SpecificationEvidenceInput("BOM/CAD comparison", $"BOM {BomEvidenceHash[7..15]} → {CadRoot}",
            statement, "Inconclusive",
            [snapshot.Root.LogicalDesignGraph.Modules.First(module => !module.ParentModuleId.HasValue).Id.ToString()],
            FileName, CanonicalDesignJson.SerializeToUtf8Bytes(this), new CanonicalInstant(DateTimeOffset.UtcNow));
    }
}

/// <summary>One placed component record as written under a CAD root, with what needs review in it.</summary>
public sealed record SpecificationBomCadPart(
    string Reference,
    string Value,
    string Footprint,
    string ManufacturerPartNumber,
    string LibraryId,
    string Populate,
    string InBom,
    string Unit,
    string SourceName,
    string ObservationKey,
    string InstancePath,
    int Line,
    TorlaVo.Core.Design.Artifacts.ArtifactHash SpanHash,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Source name and line, used to prefix problems in Compare.
    /// </summary>
    public string Locator => $"{SourceName}:{Line.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>A BOM/CAD comparison already captured as evidence in a revision.</summary>
public sealed record SpecificationSavedBomCadComparison(SpecificationEvidenceView Evidence, SpecificationBomCadComparison Comparison)
{
    /// <summary>Every captured "bom-cad-comparison.json" of a snapshot, each read back and checked.</summary>
    public static IReadOnlyList<SpecificationSavedBomCadComparison> Read(SpecificationSnapshot snapshot) =>
        SpecificationSavedBomComparison.ReadCaptured(snapshot, "bom-cad-comparison.json",
            (view, bytes) => new SpecificationSavedBomCadComparison(view, SpecificationBomCadComparison.Read(snapshot, bytes)));
}

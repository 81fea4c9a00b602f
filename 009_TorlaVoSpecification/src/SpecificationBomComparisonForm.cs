/*
 * Lets a user pick two captured CSV bill-of-materials evidence records from a snapshot, build a
 * comparison preview of them, mark it reviewed, and turn it into evidence input. Changing either
 * choice clears the preview and the review flag through Invalidate. The required order is
 * therefore choose Earlier and Later, call Compare, set Reviewed, then call PrepareEvidence.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationBomComparisonForm(SpecificationSnapshot snapshot) : SpecificationViewForm
{
    private SpecificationBomSourceChoice? _earlier, _later;
    private bool _reviewed;

    public string Format { get; } = "UTF-8, comma-separated CSV. Required headers: Reference,Value,Footprint. Optional: ManufacturerPartNumber,Populate. One reference per row; Populate is yes, no or unknown. Up to 1,000 parts and 1 MiB per BOM. Other columns and grouped references need an explicit export to this format.";
    public string Template { get; } = "Reference,Value,Footprint,ManufacturerPartNumber,Populate\nR1,10k,Resistor_SMD:R_0603_1608Metric,,yes\nU1,Controller,Package_QFP:LQFP-48_7x7mm_P0.5mm,,unknown\n";
    public string Limits { get; } = "Compares literal reference, value, footprint, manufacturer part number and population fields. Source row order does not change part identity. A BOM cannot establish connectivity, part suitability, firmware behavior, mechanical fit or compliance. Review changed parts against the affected requirements and CAD separately.";

    public SpecificationSnapshot Snapshot { get; } = snapshot;
    /// <summary>
    /// Only evidence whose file name ends in .csv, in any letter case, is offered. Each choice keys
    /// on the full evidence record hash string, and its label shows characters 7 to 14 of that
    /// string.
    /// </summary>
    public IReadOnlyList<SpecificationBomSourceChoice> Sources { get; } = SpecificationEvidence.Read(snapshot).Where(source => Path.GetExtension(source.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)).Select(source => new SpecificationBomSourceChoice(source.Record.EvidenceRecordHash!.Value.ToString(), $"{source.Title} · {source.FileName} · revision {source.Record.PackageRevision} · {source.Record.EvidenceRecordHash!.Value.ToString()[7..15]}")).ToArray();
    public IReadOnlyList<SpecificationSavedBomComparison> Saved { get; } = SpecificationSavedBomComparison.Read(snapshot);
    /// <summary>
    /// Two sources are the minimum, because CanCompare rejects picking the same choice for both
    /// sides.
    /// </summary>
    public bool HasSources => Sources.Count >= 2;
    public bool HasChanges => Earlier is not null || Later is not null;

    /// <summary>
    /// A value that is unchanged or not one of Sources is ignored silently. An accepted value
    /// discards any preview and review made for the old pair.
    /// </summary>
    public SpecificationBomSourceChoice? Earlier { get => _earlier; set { if (value == _earlier || value is not null && !Sources.Contains(value)) return; _earlier = value; Invalidate(); } }
    public SpecificationBomSourceChoice? Later
    {
        get => _later;
        set { if (value == _later || value is not null && !Sources.Contains(value)) return; _later = value; Invalidate(); }
    }
    public SpecificationBomComparison? Preview { get; private set; }
    public bool HasPreview => Preview is not null;
    public bool CanCompare => Earlier is not null && Later is not null && Earlier != Later;
    /// <summary>
    /// Setting true without a preview leaves the flag false, so CanUse can only become true after a
    /// successful Compare.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { _reviewed = value && HasPreview; Changed(string.Empty); } }
    public bool CanUse => HasPreview && Reviewed;
    public void Compare()
    {
        // Clearing first means a failed compare, including the throw below or one from
        // SpecificationBomComparison.Compare, leaves no stale preview from an earlier pair.
        Invalidate();
        if (!CanCompare) throw new InvalidOperationException("Choose two captured BOMs to compare.");
        Preview = SpecificationBomComparison.Compare(Snapshot, Earlier!.Hash, Later!.Hash);
        Changed(string.Empty);
    }
    public SpecificationEvidenceInput PrepareEvidence()
    {
        // Besides the review, the preview's two hashes must still match the current Earlier and
        // Later, so evidence is only prepared for the exact pair that was reviewed.
        if (!CanUse || Preview!.EarlierEvidenceHash != Earlier?.Hash || Preview.LaterEvidenceHash != Later?.Hash) throw new InvalidOperationException("Review this exact BOM comparison before using it as evidence.");
        return Preview.PrepareCapture(Snapshot);
    }
    private void Invalidate() { Preview = null; _reviewed = false; Changed(string.Empty); }
}

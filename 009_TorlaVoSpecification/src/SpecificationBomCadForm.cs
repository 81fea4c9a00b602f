/*
 * Lets a user pick one captured CSV BOM source and one captured CAD source name from a snapshot,
 * compare them, mark the result reviewed and turn it into an evidence proposal. Any real change of
 * selection goes through Invalidate, which drops the preview and the review flag. The required
 * order is: set Bom and CadRoot, call Compare, set Reviewed to true, then call PrepareEvidence.
 */
using System.IO;

namespace TorlaVo.Specification;

/// <summary>Selects already captured BOM and CAD evidence; imports nothing from either source.</summary>
public sealed class SpecificationBomCadForm : SpecificationViewForm
{
    private SpecificationBomSourceChoice? _bom;
    private string? _cadRoot;
    private bool _reviewed;

    public SpecificationBomCadForm(SpecificationSnapshot snapshot)
    {
        Limits = "Compares literal references, values, footprint names, explicit ManufacturerPartNumber and population fields. Unknown fields and ambiguous sheet references need review. Missing supplied sheets make the comparison incomplete. Field agreement does not establish connectivity, part suitability, physical fit, firmware behavior or approval.";
        Snapshot = snapshot;
        // Only evidence whose file extension is .csv, matched case-insensitively (so "parts.CSV"
        // counts), becomes a BOM choice, keyed by its evidence record hash as a string.
        Sources = SpecificationEvidence.Read(snapshot).Where(static source => Path.GetExtension(source.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)).Select(static source => new SpecificationBomSourceChoice(source.Record.EvidenceRecordHash.Value.ToString(), source.Title + " · " + source.FileName)).ToArray();
        // When the CAD document read returns null, this list is empty, so CadRoot can then only
        // stay null.
        CadRoots = SpecificationCadDocument.Read(snapshot)?.Sources.Select(static source => source.Name).ToArray() ?? [];
        Saved = SpecificationSavedBomCadComparison.Read(snapshot);
    }
    public SpecificationSnapshot Snapshot { get; }
    public IReadOnlyList<SpecificationBomSourceChoice> Sources { get; }
    public IReadOnlyList<string> CadRoots { get; }
    public IReadOnlyList<SpecificationSavedBomCadComparison> Saved { get; }

    public SpecificationBomSourceChoice? Bom
    {
        get => _bom;
        // A value outside Sources is ignored silently rather than rejected, and a real change
        // clears any preview.
        set { if (value != _bom && (value is null || Sources.Contains(value))) { _bom = value; Invalidate(); } }
    }
    public string? CadRoot
    {
        get => _cadRoot;
        // Follows the same rule as Bom, but source names are matched ordinally, so case matters.
        set { if (value != _cadRoot && (value is null || CadRoots.Contains(value, StringComparer.Ordinal))) { _cadRoot = value; Invalidate(); } }
    }
    public bool HasChanges => Bom is not null || CadRoot is not null;
    public bool CanCompare => Bom is not null && CadRoot is not null;
    public SpecificationBomCadComparison? Preview { get; private set; }
    public bool HasPreview => Preview is not null;
    /// <summary>
    /// Setting true while there is no preview stores false, so a review cannot come before Compare.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { _reviewed = value && HasPreview; Changed(string.Empty); } }
    public bool CanUse => Reviewed && HasPreview;
    public string Limits { get; }

    public void Compare()
    {
        // Clearing first means a comparison that throws leaves no earlier preview behind.
        Invalidate();
        if (!CanCompare) throw new InvalidOperationException("Choose a captured BOM and a captured CAD root.");
        Preview = SpecificationBomCadComparison.Compare(Snapshot, Bom!.Hash, CadRoot!);
        Changed(string.Empty);
    }

    /// <summary>Returns one auditable evidence proposal for the committed comparison.</summary>
    public SpecificationEvidenceInput PrepareEvidence()
    {
        // Checks that the preview was built from the currently selected hash and root.
        if (!CanUse || Preview!.BomEvidenceHash != Bom?.Hash || Preview.CadRoot != CadRoot) throw new InvalidOperationException("Review this exact BOM/CAD comparison before preparing evidence.");
        return Preview.PrepareCapture(Snapshot);
    }

    private void Invalidate()
    {
        Preview = null;
        // Writes the field directly, so the review flag is reset without going through the
        // Reviewed setter.
        _reviewed = false;
        Changed(string.Empty);
    }
}

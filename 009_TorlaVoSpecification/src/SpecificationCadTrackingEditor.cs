/*
 * Edits which project path each CAD source is bound to, plus a branch, seeded from a snapshot's
 * saved tracking and CAD document. Branch and row edits report HasChanges, which compares a
 * canonical serialization with the one taken at construction. Build turns the bound rows into a
 * validated record.
 */
using System.ComponentModel;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed class SpecificationCadTrackingEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly string _original;
    private readonly string _version;
    private string _branch;

    public SpecificationCadTrackingEditor(SpecificationSnapshot snapshot)
    {
        _snapshot = snapshot;
        var saved = SpecificationCadTracking.Read(snapshot) ?? SpecificationCadTracking.Create();
        _version = saved.SchemaVersion;
        _branch = saved.Branch;
        var document = SpecificationCadDocument.Read(snapshot);
        // Document sources come first, then saved sources absent from the document; e.g. sources
        // A,B with bindings for B and C give rows A (empty path), B and C with saved paths.
        Rows = (document?.Sources.Select(source => source.Name) ?? [])
            .Concat(saved.Bindings.Select(binding => binding.SourceName))
            .Distinct(StringComparer.Ordinal)
            .Select(source => new SpecificationCadTrackingRow(source, saved.Bindings.FirstOrDefault(binding => binding.SourceName == source)?.ProjectPath ?? ""))
            .ToArray();

        foreach (var row in Rows)
        {
            row.PropertyChanged += OnRowChanged;
        }

        // The baseline is taken after the rows exist, so HasChanges starts false.
        _original = Form();
    }

    public string Branch
    {
        get => _branch;

        set
        {
            Set(ref _branch, value);
            Changed(nameof(HasChanges));
        }
    }

    public IReadOnlyList<SpecificationCadTrackingRow> Rows { get; }

    public bool HasSources => Rows.Count > 0;

    public bool HasChanges => _original != Form();

    private string Form() => CanonicalDesignJson.Serialize(
        new
        {
            Branch,
            Bindings = Rows.Select(row => new
            {
                Source = row.SourceName,
                ProjectPath = row.ProjectPath
            })
        });

    public SpecificationCadTracking Build()
    {
        // Blank paths drop out, and sorting makes the result independent of row order.
        var rows = Rows
            .Where(row => !string.IsNullOrWhiteSpace(row.ProjectPath))
            .Select(row => new SpecificationCadSourceBinding(row.SourceName, row.ProjectPath.Trim()))
            .OrderBy(row => row.SourceName, StringComparer.Ordinal)
            .ToArray();
        // The version stays v2 once saved as v2; otherwise a blank branch with any bound row
        // selects v2, e.g. branch "  " plus one path gives v2.
        var version = _version == "v2" || (string.IsNullOrWhiteSpace(Branch) && rows.Length != 0) ? "v2" : "v1";
        var cad = new SpecificationCadTracking("torlavo.specification.cad-tracking", version, Branch.Trim(), rows);
        cad.ValidateEdit(_snapshot);
        return cad;
    }

    private void OnRowChanged(object sender, PropertyChangedEventArgs e)
    {
        Changed(nameof(HasChanges));
    }
}

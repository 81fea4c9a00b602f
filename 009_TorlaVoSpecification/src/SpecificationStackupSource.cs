using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>A retained file that a physical stack or one of its rows may cite.</summary>
public sealed record SpecificationStackupSource(ArtifactRef Source, string Title, string Description)
{
    /// <summary>
    /// The sources a stack may cite in a snapshot: captured evidence sources, imported CAD files and
    /// any source the saved stack already cites, each once, ordered by path.
    /// </summary>
    public static IReadOnlyList<SpecificationStackupSource> Read(SpecificationSnapshot snapshot, SpecificationPhysicalStackup? saved)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var sources = new List<SpecificationStackupSource>();
        void Add(ArtifactRef source, string title, string description)
        {
            if (!sources.Any(value => SpecificationMeasurement.SameSource(value.Source, source)))
                sources.Add(new(source, title, description));
        }
        foreach (var evidence in SpecificationEvidence.Read(snapshot))
            Add(evidence.Source, evidence.Title, evidence.Locator + " · " + evidence.Statement);
        foreach (var cad in SpecificationCadDocument.Read(snapshot)?.Sources ?? [])
            Add(cad.Artifact, cad.Name, "Imported CAD file · " + cad.Artifact.ContentHash);
        foreach (var cited in saved?.AllSources ?? [])
            Add(cited, Path.GetFileName(cited.RelativePath), "Cited by the saved stack · " + cited.ContentHash);
        return [.. sources.OrderBy(source => source.Source.RelativePath, StringComparer.Ordinal)];
    }
}

/// <summary>Whether one available source is cited by the stack or row being edited.</summary>
public sealed class SpecificationStackupCitationEditor : SpecificationViewForm
{
    private readonly SpecificationStackupSource _source;
    private readonly Action _changed;
    private bool _selected;

    public SpecificationStackupCitationEditor(SpecificationStackupSource source, bool selected, Action changed)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _selected = selected;
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
    }

    public ArtifactRef Source => _source.Source;
    public string Title => _source.Title;
    public string Description => _source.Description;

    /// <summary>An unchanged value raises nothing; a change tells the owner.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            Set(ref _selected, value);
            _changed();
        }
    }
}

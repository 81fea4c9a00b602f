/*
 * Holds per-artifact inspection results and indexes them by artifact reference for lookup during a
 * legacy workflow import. Each inspection needs a non-blank reference. The context rejects
 * duplicate references and returns null for any artifact it was not given.
 */
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Design.Adapters.LegacyWorkflow;

/// <summary>Adapter-level snapshot of an importer-owned artifact.</summary>
public sealed class LegacyArtifactInspection
{
    public LegacyArtifactInspection(string artifactReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactReference);
        ArtifactReference = artifactReference;
    }

    public string ArtifactReference { get; }
    /// <summary>
    /// Defaults to true, so an inspection built with only a reference reports itself readable while
    /// every extractable flag stays false.
    /// </summary>
    public bool IsReadable { get; init; } = true;
    public bool ArchitectureExtractable { get; init; }
    public bool AssetsExtractable { get; init; }
    public bool BoardSetupExtractable { get; init; }
    public bool PlacementExtractable { get; init; }

    public bool ContainsRoutingGeometry { get; init; }

    public string? RouterResultReference { get; init; }

    public string? ManualImportRouterProvenance { get; init; }

    public string? Sha256 { get; init; }
}

/// <summary>Optional import context. When no inspection is supplied for an artifact, lookup yields null.</summary>
public sealed class LegacyWorkflowImportContext
{
    private readonly IReadOnlyDictionary<string, LegacyArtifactInspection> _inspections;

    public LegacyWorkflowImportContext(string sourceReference = "legacy-design-spec.json", IEnumerable<LegacyArtifactInspection>? artifactInspections = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceReference);
        SourceReference = sourceReference;
        var items = (artifactInspections ?? []).ToArray();
        // Duplicates are checked before the dictionary is built, so the caller gets this message
        // naming artifactInspections. Under ordinal comparison, references that differ only in
        // case count as distinct.
        if (items.Select(value => value.ArtifactReference).Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw new ArgumentException("Legacy artifact inspection references must be unique.", nameof(artifactInspections));
        _inspections = items.ToDictionary(value => value.ArtifactReference, StringComparer.Ordinal);
    }

    public string SourceReference { get; }
    public LegacyArtifactInspection? FindInspection(string artifactReference) => _inspections.GetValueOrDefault(artifactReference);
}

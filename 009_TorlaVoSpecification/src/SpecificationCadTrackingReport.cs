using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One CAD source as checked against its tracked file: the bound project path, the retained and
/// captured hashes, and its status ("Unchanged", "Changed", "Missing", "Not mapped" or
/// "Not retained").
/// </summary>
public sealed record SpecificationCadTrackingSource(
    string SourceName,
    string? ProjectPath,
    ArtifactHash? RetainedHash,
    ArtifactHash? CapturedHash,
    string Status);

/// <summary>
/// The check of tracked CAD sources at one branch commit against the sources a revision retains,
/// bound to that revision and to its tracking document so a later preview cannot use another.
/// </summary>
public sealed record SpecificationCadTrackingReport(
    DesignRevisionHash RevisionHash,
    ArtifactHash TrackingHash,
    string Branch,
    string BranchCommit,
    IReadOnlyList<SpecificationCadTrackingSource> Sources)
{
    /// <summary>Review needs retained sources, and every mapped one found at the branch commit.</summary>
    public bool CanReview =>
        Sources.Any(source => source.RetainedHash is not null) && Sources.All(source => source.Status != "Missing");

    /// <summary>
    /// Compares each retained source with the file captured for it (by source name); bindings to
    /// sources the revision no longer retains are listed after them.
    /// </summary>
    public static SpecificationCadTrackingReport Create(
        SpecificationSnapshot snapshot,
        SpecificationCadTracking tracking,
        string branchCommit,
        IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(tracking);
        ArgumentNullException.ThrowIfNull(files);
        var retained = SpecificationCadDocument.Read(snapshot)?.Sources ?? [];
        var rows = new List<SpecificationCadTrackingSource>();
        foreach (var source in retained.OrderBy(source => source.Name, StringComparer.Ordinal))
        {
            var binding = tracking.Bindings.FirstOrDefault(binding => binding.SourceName == source.Name);
            ArtifactHash? captured = binding is not null && files.TryGetValue(source.Name, out var bytes) ? ArtifactHash.Compute(bytes) : null;
            var status = binding is null ? "Not mapped"
                : captured is null ? "Missing"
                : captured == source.Artifact.ContentHash ? "Unchanged" : "Changed";
            rows.Add(new(source.Name, binding?.ProjectPath, source.Artifact.ContentHash, captured, status));
        }
        rows.AddRange(tracking.Bindings
            .Where(binding => retained.All(source => source.Name != binding.SourceName))
            .OrderBy(binding => binding.SourceName, StringComparer.Ordinal)
            .Select(binding => new SpecificationCadTrackingSource(binding.SourceName, binding.ProjectPath, null,
                files.TryGetValue(binding.SourceName, out var bytes) ? ArtifactHash.Compute(bytes) : null, "Not retained")));
        return new(snapshot.RevisionHash, CanonicalDesignJson.ComputeHash(tracking), tracking.Branch, branchCommit, rows);
    }

    /// <summary>Refuses a report checked against another revision or another tracking document.</summary>
    public void ValidateContext(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var tracking = SpecificationCadTracking.Read(snapshot);
        if (snapshot.RevisionHash != RevisionHash || tracking is null || CanonicalDesignJson.ComputeHash(tracking) != TrackingHash)
            throw new InvalidOperationException("The specification or its CAD source mapping changed. Check the CAD sources again.");
    }

    /// <summary>
    /// Checks the assembled preview files: one per retained source, each with the bytes this report
    /// captured for it, or the retained bytes where nothing was captured.
    /// </summary>
    public void ValidatePreview(SpecificationSnapshot snapshot, IReadOnlyList<SpecificationCadFile> sources)
    {
        ValidateContext(snapshot);
        ArgumentNullException.ThrowIfNull(sources);
        var expected = Sources.Where(source => source.RetainedHash is not null).ToArray();
        if (sources.Count != expected.Length || sources.Any(file => file is null ||
                expected.SingleOrDefault(source => source.SourceName == file.Name) is not { } row ||
                ArtifactHash.Compute(file.Content) != (row.CapturedHash ?? row.RetainedHash)))
            throw new InvalidOperationException("A CAD source changed after it was checked. Check the CAD sources again.");
    }
}

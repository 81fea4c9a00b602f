using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>One file of a production package, relative to the package directory, with its hash and size.</summary>
public sealed record SpecificationProductionFile(string Path, ArtifactHash ContentHash, long Size);

/// <summary>
/// The retained inventory of a run's production package: the workflow and frozen run input it
/// belongs to, the package directory relative to the project, its census and its files.
/// </summary>
public sealed record SpecificationProductionPackageIndex(
    string Schema,
    string WorkflowId,
    ArtifactHash RunInputHash,
    string DirectoryPath,
    SpecificationProductionFile Census,
    IReadOnlyList<SpecificationProductionFile> Files)
{
    public void Validate()
    {
        if (Schema != "torlavo.specification.production-index.v1" || string.IsNullOrWhiteSpace(WorkflowId) ||
            !RunInputHash.IsKnown || Census is null || Files is null)
            throw new InvalidDataException("Unsupported production package inventory.");
        ArtifactRef.ValidatePortableRelativePath(DirectoryPath);
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Files.Prepend(Census))
        {
            if (file?.Path is null || ArtifactRef.ValidatePortableRelativePath(file.Path) != file.Path ||
                !file.ContentHash.IsKnown || file.Size < 0 || !paths.Add(file.Path))
                throw new InvalidDataException("The production package inventory lists an invalid or repeated file.");
        }
    }
}

using LibGit2Sharp;
using TorlaVo.Specification;

namespace TorlaVo.Git.Internal;

/// <summary>
/// A private temporary bare repository in which an incoming transfer is indexed and checked
/// before any of it reaches the project repository. Disposing deletes it.
/// </summary>
internal sealed class TransferStage : IDisposable
{
    public TransferStage()
    {
        Path = Directory.CreateTempSubdirectory("torlavo-spec-transfer-").FullName;
        Repository.Init(Path, isBare: true);
    }

    public string Path { get; }

    public TransferGraph Graph { get; set; } = new();

    public SpecificationBaselineIdentity[] Baselines { get; set; } = [];

    public void Dispose()
    {
        if (!Directory.Exists(Path)) return;
        // Git writes pack and index files read-only, which Directory.Delete refuses on Windows.
        foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Path, recursive: true);
    }
}

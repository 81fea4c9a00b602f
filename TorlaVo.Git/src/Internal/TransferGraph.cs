using TorlaVo.Specification.Transport;

namespace TorlaVo.Git.Internal;

/// <summary>
/// The complete object graph reachable from a transfer's refs: every object id, the commits,
/// the file inventory and the summed size of the distinct blobs.
/// </summary>
internal sealed class TransferGraph
{
    public HashSet<string> Objects { get; } = new(StringComparer.Ordinal);

    public HashSet<string> Commits { get; } = new(StringComparer.Ordinal);

    public List<SpecificationGitTransferFile> Files { get; } = [];

    public long FileBytes { get; set; }
}

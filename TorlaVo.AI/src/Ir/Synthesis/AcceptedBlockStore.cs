using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Persistence;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Content-addressed persistence for accepted authored <see cref="BlockSpec"/>s: a block
/// accepted once for a signature reloads thereafter with no model call. Files live in the
/// project workspace's accepted-blocks directory as <c>&lt;signature&gt;.block.json</c>.
/// </summary>
public static class AcceptedBlockStore
{
    /// <summary>
    /// Overwrites any block already stored under the same signature, so the latest accepted spec
    /// wins.
    /// </summary>
    public static Task SaveAsync(
        string projectDir, BlockSpec spec, string signature, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);
        var path = SignaturePath(projectDir, signature);
        return BlockSpecSerializer.WriteAsync(spec, path, ct);
    }

    /// <summary>
    /// Yields null rather than throwing when nothing has been accepted for the signature yet.
    /// </summary>
    public static Task<BlockSpec?> TryLoadAsync(
        string projectDir, string signature, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);
        return BlockSpecSerializer.TryReadAsync(SignaturePath(projectDir, signature), ct);
    }

    /// <summary>
    /// The signature becomes the file name unchanged, so one signature always maps to one file and
    /// a second save overwrites the first.
    /// </summary>
    private static string SignaturePath(string projectDir, string signature) =>
        Path.Combine(new ProjectWorkspace(projectDir).AcceptedBlocksDir, signature + ".block.json");
}

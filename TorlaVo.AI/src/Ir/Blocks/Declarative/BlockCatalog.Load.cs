using TorlaVo.AI.Persistence;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

public sealed partial class BlockCatalog
{
    /// <summary>
    /// Loads the catalog of a project: the built-in blocks plus every accepted declarative block
    /// (<c>*.block.json</c>) in the project workspace. A null or empty project gives the built-in
    /// blocks only.
    /// </summary>
    public static async Task<BlockCatalog> LoadAsync(string? projectDir, CancellationToken ct = default)
    {
        var catalog = new BlockCatalog();
        if (string.IsNullOrWhiteSpace(projectDir))
            return catalog;
        string dir = new ProjectWorkspace(projectDir).AcceptedBlocksDir;
        if (!Directory.Exists(dir))
            return catalog;
        foreach (string path in Directory.EnumerateFiles(dir, "*.block.json").Order(StringComparer.Ordinal))
        {
            if (await BlockSpecSerializer.TryReadAsync(path, ct).ConfigureAwait(false) is { } spec)
                catalog.Add(spec);
        }
        return catalog;
    }
}

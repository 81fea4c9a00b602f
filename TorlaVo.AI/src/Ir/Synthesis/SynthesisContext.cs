using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// What synthesis resolves blocks with: the block-authoring hook (its catalog first, then an
/// authored block) and the deterministic part resolver that is the last rung of the ladder; plus
/// the source symbol ids a workflow bound (base part name to library id), when it bound any.
/// </summary>
public sealed record SynthesisContext(BlockAuthoringHook Hook, IDeterministicPartResolver Fallback)
{
    /// <summary>Gets the bound source symbol library ids, keyed by base part name.</summary>
    public IReadOnlyDictionary<string, string>? SourceSymbolLibIds { get; init; }

    /// <summary>
    /// A context that builds from the catalog only: no authoring when <paramref name="hook"/> is
    /// null (the built-in catalog is used), and a fallback that resolves parts from
    /// <paramref name="library"/> when one is given, otherwise none.
    /// </summary>
    public static SynthesisContext CatalogOnly(
        BlockAuthoringHook? hook, LibraryService? library = null, string projectDir = "") =>
        new(
            hook ?? new BlockAuthoringHook { Catalog = new BlockCatalog() },
            library is null ? NoPartResolver.Instance : new StockCatalogPartResolver(library, projectDir: projectDir));

    private sealed class NoPartResolver : IDeterministicPartResolver
    {
        public static readonly NoPartResolver Instance = new();

        public Task<IReadOnlyList<DesignPart>> ResolveAsync(SynthesisBlockRequest request, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<DesignPart>>([]);
    }
}

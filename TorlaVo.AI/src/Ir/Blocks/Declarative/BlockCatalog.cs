using System.Diagnostics.CodeAnalysis;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// The blocks a design may be built from, by id: the built-in <see cref="CircuitBlockLibrary"/>
/// blocks, then the project's declarative blocks (a declarative block replaces a built-in one of
/// the same id), then blocks authored and gated in this session.
/// </summary>
public sealed partial class BlockCatalog
{
    private readonly Dictionary<string, ICircuitBlock> _blocks = new(StringComparer.Ordinal);

    /// <summary>Creates a catalog holding the built-in blocks only.</summary>
    public BlockCatalog()
    {
        foreach (var (id, block) in CircuitBlockLibrary.All)
            _blocks[id] = block;
    }

    /// <summary>Gets the ids of every block in the catalog.</summary>
    public IReadOnlyCollection<string> Ids => _blocks.Keys;

    /// <summary>Finds a block by id.</summary>
    public bool TryGet(string id, [NotNullWhen(true)] out ICircuitBlock? block) =>
        _blocks.TryGetValue(id, out block);

    /// <summary>Adds (or replaces) a declarative block from <paramref name="spec"/>.</summary>
    public void Add(BlockSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        _blocks[spec.Id] = new DeclarativeCircuitBlock(spec);
    }

    /// <summary>Adds a block that passed the gate in this session, before it is reloaded from disk.</summary>
    public void AddPending(BlockSpec spec) => Add(spec);
}

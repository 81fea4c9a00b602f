namespace TorlaVo.AI.Specialists;

/// <summary>
/// The set of specialist definitions a process has registered, keyed
/// case-sensitively by their unique <see cref="SpecialistDefinition.Id"/>.
/// </summary>
public sealed class SpecialistCatalog
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive: "a" and "A" are separate specialists.
    /// </summary>
    private readonly Dictionary<string, SpecialistDefinition> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// This list keeps registration order, which the dictionary does not guarantee.
    /// </summary>
    private readonly List<SpecialistDefinition> _ordered = [];

    /// <summary>All registered definitions, in registration order.</summary>
    public IReadOnlyList<SpecialistDefinition> All => _ordered.AsReadOnly();

    /// <summary>Registers a definition, failing rather than silently overwriting a duplicate id.</summary>
    public SpecialistDefinition Register(SpecialistDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Whitespace-only ids are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(definition.Id))
        {
            throw new ArgumentException("Specialist definition id must be non-empty.", nameof(definition));
        }
        // The duplicate check comes before both adds, so a rejected definition leaves the
        // dictionary and the list unchanged.
        if (_byId.ContainsKey(definition.Id))
        {
            throw new InvalidOperationException($"A specialist with id '{definition.Id}' is already registered.");
        }
        _byId.Add(definition.Id, definition);
        _ordered.Add(definition);
        return definition;
    }

    public SpecialistDefinition Get(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Get throws on an unknown id; use TryGet when absence is expected.
        return _byId.TryGetValue(id, out var definition)
            ? definition
            : throw new KeyNotFoundException($"No specialist with id '{id}' is registered.");
    }

    public bool TryGet(string id, out SpecialistDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(id);
        return _byId.TryGetValue(id, out definition!);
    }

    /// <summary>
    /// Unlike Get and TryGet, a null id returns false instead of throwing.
    /// </summary>
    public bool Contains(string id) => id is not null && _byId.ContainsKey(id);
}

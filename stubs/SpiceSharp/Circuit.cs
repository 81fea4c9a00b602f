// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
using System.Collections;
using SpiceSharp.Entities;

namespace SpiceSharp;

/// <summary>
/// A set of uniquely named entities (components, models, subcircuit instances). Names are
/// case-insensitive, as in a SPICE deck; a second entity with a name already present is rejected.
/// </summary>
public class Circuit : IEnumerable<IEntity>
{
    private readonly Dictionary<string, IEntity> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IEntity> _entities = [];

    public Circuit(IEnumerable<IEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        foreach (var entity in entities)
        {
            if (!_byName.TryAdd(entity.Name, entity))
            {
                throw new ArgumentException($"The circuit already contains an entity named '{entity.Name}'.");
            }
            _entities.Add(entity);
        }
    }

    public bool TryGetEntity(string name, out IEntity entity) => _byName.TryGetValue(name, out entity!);

    public IEnumerator<IEntity> GetEnumerator() => _entities.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

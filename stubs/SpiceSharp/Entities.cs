// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
using SpiceSharp.ParameterSets;

namespace SpiceSharp.Entities;

/// <summary>Anything a <see cref="Circuit"/> holds, found by its name.</summary>
public interface IEntity
{
    string Name { get; }
}

/// <summary>A named entity whose parameters can be set by name.</summary>
public abstract class Entity : ParameterSetCollection, IEntity
{
    protected Entity(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }
}

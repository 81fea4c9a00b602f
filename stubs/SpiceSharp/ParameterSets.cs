// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
namespace SpiceSharp.ParameterSets;

/// <summary>
/// Parameters settable by (case-insensitive) name. A name the entity does not model is refused
/// with <c>false</c>, so the caller can say that it was skipped.
/// </summary>
public abstract class ParameterSetCollection
{
    private readonly Dictionary<string, double> _values = new(StringComparer.OrdinalIgnoreCase);

    public bool TrySetParameter(string name, double value)
    {
        if (name is null || !_values.ContainsKey(name))
        {
            return false;
        }
        _values[name] = value;
        return true;
    }

    /// <summary>Flags (such as a device polarity); none unless an entity declares some.</summary>
    public virtual bool TrySetParameter(string name, bool value) => false;

    protected void Define(string name, double defaultValue) => _values[name] = defaultValue;

    internal double this[string name] => _values[name];
}

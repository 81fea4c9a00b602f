namespace TorlaVo.Core.Model.Schematic;

public sealed partial class SchSymbol
{
    /// <summary>
    /// The value a field shows in one sheet occurrence: the Reference field shows the reference of
    /// the instance whose path matches <paramref name="instancePath"/> (ignoring case), when there
    /// is one; every other field, and a reference without a matching instance, shows the field's
    /// own value.
    /// </summary>
    public string DisplayFieldValue(string name, string instancePath)
    {
        if (name == ReferenceField
            && Instances.Find(i => string.Equals(i.Path, instancePath, StringComparison.OrdinalIgnoreCase)) is { Reference.Length: > 0 } instance)
            return instance.Reference;
        return GetFieldValue(name);
    }
}

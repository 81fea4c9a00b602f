using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorlaVo.Specification;

/// <summary>Base of the specification editor forms: holds edited fields and reports their changes to bound views.</summary>
public abstract class SpecificationViewForm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores a new field value and raises the change only when the value differs.</summary>
    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    /// <summary>Raises a change of one property; an empty name tells views that every property changed.</summary>
    protected void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Raises a change of each named property in order.</summary>
    protected void Changed(params string[] names)
    {
        foreach (string name in names) Changed(name);
    }
}

using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Builds the canonical text a stable identity is hashed from: every value is written as one
/// length-prefixed token ("ab" becomes "2:ab;", null becomes "-;"), so the encoding stays
/// unambiguous whatever the values contain, and equal inputs give equal text.
/// </summary>
internal sealed class StableIdentityWriter
{
    private readonly StringBuilder _builder = new();

    public void Add(string? value)
    {
        if (value is null)
        {
            _builder.Append("-;");
            return;
        }

        _builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
        _builder.Append(':');
        _builder.Append(value);
        _builder.Append(';');
    }

    public void Add(long value) => Add(value.ToString(CultureInfo.InvariantCulture));
    public void Add(int value) => Add(value.ToString(CultureInfo.InvariantCulture));
    public void Add(bool value) => Add(value ? "1" : "0");

    /// <summary>Writes a double by its round-trip text, so any change of value changes the token.</summary>
    public void Add(double value) => Add(value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>Writes an angle by its exact bits, with -0 and +0 the same token.</summary>
    public void AddAngle(double value)
    {
        long bits = BitConverter.DoubleToInt64Bits(value);
        Add((bits & 0x7fff_ffff_ffff_ffffL) == 0 ? 0 : bits);
    }

    /// <summary>Writes the count, then the values in ordinal order, so input order does not matter.</summary>
    public void AddCollection(IEnumerable<string> values)
    {
        string[] sorted = values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        Add(sorted.Length);
        foreach (string value in sorted)
            Add(value);
    }

    public override string ToString() => _builder.ToString();
}

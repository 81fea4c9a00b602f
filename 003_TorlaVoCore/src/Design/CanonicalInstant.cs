/*
 * Holds a UTC instant as a tick count truncated to whole milliseconds, reads and writes it in one
 * fixed text format through the design token JSON converter, and compares and hashes by those
 * ticks. Zero ticks mark the unknown default, so the constructor refuses any value in the
 * calendar's first millisecond and ToString writes unknown as empty text.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design;

/// <summary>
/// A UTC instant at millisecond precision, written "yyyy-MM-ddTHH:mm:ss.fffZ" so that it has one
/// canonical spelling. The default value is unknown.
/// </summary>
[JsonConverter(typeof(DesignTokenJsonConverter<CanonicalInstant>))]
public readonly struct CanonicalInstant : IEquatable<CanonicalInstant>, IComparable<CanonicalInstant>, IDesignToken<CanonicalInstant>
{
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
    private readonly long _ticks;

    public CanonicalInstant(DateTimeOffset value)
    {
        // The offset is removed first: 12:00+02:00 is stored as 10:00 UTC.
        var utc = value.UtcDateTime;
        // Ticks below the millisecond are dropped so that the value survives its own text form.
        _ticks = utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond;
        if (_ticks == 0) throw new ArgumentOutOfRangeException(nameof(value), "The first instant of the calendar is reserved for unknown.");
    }

    public bool IsKnown => _ticks != 0;

    public DateTimeOffset Value => new(new DateTime(_ticks, DateTimeKind.Utc));

    /// <summary>
    /// Parsed text goes through the constructor, so it is also truncated and checked for the
    /// reserved instant.
    /// </summary>
    static CanonicalInstant IDesignToken<CanonicalInstant>.ParseToken(string text) =>
        new(DateTimeOffset.ParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));

    public bool Equals(CanonicalInstant other) => _ticks == other._ticks;

    public override bool Equals(object? obj) => obj is CanonicalInstant other && Equals(other);

    public override int GetHashCode() => _ticks.GetHashCode();

    /// <summary>
    /// Unknown, at zero ticks, sorts before every known instant.
    /// </summary>
    public int CompareTo(CanonicalInstant other) => _ticks.CompareTo(other._ticks);

    public override string ToString() => IsKnown ? Value.UtcDateTime.ToString(Format, CultureInfo.InvariantCulture) : string.Empty;

    public static bool operator ==(CanonicalInstant left, CanonicalInstant right) => left.Equals(right);

    public static bool operator !=(CanonicalInstant left, CanonicalInstant right) => !left.Equals(right);
}

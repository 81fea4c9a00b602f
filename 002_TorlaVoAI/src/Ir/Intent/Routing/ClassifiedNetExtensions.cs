namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>Readable aliases over <see cref="ClassifiedNet"/> for callers contrasting the net
/// classes without a switch. These are thin spellings over the existing <see cref="CriticalNetKind"/> branches.</summary>
public static class ClassifiedNetExtensions
{
    /// <summary>True for <see cref="CriticalNetKind.HighSpeed"/> or <see cref="CriticalNetKind.LowFullSpeed"/>.</summary>
    public static bool IsHighSpeedClass(this ClassifiedNet net)
    {
        ArgumentNullException.ThrowIfNull(net);
        // LowFullSpeed counts as high-speed here, so callers using this alias treat both kinds
        // alike.
        return net.Kind is CriticalNetKind.HighSpeed or CriticalNetKind.LowFullSpeed;
    }

    /// <summary>True for <see cref="CriticalNetKind.PowerHigh"/> or <see cref="CriticalNetKind.PowerLow"/>.</summary>
    public static bool IsPowerClass(this ClassifiedNet net)
    {
        ArgumentNullException.ThrowIfNull(net);
        // Both power kinds count, so a caller cannot tell PowerHigh from PowerLow through this
        // alias.
        return net.Kind is CriticalNetKind.PowerHigh or CriticalNetKind.PowerLow;
    }

    /// <summary>The listed classified nets of one kind, in input order.</summary>
    public static IReadOnlyList<ClassifiedNet> OfKind(this IReadOnlyList<ClassifiedNet> nets, CriticalNetKind kind)
    {
        ArgumentNullException.ThrowIfNull(nets);
        // Returns a new list, never the input, and an empty one when nothing matches.
        var matching = new List<ClassifiedNet>();
        foreach (var net in nets) if (net.Kind == kind) matching.Add(net);
        return matching;
    }
}

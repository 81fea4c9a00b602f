namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>Readable aliases over <see cref="ClassifiedNet"/> for callers contrasting the net
/// classes without a switch. These are thin spellings over the existing <see cref="CriticalNetKind"/> branches.</summary>
public static class ClassifiedNetExtensions
{
    /// <summary>True for <see cref="CriticalNetKind.HighSpeed"/> or <see cref="CriticalNetKind.DifferentialPair"/>.</summary>
    public static bool IsHighSpeedClass(this ClassifiedNet net)
    {
        ArgumentNullException.ThrowIfNull(net);
        // A differential pair counts as high-speed here, so callers using this alias treat both
        // kinds alike.
        return net.Kind is CriticalNetKind.HighSpeed or CriticalNetKind.DifferentialPair;
    }

    /// <summary>True for <see cref="CriticalNetKind.PowerRail"/> or <see cref="CriticalNetKind.Ground"/>.</summary>
    public static bool IsPowerClass(this ClassifiedNet net)
    {
        ArgumentNullException.ThrowIfNull(net);
        // Rails and ground both count, as the catalog's power strategy widens both, so a caller
        // cannot tell them apart through this alias.
        return net.Kind is CriticalNetKind.PowerRail or CriticalNetKind.Ground;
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

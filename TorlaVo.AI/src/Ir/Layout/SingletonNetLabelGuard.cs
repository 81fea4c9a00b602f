namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Net-name comparison for the label and flag guards: a net read back from a sheet may carry the
/// sheet path KiCad puts before a local net ("/Power/+3V3"), so two names match when they are
/// equal or equal after that path is dropped.
/// </summary>
internal static class SingletonNetLabelGuard
{
    internal static bool NamesMatch(string actual, string declared)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(declared);
        return actual.Equals(declared, StringComparison.Ordinal)
            || LocalName(actual).Equals(LocalName(declared), StringComparison.Ordinal);
    }

    private static string LocalName(string net) =>
        net.StartsWith('/') ? net[(net.LastIndexOf('/') + 1)..] : net;
}

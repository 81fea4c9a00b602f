namespace TorlaVo.AI.Ir;

/// <summary>
/// Shortens the nets a centerpiece block names after itself. A centerpiece is instantiated under
/// its block id (for example <c>esp32_wroom_module</c>), so its own nets read
/// <c>esp32_wroom_module_EN</c>; they are renamed after the reference of the block's main part
/// (<c>U3_EN</c>), everywhere the design names them.
/// </summary>
internal static class CenterpieceNetAbbreviator
{
    internal static void Apply(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        var taken = new HashSet<string>(design.Nets, StringComparer.Ordinal);
        foreach (var part in design.Parts)
            taken.UnionWith(part.PinNets.Values);

        foreach (var instance in design.CenterpieceBlockInstances.Order(StringComparer.Ordinal))
        {
            var parts = design.Parts.Where(part => part.BlockInstance == instance).ToList();
            // The main part is the block's first IC, else its first part.
            var main = parts.FirstOrDefault(part => part.RefDes.StartsWith('U')) ?? parts.FirstOrDefault();
            if (main is null)
                continue;
            var prefix = instance + "_";
            foreach (var net in taken.Where(net => net.StartsWith(prefix, StringComparison.Ordinal)
                                                   && net.Length > prefix.Length).Order(StringComparer.Ordinal).ToList())
            {
                var shortName = main.RefDes + "_" + net[prefix.Length..];
                // A short name another net already uses keeps the long name, so no two nets merge.
                if (shortName.Length >= net.Length || taken.Contains(shortName) || renames.ContainsValue(shortName))
                    continue;
                renames[net] = shortName;
            }
        }
        if (renames.Count == 0)
            return;

        foreach (var part in design.Parts)
        {
            foreach (var (pin, net) in part.PinNets.ToList())
            {
                if (renames.TryGetValue(net, out var shortName))
                    part.PinNets[pin] = shortName;
            }
        }
        foreach (var (net, shortName) in renames)
        {
            if (design.Nets.Remove(net))
                design.Nets.Add(shortName);
        }
        for (var i = 0; i < design.PowerNets.Count; i++)
        {
            if (renames.TryGetValue(design.PowerNets[i], out var shortName))
                design.PowerNets[i] = shortName;
        }
    }
}

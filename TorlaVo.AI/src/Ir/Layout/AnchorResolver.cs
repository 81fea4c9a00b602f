using TorlaVo.AI.Ir.Reasoners;
using TorlaVo.AI.Ir.Resolution;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Derives a part's anchor from its signal net against the design's anchor headers.
/// Only headers are structure-driven; every other part anchors by signal affinity.
/// Nets with no header anchor land in <see cref="Anchor.PowerSection"/>.
/// </summary>
public sealed class AnchorResolver
{
    private readonly List<DesignPart> _headers;

    public AnchorResolver(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Headers keep the order of design.Parts, and the first header with a matching pin wins,
        // so reordering parts can change which header a part anchors to.
        _headers = design.Parts.Where(p => p.IsAnchorConnector).ToList();
    }

    /// <summary>Anchor for a non-header part from its signal pin nets.</summary>
    public Anchor Resolve(DesignPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Nets are compared ordinally. A part with no signal nets goes straight to the power
        // section.
        var nets = part.PinNets.Values.Where(LayoutNets.IsSignal).ToHashSet(StringComparer.Ordinal);
        return nets.Count == 0 ? Anchor.PowerSection : ResolveAgainstHeaders(nets);
    }

    /// <summary>Block anchor: union of its parts' signal nets, for strip packing and home ordering.</summary>
    public Anchor ResolveBlock(IReadOnlyList<DesignPart> blockParts)
    {
        ArgumentNullException.ThrowIfNull(blockParts);
        var nets = blockParts.SelectMany(p => p.PinNets.Values)
            .Where(LayoutNets.IsSignal).ToHashSet(StringComparer.Ordinal);
        return nets.Count == 0 ? Anchor.PowerSection : ResolveAgainstHeaders(nets);
    }

    private Anchor ResolveAgainstHeaders(HashSet<string> partSignals)
    {
        foreach (var header in _headers)
        {
            // Pins are sorted by key so the lowest-keyed matching pin is chosen, whatever order
            // the dictionary enumerates in.
            var match = header.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .FirstOrDefault(kv => partSignals.Contains(kv.Value));
            // When no pin matches, FirstOrDefault yields the default pair, whose Key is null.
            if (match.Key is not null)
                return new Anchor(header, match.Key, match.Value, false);
        }
        return Anchor.PowerSection;
    }
}

using System.Globalization;
using TorlaVo.Core.Ir;

namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// Sheet plan for hub-scale designs: a power sheet, an upstream sheet for the board-level
/// anchor connector, one sheet per downstream port channel, and a hub core sheet around the
/// single centerpiece block.
/// </summary>
public static class HubScaleHierarchy
{
    /// <summary>Minimum number of downstream port channels for a design to get the hub plan.</summary>
    public const int MinRepeatedPortChannels = 4;

    public const string PowerSheet = "Power";
    public const string HubCoreSheet = "HubCore";
    public const string UpstreamSheet = "Upstream";
    public const string PortSheetPrefix = "Port_";

    /// <summary>Exactly one centerpiece, no hand-authored board anchors, and enough downstream channels.</summary>
    public static bool IsEligible(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // A design with no centerpiece or several centerpieces does not qualify.
        if (design.UsesHandAuthoredBoardAnchors || design.CenterpieceBlockInstances.Count != 1)
        {
            return false;
        }

        return CountDownstreamChannels(design) >= MinRepeatedPortChannels;
    }

    /// <summary>
    /// Partition onto sheets, or null when not eligible. Blocks not claimed by the centerpiece,
    /// the power subtree, a channel connector or an anchor connector go to the channel whose
    /// connector prefixes their name, otherwise the channel with the largest net overlap, then
    /// the channel indexed by a shared centerpiece net, and finally the hub core.
    /// </summary>
    public static SheetPartition? TryPlanSheets(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        if (!IsEligible(design))
        {
            return null;
        }

        var channels = Channels(design);
        var downstream = channels.Where(c => !c.IsUpstream).ToList();
        var sheetOfBlock = new Dictionary<string, string>(StringComparer.Ordinal);

        // The centerpiece leads HubCore; power blocks go to the power sheet.
        sheetOfBlock[design.CenterpieceBlockInstances.First()] = HubCoreSheet;
        foreach (var part in design.Parts.Where(
            p => !SheetBuilder.IsPowerFlag(p) && HierarchyPartitioner.IsPowerBlockInstance(p.BlockInstance)))
        {
            // TryAdd keeps the centerpiece on HubCore even when its block also counts as power.
            sheetOfBlock.TryAdd(part.BlockInstance, PowerSheet);
        }

        var powerNets = new HashSet<string>(design.PowerNets, StringComparer.Ordinal);

        // Each channel's connector block goes to that channel's sheet.
        foreach (var channel in channels)
        {
            // Plain assignment, not TryAdd, so a channel connector moves even if it was earlier
            // put on the power or hub core sheet.
            sheetOfBlock[channel.Connector.BlockInstance] = SheetNameOf(channel, downstream);
        }

        // Anchor connectors not yet placed go to the upstream sheet.
        foreach (var anchor in design.Parts.Where(p => p.IsAnchorConnector))
        {
            // TryAdd leaves an anchor that is already a channel connector on that channel's sheet.
            sheetOfBlock.TryAdd(anchor.BlockInstance, UpstreamSheet);
        }

        foreach (var block in UnassignedBlocks(design, sheetOfBlock))
        {
            var owner = BestChannelByConnectorOwnedLabel(block, channels)
                       ?? BestChannelByNetOverlap(design, block, channels, powerNets)
                       ?? BestChannelByCenterpieceIndex(design, block, downstream, powerNets);
            // No rule matched, so the block falls back to the hub core.
            sheetOfBlock[block] = owner is null ? HubCoreSheet : SheetNameOf(owner, downstream);
        }

        return Materialize(design, sheetOfBlock, downstream);
    }

    private static int CountDownstreamChannels(BoardDesign design) =>
        Channels(design).Count(c => !c.IsUpstream);

    /// <summary>
    /// One channel per bus-interface key that a non-anchor connector touches. Channels of the
    /// largest family (key without trailing digits) are downstream, all others upstream;
    /// downstream channels come first, then by index and key.
    /// </summary>
    private static IReadOnlyList<PortChannel> Channels(BoardDesign design)
    {
        var familyOrder = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var bus in design.BusInterfaces)
        {
            // The key is the port name without its last '_' suffix.
            var underscore = bus.PortName.LastIndexOf('_');
            // An underscore at position 0 is ignored, so "_X" stays whole; "USB_DP" gives key
            // "USB".
            var key = underscore > 0 ? bus.PortName[..underscore] : bus.PortName;
            if (!familyOrder.TryGetValue(key, out var nets)) familyOrder[key] = nets = [];
            nets.Add(bus.Net);
        }

        var raw = new List<(string Key, string Family, int Index, List<string> Nets, DesignPart Connector)>();
        foreach (var (key, nets) in familyOrder.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // The first connector by refdes that touches any of the key's nets.
            var connector = design.Parts
                .Where(p => !p.IsAnchorConnector && IsConnector(p) && p.PinNets.Values.Any(nets.Contains))
                .OrderBy(p => p.RefDes, StringComparer.Ordinal)
                .FirstOrDefault();
            if (connector is null) continue;
            // For key "DS12" the family is "DS" and the index 12; a key with no trailing digits
            // has index 0.
            raw.Add((key, StripTrailingDigits(key), TrailingDigits(key), nets, connector));
        }

        // The family with the most channels (ties by name) is the downstream one.
        var largestFamily = raw
            .GroupBy(c => c.Family, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .FirstOrDefault()?.Key;

        var channels = new List<PortChannel>();
        channels.AddRange(raw
            .Select(c => new PortChannel(
                c.Key, c.Family, c.Index, c.Nets, c.Connector,
                IsUpstream: !string.Equals(c.Family, largestFamily, StringComparison.Ordinal)))
            .OrderBy(c => c.IsUpstream).ThenBy(c => c.Index).ThenBy(c => c.Key, StringComparer.Ordinal));
        return channels;
    }

    /// <summary>
    /// Upstream channels map to the upstream sheet; downstream channels are numbered by their
    /// 1-based position in the downstream list.
    /// </summary>
    private static string SheetNameOf(PortChannel channel, IReadOnlyList<PortChannel> downstream)
    {
        if (channel.IsUpstream)
        {
            return UpstreamSheet;
        }

        // Stays 1 if the key is not found; callers pass only channels taken from the same list, so
        // a match is expected.
        var position = 1;
        for (var i = 0; i < downstream.Count; i++)
        {
            if (string.Equals(downstream[i].Key, channel.Key, StringComparison.Ordinal))
            {
                position = i + 1;
                break;
            }
        }

        return $"{PortSheetPrefix}{position.ToString(CultureInfo.InvariantCulture)}";
    }

    private static IReadOnlyList<string> UnassignedBlocks(
        BoardDesign design, Dictionary<string, string> sheetOfBlock) =>
        design.Parts
              .Where(p => !SheetBuilder.IsPowerFlag(p) && !sheetOfBlock.ContainsKey(p.BlockInstance))
              .Select(p => p.BlockInstance)
              .Distinct(StringComparer.Ordinal)
              .OrderBy(b => b, StringComparer.Ordinal)
              .ToList();

    /// <summary>
    /// The channel whose connector refdes, followed by '_', prefixes this block's name (J5_LED -> J5).
    /// </summary>
    private static PortChannel? BestChannelByConnectorOwnedLabel(string block, IReadOnlyList<PortChannel> channels) =>
        channels.FirstOrDefault(c =>
            block.Length > c.Connector.RefDes.Length
            && block.StartsWith(c.Connector.RefDes, StringComparison.Ordinal)
            && block[c.Connector.RefDes.Length] == '_');

    private static PortChannel? BestChannelByNetOverlap(
        BoardDesign design, string block, IReadOnlyList<PortChannel> channels, HashSet<string> powerNets)
    {
        var nets = NetsOfBlock(design, block, powerNets);
        PortChannel? best = null;
        var bestScore = 0;
        foreach (var channel in channels)
        {
            // Count the connector's distinct non-power nets that the block also touches.
            var score = channel.Connector.PinNets.Values.Where(n => !powerNets.Contains(n)).Distinct(StringComparer.Ordinal).Count(nets.Contains);
            // Strictly greater, so on a tie the earlier channel in list order (downstream first,
            // then index, then key) keeps the block; a score of zero never picks anyone.
            if (score > bestScore) bestScore = score; else continue;
            best = channel;
        }

        return best;
    }

    /// <summary>
    /// Among the nets the block shares with the centerpiece (in ordinal order), the first whose
    /// trailing index (after its last '_') matches a downstream channel's index picks that channel.
    /// </summary>
    private static PortChannel? BestChannelByCenterpieceIndex(
        BoardDesign design, string block, IReadOnlyList<PortChannel> downstream, HashSet<string> powerNets)
    {
        var centerpiece = design.CenterpieceBlockInstances.First();
        var centerpieceNets = NetsOfBlock(design, centerpiece, powerNets);
        foreach (var net in NetsOfBlock(design, block, powerNets)
            .Where(centerpieceNets.Contains)
            .OrderBy(n => n, StringComparer.Ordinal))
        {
            var underscore = net.LastIndexOf('_');
            // A net with no underscore is read whole, so "DS3" yields index 3; "D_P" yields 0 and
            // is skipped.
            var index = TrailingDigits(underscore >= 0 ? net[(underscore + 1)..] : net);
            if (index <= 0) continue;
            // Several channels can share an index when their keys differ only before the digits;
            // the first in list order wins.
            var owner = downstream.FirstOrDefault(c => c.Index == index);
            if (owner is not null) return owner;
        }

        return null;
    }

    private static HashSet<string> NetsOfBlock(BoardDesign design, string block, HashSet<string> powerNets) =>
        design.Parts
              .Where(p => string.Equals(p.BlockInstance, block, StringComparison.Ordinal))
              .SelectMany(p => p.PinNets.Values)
              // Power nets are every block's neighbours and vote for nobody.
              .Where(n => !powerNets.Contains(n))
              .ToHashSet();

    private static SheetPartition Materialize(
        BoardDesign design, Dictionary<string, string> sheetOfBlock, IReadOnlyList<PortChannel> downstream)
    {
        var partition = new SheetPartition();
        foreach (var part in design.Parts)
        {
            // Power flags always go to the power sheet, whatever their block is mapped to.
            var sheet = SheetBuilder.IsPowerFlag(part)
                ? PowerSheet
                : sheetOfBlock.GetValueOrDefault(part.BlockInstance, HubCoreSheet);
            partition.Assign(part.RefDes, sheet);
        }

        // Collected from the final assignments, so sheets that no part landed on are not listed.
        var used = new HashSet<string>(design.Parts.Select(p => partition.SheetOf(p.RefDes)), StringComparer.Ordinal);
        var ordered = new List<string> { PowerSheet, UpstreamSheet, HubCoreSheet };
        ordered.AddRange(Enumerable.Range(1, downstream.Count).Select(i =>
            $"{PortSheetPrefix}{i.ToString(CultureInfo.InvariantCulture)}"));
        // Remove returns true only for names still in the set, so fixed sheets keep their order
        // and drop out of the remainder.
        partition.SheetNames.AddRange(ordered.Where(used.Remove));
        // Anything left over, such as a Port_N beyond the downstream count, follows in ordinal
        // order.
        partition.SheetNames.AddRange(used.OrderBy(s => s, StringComparer.Ordinal));
        return partition;
    }

    /// <summary>An anchor connector, or a refdes of J or P followed by a digit.</summary>
    private static bool IsConnector(DesignPart part) =>
        part.IsAnchorConnector
        || (part.RefDes.Length > 1 && (part.RefDes[0] is 'J' or 'P') && char.IsDigit(part.RefDes[1]));

    private static string StripTrailingDigits(string value)
    {
        var end = value.Length;
        while (end > 0 && char.IsAsciiDigit(value[end - 1])) end--;
        return value[..end];
    }

    private static int TrailingDigits(string value)
    {
        var start = value.Length;
        while (start > 0 && char.IsAsciiDigit(value[start - 1])) start--;
        // Returns 0 when there are no trailing digits or the digit run overflows int.
        return start < value.Length && int.TryParse(value[start..],
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    private sealed record PortChannel(
        string Key,
        string Family,
        int Index,
        IReadOnlyList<string> Nets,
        DesignPart Connector,
        bool IsUpstream);
}

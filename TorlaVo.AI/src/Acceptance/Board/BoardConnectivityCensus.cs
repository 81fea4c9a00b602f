using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The canonical unconnected-net read-out for a saved board. First the board is serialised to KiCad
/// text and parsed back, so the census sees the model a user opening the file would see. Zone fills
/// are then rebuilt over that copy. Last, the copy is measured with a pad hole-allowance of 1 µm and
/// with copper keep-outs excluded.
/// </summary>
public static class BoardConnectivityCensus
{
    /// <summary>The number of unconnected copper clusters and a readable list of them.</summary>
    public sealed record CensusResult(int UnconnectedCount, IReadOnlyList<string> UnclosedConnections);

    /// <summary>
    /// Measures a board's unconnected-item count and a human-readable list of its unclosed
    /// net-to-net connections, without mutating <paramref name="board"/>.
    /// </summary>
    /// <param name="board">The board to measure.</param>
    /// <returns>The measured unconnected count and the unclosed-connection description list.</returns>
    public static CensusResult Measure(Core.Model.Board board)
    {
        ArgumentNullException.ThrowIfNull(board);

        // Serialising and parsing back yields a separate copy, so the zone fill below never
        // touches the caller's board, and the census sees only what the saved file carries.
        var work = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));
        // Fill before building connectivity: copper pours that join pads only count once the zones
        // are rebuilt on the copy.
        ZoneFiller.FillAllZones(work);
        // A hole allowance of 1000 units is 1 µm, since units here are nanometres (1_000_000 per
        // mm); true leaves copper keep-outs out of the measurement.
        var graph = ConnectivityBuilder.Build(work, 1000L, true);
        // Count and list come from the same graph, so the list always has exactly UnconnectedCount
        // entries.
        return new CensusResult(graph.RatsnestLines.Count, DescribeRatsnest(work, graph));
    }

    /// <summary>
    /// Describes each ratsnest line with the nets its two copper clusters carry, as a list of strings
    /// in the graph's own ratsnest order.
    /// </summary>
    /// <param name="board">The board a net code is resolved against.</param>
    /// <param name="graph">The connectivity graph whose ratsnest to describe.</param>
    /// <returns>One description per ratsnest line, “net (A → B)”, in the graph's ratsnest order.</returns>
    public static IReadOnlyList<string> DescribeRatsnest(Core.Model.Board board, ConnectivityGraph graph)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(graph);

        // A pad listed under two footprints keeps the last one; the indexer overwrites instead of
        // throwing on a duplicate.
        var padToFootprint = new Dictionary<Pad, Footprint>();
        foreach (var footprint in board.Footprints)
        {
            foreach (var pad in footprint.Pads)
            {
                padToFootprint[pad] = footprint;
            }
        }

        return graph.RatsnestLines.Select(line => Describe(board, line, padToFootprint)).ToList();
    }

    private static string Describe(Core.Model.Board board, RatsnestLine line,
        IReadOnlyDictionary<Pad, Footprint> padToFootprint)
    {
        // A net code with no entry in the board's net table still gets a label, such as "net#7",
        // written with invariant digits.
        var net = board.Nets.GetByCode(line.NetCode)?.Name
            ?? $"net#{line.NetCode.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var a = DescribeCluster(line.ClusterA, line.Start, padToFootprint);
        var b = DescribeCluster(line.ClusterB, line.End, padToFootprint);
        return $"{net} ({a} → {b})";
    }

    /// <summary>
    /// "REF.PAD" for the first pad in the cluster that belongs to a footprint, otherwise a "(x, y) mm"
    /// position, for a cluster with no pad at all.
    /// </summary>
    private static string DescribeCluster(CopperCluster cluster, Vector2L point,
        IReadOnlyDictionary<Pad, Footprint> padToFootprint)
    {
        foreach (var item in cluster.Items)
        {
            if (item is Pad pad && padToFootprint.TryGetValue(pad, out var owner))
            {
                // Only the first footprint-owned pad in item order names the cluster, so a cluster
                // holding several pads shows one of them.
                return owner.Reference + "." + pad.Number;
            }
        }

        // Nanometres to millimetres with two decimals, e.g. X 12_345_678 gives "12.35"; invariant
        // culture keeps a dot as the decimal point.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"({point.X / 1_000_000.0:F2}, {point.Y / 1_000_000.0:F2}) mm");
    }
}

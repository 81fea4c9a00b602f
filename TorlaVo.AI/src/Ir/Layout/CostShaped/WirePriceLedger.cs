using System.Text.Json;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// The wire price NARRATED — <b>chunk 8</b> of the cost-shaped development.
///
/// The ledger does NOT route and does NOT decide. The seeded planner already drew every segment,
/// and the label region already made every reachability call. This ledger READS the results —
/// it sums the crossings and bends each routed net reports, per reachability region, and records
/// the wire/label decisions and fallbacks handed to it.
///
/// Regions are reported per REACHABILITY region rather than per spatial tile, because the label
/// decision is made per reachability region.
/// </summary>
public sealed class WirePriceLedger
{
    // One shared options instance for ToJson below.
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    private readonly Func<Vector2L, string> _regionOf;
    /// <summary>
    /// Ordinal sorting keeps Snapshot and ToJson in a stable region order, independent of culture
    /// and of the order regions were first touched.
    /// </summary>
    private readonly SortedDictionary<string, Tally> _regions = new(StringComparer.Ordinal);
    /// <summary>
    /// Group decisions are kept apart from the per-region tallies, and ToJson doesn't emit them.
    /// </summary>
    private readonly List<string> _groupDecisions = [];

    public WirePriceLedger(Func<Vector2L, string> regionOf)
    {
        // The region function is required, because every routed net is filed through it.
        _regionOf = regionOf ?? throw new ArgumentNullException(nameof(regionOf));
    }

    /// <summary>
    /// A new list is built on every call, so a snapshot doesn't track later records. The fallback
    /// lists inside it are still the live ones, though.
    /// </summary>
    public IReadOnlyList<RegionPrice> Snapshot() =>
        _regions.Select(kv => new RegionPrice(
                kv.Key, kv.Value.Crossings, kv.Value.Bends, kv.Value.Wired, kv.Value.Labelled,
                kv.Value.Fallbacks))
            .ToList();

    /// <summary>
    /// Prices one routed net from the route itself. The FIRST non-zero-length segment's cell decides its region,
    /// and every crossing and bend the route carries counts there.
    /// </summary>
    public void Record(NetRoute route)
    {
        ArgumentNullException.ThrowIfNull(route);
        // A route with no segments has no first cell to key a region on, so its crossings and
        // bends are dropped rather than filed anywhere.
        if (route.Segments.Count == 0) return;

        var first = route.Segments[0];
        for (var i = 1; i < route.Segments.Count && first.Start.X == first.End.X && first.Start.Y == first.End.Y; i++)
            first = route.Segments[i];
        // The first non-zero-length segment's OWN midpoint — not its start. A routed segment's start may COINCIDE
        // with its end (a terminal stub segment is the pin's own cell to itself, zero-length), and
        // that terminal cell belongs to the pin's region, which on a labelled net is the FAR
        // region. Keying on the midpoint keeps the near-terminal trace filed under its own region,
        // the same reason the fence is split on SEGMENT midpoints rather than endpoints.
        var r = _regionOf(new Vector2L(
            (first.Start.X + first.End.X) / 2,
            (first.Start.Y + first.End.Y) / 2));
        // Integer halving truncates toward zero, so a segment from (3,0) to (6,0) is keyed at
        // (4,0), and one from (-3,0) to (0,0) at (-1,0).
        var t = Get(r);
        // Totals are plain int sums with no overflow check. Recording the same route twice counts
        // it twice.
        t.Crossings += route.Crossings;
        t.Bends += route.Bends;
    }

    /// <summary>A net the wire decision resolved: WIRED (its route kept, priced honestly) or
    /// LABELLED (its route REPLACED by two labels, its would-be crossings counted).</summary>
    public void RecordLabelDecision(string regionId, string net, int routePrice, int labelPrice, bool wired)
    {
        var t = Get(regionId);
        // Each call adds exactly one decision, so Wired plus Labelled always equals the region's
        // Decisions count.
        if (wired) t.Wired++; else t.Labelled++;
        t.Decisions.Add(new LabelDecision(net, routePrice, labelPrice, wired));
    }

    /// <summary>
    /// A net the decision COULD NOT score and had to keep its route — the loud degrade (rule 3).
    /// Never silence: a label that was never counted must say why.
    /// </summary>
    public void RecordFallback(string regionId, string net, string reason) =>
        Get(regionId).Fallbacks.Add($"{net}: {reason}");

    /// <summary>
    /// The decisions made AT THE GROUP level — one line per side or region, stating what was
    /// decided, what the rejected alternative would have cost, and the TERM that cost reached.
    /// </summary>
    public IReadOnlyList<string> GroupDecisions => _groupDecisions;

    /// <summary>
    /// Lines are kept in call order and never deduplicated.
    /// </summary>
    public void RecordGroupDecision(string line) => _groupDecisions.Add(line);

    private sealed record LabelDecision(string Net, int RoutePrice, int LabelPrice, bool Wired);

    /// <summary>
    /// The ledger as JSON — the same numbers as <see cref="Snapshot"/>, plus each region's
    /// decisions, in the shape a viewer consumes.
    /// </summary>
    public string ToJson() =>
        JsonSerializer.Serialize(new
        {
            schema = "2026-09-20.1",
            regions = _regions.Select(kv => new
            {
                region = kv.Key, crossings = kv.Value.Crossings, bends = kv.Value.Bends,
                wired = kv.Value.Wired, labelled = kv.Value.Labelled,
                fallbacks = kv.Value.Fallbacks, decisions = kv.Value.Decisions,
            }),
        }, s_json);

    private Tally Get(string regionId)
    {
        // A null region id fails here, before it can reach the dictionary lookup.
        ArgumentNullException.ThrowIfNull(regionId);
        // Regions are created on first use, so a region only appears in the output once something
        // has been recorded against it.
        if (!_regions.TryGetValue(regionId, out var t)) { t = new Tally(); _regions[regionId] = t; }
        return t;
    }

    private sealed class Tally
    {
        public int Crossings { get; set; }
        public int Bends { get; set; }
        public int Wired { get; set; }
        public int Labelled { get; set; }
        public List<string> Fallbacks { get; } = [];
        public List<LabelDecision> Decisions { get; } = [];
    }
}

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>One logical pad (a footprint's pad number) of an oscillator leg, with every physical pad carrying it.</summary>
public sealed record OscillatorLoopPadObservation(
    Footprint Footprint,
    string PadKey,
    int NetCode,
    string NetName,
    Vector2L Position,
    IReadOnlyList<Pad> PhysicalPads);

/// <summary>The routed copper between two pads of one leg net: its length and vias, or why none was found.</summary>
public sealed record OscillatorRoutedBranchObservation(
    string Disposition,
    long? LengthNm,
    int? ViaCount,
    string? IssueCode,
    string? Detail);

/// <summary>One side of a crystal: the driver pin, the crystal pin, the load capacitor and its return pad on that net.</summary>
public sealed record OscillatorLoopLegObservation(
    int NetCode,
    string NetName,
    OscillatorLoopPadObservation DriverPad,
    OscillatorLoopPadObservation CrystalPad,
    OscillatorLoopPadObservation LoadPad,
    OscillatorLoopPadObservation LoadReturnPad,
    long DriverCrystalDistanceNm,
    long DriverLoadDistanceNm,
    long CrystalLoadDistanceNm,
    int NetViaCount,
    OscillatorRoutedBranchObservation DriverCrystalRoute,
    OscillatorRoutedBranchObservation DriverLoadRoute,
    OscillatorRoutedBranchObservation CrystalLoadRoute);

/// <summary>Loop geometry of a measured oscillator, all in nanometres.</summary>
public sealed record OscillatorLoopMetrics(
    long FootprintOriginDistanceNm,
    long OwnerPadDistanceNm,
    long LoopPerimeterNm,
    double LoopAreaSquareNm,
    long RatsnestLengthNm);

/// <summary>A crystal, the IC driving it and its two legs, measured.</summary>
public sealed record OscillatorLoopMeasurement(
    Footprint Driver,
    Footprint Crystal,
    IReadOnlyList<OscillatorLoopLegObservation> Legs,
    OscillatorLoopMetrics Metrics,
    IReadOnlyList<BoardItem> Items);

/// <summary>What the analyzer saw at one crystal: measured, or abstained with an issue code and detail.</summary>
public sealed record OscillatorLoopObservation(
    Footprint Crystal,
    string Disposition,
    OscillatorLoopMeasurement? Measurement,
    string? IssueCode,
    string? Detail,
    IReadOnlyList<BoardItem> Items);

/// <summary>The analyzer's census: one observation per eligible crystal.</summary>
public sealed record OscillatorLoopAnalysis(
    string AnalyzerId,
    int AnalyzerVersion,
    int EligibleInputCount,
    int MeasuredInputCount,
    int AbstainedInputCount,
    bool IsComplete,
    IReadOnlyList<OscillatorLoopObservation> Observations);

/// <summary>
/// Observes crystal oscillator loops on a board (evidence only, never a gate): for every crystal
/// (reference Y or X) with two signal nets, finds the one IC driving both nets and the load
/// capacitor on each net returning to ground, and measures the loop: pad distances, loop
/// perimeter and area, ratsnest length and the routed copper of each branch. A crystal whose
/// loop cannot be resolved unambiguously is recorded as abstained with the reason.
/// </summary>
public static class OscillatorLoopAnalyzer
{
    public const string AnalyzerId = "oscillator-loop";
    public const int AnalyzerVersion = 1;

    public static OscillatorLoopAnalysis Analyze(Core.Model.Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        List<OscillatorLoopObservation> observations = [];
        foreach (Footprint crystal in board.Footprints
                     .Where(IsCrystal)
                     .OrderBy(footprint => footprint.Reference, StringComparer.Ordinal))
        {
            observations.Add(Observe(board, crystal));
        }

        int measured = observations.Count(observation => observation.Measurement is not null);
        return new OscillatorLoopAnalysis(
            AnalyzerId,
            AnalyzerVersion,
            observations.Count,
            measured,
            observations.Count - measured,
            measured == observations.Count,
            observations);
    }

    private static bool IsCrystal(Footprint footprint)
        => footprint.Reference.Length > 1
           && (footprint.Reference[0] is 'Y' or 'X')
           && char.IsDigit(footprint.Reference[1])
           && footprint.Pads.Count >= 2;

    private static OscillatorLoopObservation Observe(Core.Model.Board board, Footprint crystal)
    {
        // The crystal's signal nets: its connected pads that are not on ground.
        List<int> signalNets = crystal.Pads
            .Where(pad => pad.NetCode > 0 && !PowerNetClassifier.IsGround(NetName(board, pad.NetCode)))
            .Select(pad => pad.NetCode)
            .Distinct()
            .Order()
            .ToList();
        if (signalNets.Count != 2)
        {
            return Abstain(crystal, "crystal-signal-nets",
                $"{crystal.Reference} has {signalNets.Count} signal net(s); exactly 2 are needed.");
        }

        // The driver is the one IC (reference U) with a pad on both signal nets.
        List<Footprint> drivers = board.Footprints
            .Where(footprint => !ReferenceEquals(footprint, crystal)
                && footprint.Reference.StartsWith('U')
                && signalNets.All(net => footprint.Pads.Any(pad => pad.NetCode == net)))
            .ToList();
        if (drivers.Count != 1)
        {
            return Abstain(crystal, drivers.Count == 0 ? "driver-missing" : "driver-ambiguous",
                $"{crystal.Reference}: {drivers.Count} IC(s) connect to both crystal nets; exactly 1 is needed.");
        }

        Footprint driver = drivers[0];
        List<OscillatorLoopLegObservation> legs = [];
        foreach (int net in signalNets)
        {
            // The load is a capacitor with one pad on the leg net and another on ground.
            List<(Footprint Cap, Pad Load, Pad Return)> loads = board.Footprints
                .Where(footprint => footprint.Reference.StartsWith('C'))
                .SelectMany(footprint => footprint.Pads.Where(pad => pad.NetCode == net)
                    .SelectMany(load => footprint.Pads
                        .Where(other => other.NetCode > 0 && PowerNetClassifier.IsGround(NetName(board, other.NetCode)))
                        .Take(1)
                        .Select(ret => (footprint, load, ret))))
                .GroupBy(candidate => candidate.footprint)
                .Select(group => group.First())
                .ToList();
            if (loads.Count != 1)
            {
                return Abstain(crystal, loads.Count == 0 ? "load-capacitor-missing" : "load-capacitor-ambiguous",
                    $"{crystal.Reference} net '{NetName(board, net)}': {loads.Count} load capacitor(s) to ground; exactly 1 is needed.");
            }

            OscillatorLoopPadObservation driverPad = PadObservation(board, driver, driver.Pads.First(pad => pad.NetCode == net));
            OscillatorLoopPadObservation crystalPad = PadObservation(board, crystal, crystal.Pads.First(pad => pad.NetCode == net));
            OscillatorLoopPadObservation loadPad = PadObservation(board, loads[0].Cap, loads[0].Load);
            OscillatorLoopPadObservation returnPad = PadObservation(board, loads[0].Cap, loads[0].Return);
            legs.Add(new OscillatorLoopLegObservation(
                net,
                NetName(board, net),
                driverPad,
                crystalPad,
                loadPad,
                returnPad,
                Distance(driverPad.Position, crystalPad.Position),
                Distance(driverPad.Position, loadPad.Position),
                Distance(crystalPad.Position, loadPad.Position),
                board.Vias.Count(via => via.NetCode == net),
                Route(board, net, driverPad, crystalPad),
                Route(board, net, driverPad, loadPad),
                Route(board, net, crystalPad, loadPad)));
        }

        OscillatorLoopLegObservation a = legs[0];
        OscillatorLoopLegObservation b = legs[1];
        Vector2L[] loop = [a.DriverPad.Position, a.CrystalPad.Position, b.CrystalPad.Position, b.DriverPad.Position];
        long perimeter = 0;
        double twiceArea = 0;
        for (int i = 0; i < loop.Length; i++)
        {
            Vector2L p = loop[i];
            Vector2L q = loop[(i + 1) % loop.Length];
            perimeter += Distance(p, q);
            twiceArea += ((double)p.X * q.Y) - ((double)q.X * p.Y);
        }

        // Each leg's three pads join by the two shortest of their three distances.
        long ratsnest = legs.Sum(leg =>
        {
            long[] d = [leg.DriverCrystalDistanceNm, leg.DriverLoadDistanceNm, leg.CrystalLoadDistanceNm];
            return d.Sum() - d.Max();
        });
        OscillatorLoopMetrics metrics = new(
            Distance(driver.Position, crystal.Position),
            legs.Max(leg => leg.DriverCrystalDistanceNm),
            perimeter,
            Math.Abs(twiceArea) / 2.0,
            ratsnest);
        List<BoardItem> items = [driver, crystal, .. legs.SelectMany(leg => new BoardItem[]
        {
            leg.DriverPad.PhysicalPads[0], leg.CrystalPad.PhysicalPads[0], leg.LoadPad.PhysicalPads[0], leg.LoadReturnPad.PhysicalPads[0],
        })];
        OscillatorLoopMeasurement measurement = new(driver, crystal, legs, metrics, items);
        return new OscillatorLoopObservation(crystal, "measured", measurement, null, null, items);
    }

    private static OscillatorLoopObservation Abstain(Footprint crystal, string code, string detail)
        => new(crystal, "abstained", null, code, detail, [crystal]);

    private static OscillatorLoopPadObservation PadObservation(Core.Model.Board board, Footprint footprint, Pad pad)
    {
        List<Pad> physical = footprint.Pads
            .Where(candidate => string.Equals(candidate.Number, pad.Number, StringComparison.Ordinal))
            .ToList();
        return new OscillatorLoopPadObservation(
            footprint,
            $"{footprint.Reference}:{pad.Number}",
            pad.NetCode,
            NetName(board, pad.NetCode),
            pad.AbsolutePosition,
            physical);
    }

    /// <summary>
    /// Shortest routed path on the net between two pads over its straight tracks (vias join the
    /// layers at their position); a track end touches a pad when it lies within the pad's larger half-size.
    /// </summary>
    private static OscillatorRoutedBranchObservation Route(
        Core.Model.Board board, int net, OscillatorLoopPadObservation from, OscillatorLoopPadObservation to)
    {
        List<Track> tracks = board.Tracks.Where(track => track.NetCode == net).ToList();
        if (tracks.Count == 0)
        {
            return new OscillatorRoutedBranchObservation("unrouted", null, null, "no-copper", "The net has no tracks.");
        }

        HashSet<Vector2L> viaPoints = board.Vias.Where(via => via.NetCode == net).Select(via => via.Position).ToHashSet();
        Dictionary<Vector2L, List<(Vector2L To, long Length)>> graph = [];
        void Link(Vector2L p, Vector2L q, long length)
        {
            (graph.TryGetValue(p, out var list) ? list : graph[p] = []).Add((q, length));
            (graph.TryGetValue(q, out var back) ? back : graph[q] = []).Add((p, length));
        }

        foreach (Track track in tracks)
        {
            Link(track.Start, track.End, Distance(track.Start, track.End));
        }

        List<Vector2L> sources = graph.Keys.Where(point => Touches(from, point)).ToList();
        HashSet<Vector2L> targets = graph.Keys.Where(point => Touches(to, point)).ToHashSet();
        if (sources.Count == 0 || targets.Count == 0)
        {
            return new OscillatorRoutedBranchObservation("unrouted", null, null, "pad-not-reached",
                $"No track on the net ends on {(sources.Count == 0 ? from.PadKey : to.PadKey)}.");
        }

        Dictionary<Vector2L, long> best = sources.ToDictionary(point => point, _ => 0L);
        PriorityQueue<Vector2L, long> queue = new();
        foreach (Vector2L source in sources)
        {
            queue.Enqueue(source, 0);
        }

        Dictionary<Vector2L, Vector2L> previous = [];
        while (queue.TryDequeue(out Vector2L point, out long length))
        {
            if (length > best[point])
            {
                continue;
            }

            if (targets.Contains(point))
            {
                int vias = 0;
                for (Vector2L walk = point; ; walk = previous[walk])
                {
                    if (viaPoints.Contains(walk))
                    {
                        vias++;
                    }

                    if (!previous.ContainsKey(walk))
                    {
                        break;
                    }
                }

                return new OscillatorRoutedBranchObservation("routed", length, vias, null, null);
            }

            foreach ((Vector2L next, long step) in graph[point])
            {
                long candidate = length + step;
                if (!best.TryGetValue(next, out long known) || candidate < known)
                {
                    best[next] = candidate;
                    previous[next] = point;
                    queue.Enqueue(next, candidate);
                }
            }
        }

        return new OscillatorRoutedBranchObservation("unrouted", null, null, "no-routed-path",
            $"The tracks of the net do not join {from.PadKey} to {to.PadKey}.");
    }

    private static bool Touches(OscillatorLoopPadObservation pad, Vector2L point)
        => pad.PhysicalPads.Any(physical =>
        {
            Vector2L size = physical.Padstack.GetPrimaryCopperProps()?.Shape.Size ?? default;
            long reach = Math.Max(Math.Max(size.X, size.Y) / 2, 1);
            return Distance(physical.AbsolutePosition, point) <= reach;
        });

    private static string NetName(Core.Model.Board board, int netCode)
        => board.Nets.GetByCode(netCode)?.Name ?? string.Empty;

    private static long Distance(Vector2L a, Vector2L b)
    {
        double dx = (double)a.X - b.X;
        double dy = (double)a.Y - b.Y;
        return (long)Math.Round(Math.Sqrt((dx * dx) + (dy * dy)));
    }
}

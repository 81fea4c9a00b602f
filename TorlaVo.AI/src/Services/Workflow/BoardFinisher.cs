/*
 * Closes a board's open ratsnest edges by trial and error. Each candidate track or via is
 * committed through the edit history, checked by DrcGate, and undone with one Undo per committed
 * composite if it adds a new error-level violation. FinishRemainingCore rebuilds the connectivity
 * graph after every attempt and records edges that could not be closed, so the loop keeps moving
 * forward. After the loop it removes dangling vias on nets it changed, and it can tie GND
 * through-hole pads to nearby vias. Cheap geometric checks against other-net copper and no-net
 * pads reject candidate spots before the costlier DRC run. The gate's baseline is taken before any
 * edit, which is why it is created first.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Routing;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Deterministic, undoable closer for the remaining ratsnest edges of a board.
/// </summary>
public static class BoardFinisher
{
    /// <summary>
    /// Serves three purposes: the point-coincidence radius, the connectivity builder's tolerance,
    /// and the via snap grid in DrillCandidate. Squared comparisons use 1_000 × 1_000 = 1_000_000
    /// nm².
    /// </summary>
    private const long CoincidentToleranceNm = 1_000;
    /// <summary>
    /// Used only when neither the Default net class nor the board setup gives a positive clearance.
    /// </summary>
    private const long DefaultClearanceNm = 200_000;
    /// <summary>
    /// Used when the caller passes a track width of zero or less.
    /// </summary>
    private const long DefaultTrackWidthNm = 250_000;
    /// <summary>
    /// Standard via size, always tried first. It also serves as the touch width for vias in
    /// LayersAt and as the fallback obstacle diameter in OtherNetCopper.
    /// </summary>
    private const long ViaDiameterNm = 800_000;
    private const long ViaDrillNm = 400_000;
    /// <summary>
    /// At most this many GND pads get a bridge; pads whose bridge fails do not count toward it.
    /// </summary>
    private const int GroundBridgeCount = 2;
    /// <summary>
    /// Distance from a GND pad centre to its candidate bridge via, before snapping to the drill
    /// grid.
    /// </summary>
    private const long GroundBridgeOffsetNm = 1_800_000;
    /// <summary>
    /// Jog spots are searched on rings at 750_000, 1_000_000, … 2_500_000 nm (eight rings). The
    /// search stops as soon as eight clear spots are found, including the endpoint itself.
    /// </summary>
    private const int MaxJogViaSpotsPerEndpoint = 8;
    private const long JogViaFirstOffsetNm = 750_000;
    private const long JogViaOffsetStepNm = 250_000;
    private const long JogViaMaxOffsetNm = 2_500_000;

    /// <summary>
    /// Callers divide each direction by its length, so diagonals land at the same distance as axis
    /// steps. For (1, 1) at 750_000 nm, each component is about 530_330 nm.
    /// </summary>
    private static readonly (long X, long Y)[] JogViaDirections =
    {
        (1, 0),
        (0, 1),
        (-1, 0),
        (0, -1),
        (1, 1),
        (-1, 1),
        (-1, -1),
        (1, -1),
    };

    /// <summary>
    /// Order of attempts: one straight segment first, then the two L-shaped alternatives.
    /// </summary>
    private static readonly PathShape[] PathShapes =
    {
        PathShape.Straight,
        PathShape.CornerHV,
        PathShape.CornerVH,
    };

    /// <summary>
    /// Re-derives connectivity after each attempted edit and closes remaining ratsnest edges with
    /// board-aware via/track placement. All applied edits are undoable through <paramref name="history"/>.
    /// </summary>
    public static int FinishRemaining(
        Board board,
        EditHistory history,
        long trackWidthNm,
        long escapeViaDiameterNm = 0,
        long escapeViaDrillNm = 0,
        DateTime? gracefulDeadlineUtc = null,
        CancellationToken cancellationToken = default) =>
        FinishRemainingCore(board, history, trackWidthNm, escapeViaDiameterNm, escapeViaDrillNm,
            targetNetCode: null, bridgeGroundPours: true, gracefulDeadlineUtc, cancellationToken);

    /// <summary>
    /// Closes only <paramref name="netCode"/>'s ratsnest edges, leaving other nets' plans untouched.
    /// </summary>
    internal static int FinishNet(
        Board board,
        EditHistory history,
        int netCode,
        long trackWidthNm,
        long escapeViaDiameterNm = 0,
        long escapeViaDrillNm = 0,
        DateTime? gracefulDeadlineUtc = null,
        CancellationToken cancellationToken = default)
    {
        // Net codes must be positive; net 0 is treated elsewhere in this class as the no-net pads
        // that fine-escape tracks must avoid.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(netCode);
        return FinishRemainingCore(board, history, trackWidthNm, escapeViaDiameterNm, escapeViaDrillNm,
            targetNetCode: netCode, bridgeGroundPours: false, gracefulDeadlineUtc, cancellationToken);
    }

    /// <summary>
    /// Shared driver for both entry points. Returns how many attempts were counted as closures;
    /// edits stay on the history, so the caller can undo them.
    /// </summary>
    private static int FinishRemainingCore(
        Board board,
        EditHistory history,
        long trackWidthNm,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        int? targetNetCode,
        bool bridgeGroundPours,
        DateTime? gracefulDeadlineUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);

        // A non-positive width falls back to 250 µm rather than failing.
        var width = trackWidthNm > 0 ? trackWidthNm : DefaultTrackWidthNm;
        var viaSizes = new List<(long DiameterNm, long DrillNm)>
        {
            (ViaDiameterNm, ViaDrillNm),
        };
        // A second via size is added only when it is strictly smaller than the standard 800 µm
        // via. Every via-placing helper tries the standard size first, then this one. The escape
        // drill is taken as given.
        var fineEscapeRequested = escapeViaDiameterNm > 0 && escapeViaDiameterNm < ViaDiameterNm;
        if (fineEscapeRequested)
            viaSizes.Add((escapeViaDiameterNm, escapeViaDrillNm));
        var viaSizeArray = viaSizes.ToArray();

        // Created before any edit so its baseline reflects the untouched board. In fine-escape
        // mode, unconnected-item errors are left out of the comparison.
        var gate = new DrcGate(board, excludeConnectivity: fineEscapeRequested);
        var placed = 0;
        // Closure attempts that failed are keyed by endpoints+net; without this the loop would
        // re-pick the same rejected edge on every iteration.
        var stuck = new HashSet<(int Net, long Ax, long Ay, long Bx, long By)>();
        // Nets that received at least one counted closure; only their vias are considered by the
        // dangling-via cleanup.
        var touchedNets = new HashSet<int>();
        var graph = ConnectivityBuilder.Build(board, CoincidentToleranceNm);
        // The budget is the number of open edges at the start, counting only the target net when
        // one is given. The loop allows one attempt more than that; for example, 3 edges allow
        // attempts 0 to 3.
        var initialRatsnest = targetNetCode is { } target
            ? graph.RatsnestLines.Count(line => line.NetCode == target)
            : graph.RatsnestLines.Count;
        var maxIterations = initialRatsnest;
        for (var attempt = 0; attempt <= maxIterations; attempt++)
        {
            // Cancellation throws immediately. The deadline below only stops the loop between
            // attempts, so one attempt already in progress can run past it.
            cancellationToken.ThrowIfCancellationRequested();
            if (gracefulDeadlineUtc is { } deadline && DateTime.UtcNow >= deadline)
                break;
            // Always takes the first open edge not yet marked stuck from the freshly rebuilt
            // graph. When a target net is set, other nets' edges are skipped.
            var edge = graph.RatsnestLines.FirstOrDefault(line =>
                (targetNetCode is not { } target || line.NetCode == target) &&
                !stuck.Contains(EdgeKey(line)));
            if (edge is null)
                break;

            // Total ratsnest count before the edit, across all nets. In fine-escape mode it is
            // used to confirm that a closure actually connected something.
            var ratsnestBefore = graph.RatsnestLines.Count;
            var closed = TryCloseEdge(board, history, edge, width, gate, viaSizeArray, fineEscapeRequested, cancellationToken);
            // Rebuilt after every attempt, successful or not, because committed tracks and vias
            // change the clusters and the edge list.
            graph = ConnectivityBuilder.Build(board, CoincidentToleranceNm);
            // In fine-escape mode the gate ignores unconnected items, so an accepted edit must
            // also shrink the ratsnest to count as a closure.
            if (closed && (!fineEscapeRequested || graph.RatsnestLines.Count < ratsnestBefore))
            {
                placed++;
                touchedNets.Add(edge.NetCode);
            }
            else
            {
                // The key includes endpoints and net, so the same edge is not picked again unless
                // the rebuilt graph reports it with different endpoints.
                stuck.Add(EdgeKey(edge));
            }
        }

        // Skipped when nothing was counted, so no DRC pass is spent on cleanup.
        if (touchedNets.Count > 0)
            RemoveDanglingVias(board, history, touchedNets);

        // Only FinishRemaining enables this; FinishNet leaves other nets, GND included, untouched.
        if (bridgeGroundPours)
            BridgeGroundPours(board, history, width, gate, fineEscapeRequested);
        return placed;
    }

    /// <summary>
    /// Finds vias reported by the dangling-via rule (run with default settings) that belong to the
    /// given nets, whether or not this class placed them. It removes them all in one composite
    /// command, so a single Undo restores them all if the ratsnest count goes up.
    /// </summary>
    private static void RemoveDanglingVias(Board board, EditHistory history, HashSet<int> nets)
    {
        var dangling = new TorlaVo.Core.Drc.Rules.DanglingViaRule()
            .Check(board, new DrcSettings())
            .SelectMany(violation => violation.Items.OfType<Via>())
            .Where(via => nets.Contains(via.NetCode))
            .Distinct()
            .ToList();
        if (dangling.Count == 0)
            return;

        // Ratsnest count before removal, the reference for deciding whether to revert.
        var before = ConnectivityBuilder.Build(board, CoincidentToleranceNm).RatsnestLines.Count;
        var commands = new List<IEditCommand>();
        foreach (var via in dangling)
        {
            commands.Add(new RemoveFromListCommand<Via>(board.Vias, via, "Finisher dangling via"));
            // Each via is removed from both the via list and the file-ordered item list, keeping
            // the two lists consistent.
            commands.Add(new RemoveFromListCommand<object>(board.FileOrderedItems, via,
                "Finisher dangling via (file order)"));
        }

        history.Execute(new CompositeCommand("Finisher dangling-via cleanup", commands));
        // Removing a via that actually joined copper would reopen edges; in that case the whole
        // cleanup is reverted at once.
        if (ConnectivityBuilder.Build(board, CoincidentToleranceNm).RatsnestLines.Count > before)
            history.Undo();
    }

    /// <summary>
    /// Direction-sensitive: an edge reported A→B and the same edge reported B→A produce different
    /// keys.
    /// </summary>
    private static (int Net, long Ax, long Ay, long Bx, long By) EdgeKey(RatsnestLine line) =>
        (line.NetCode, line.Start.X, line.Start.Y, line.End.X, line.End.Y);

    /// <summary>
    /// After the ratsnest closure, ties up to two through-hole GND pads (ordered by Y, then X) to a
    /// nearby GND via with straight tracks on both outer copper layers.
    /// </summary>
    private static void BridgeGroundPours(
        Board board,
        EditHistory history,
        long width,
        DrcGate gate,
        bool fineEscape)
    {
        // The GND net is looked up by the exact name "GND"; a board without that net gets no
        // bridges.
        var gndNet = board.Nets.GetByName("GND")?.NetCode ?? -1;
        if (gndNet < 0)
            return;

        var pads = new List<(Vector2L Position, long HalfSize)>();
        foreach (var footprint in board.Footprints)
        foreach (var pad in footprint.Pads)
        {
            // Only through-hole GND pads qualify, since the bridge runs tracks on both outer
            // layers.
            if (pad.NetCode != gndNet || pad.Attribute != PadMountType.Pth)
                continue;
            pads.Add((pad.AbsolutePosition, PadHalfExtent(pad)));
        }

        // Ascending Y, then X, so the same board always bridges the same pads in the same order.
        pads.Sort(static (a, b) =>
        {
            var cmp = a.Position.Y.CompareTo(b.Position.Y);
            return cmp != 0 ? cmp : a.Position.X.CompareTo(b.Position.X);
        });

        var viaDiameterNm = ViaDiameterNm;

        var clearance = ResolveClearance(board);
        // The same eight directions as JogViaDirections, in the same order.
        var directions = new (long X, long Y)[]
        {
            (1, 0), (0, 1), (-1, 0), (0, -1), (1, 1), (-1, 1), (-1, -1), (1, -1),
        };

        var placed = 0;
        foreach (var pad in pads)
        {
            var padPos = pad.Position;
            // Checked before each pad, so the loop stops right after the second successful bridge.
            if (placed >= GroundBridgeCount)
                break;
            if (TryBridgeFromAnchor(
                    board,
                    history,
                    padPos,
                    directions,
                    viaRadius: viaDiameterNm / 2,
                    clearance,
                    width,
                    gndNet: gndNet,
                    gate,
                    fineEscape))
                placed++;
        }
    }

    /// <summary>
    /// Tries each direction in turn. It places a snapped via 1.8 mm from the pad centre and a
    /// straight track on F.Cu and on B.Cu back to the pad, then accepts the first arrangement the
    /// gate passes. Each rejected arrangement is undone by counting one Undo per committed edit.
    /// </summary>
    private static bool TryBridgeFromAnchor(
        Board board,
        EditHistory history,
        Vector2L padPos,
        (long X, long Y)[] directions,
        long viaRadius,
        long clearance,
        long width,
        int gndNet,
        DrcGate gate,
        bool fineEscape)
    {
        foreach (var (dx, dy) in directions)
        {
            // For (1, 1) the length is √2, so the via sits about 1_272_792 nm from the pad on each
            // axis before snapping.
            var length = Math.Sqrt(dx * dx + (double)dy * dy);
            var viaPos = DrillCandidate(board, new Vector2L(
                padPos.X + (long)(dx / length * GroundBridgeOffsetNm),
                padPos.Y + (long)(dy / length * GroundBridgeOffsetNm)));
            // A spot too close to other-net copper on either outer layer is skipped before
            // anything is committed.
            if (!DiscIsClear(board, viaPos, viaRadius, gndNet, clearance))
                continue;

            // The via always counts as one undo step. Each track adds 1 only if PlaceTrackPath
            // committed it; in fine-escape mode it may add 0.
            var undo = PlaceVia(board, history, viaPos, gndNet, ViaDiameterNm, ViaDrillNm);
            undo += PlaceTrackPath(board, history, padPos, viaPos, LayerIdExtensions.FrontCopper, width, gndNet, PathShape.Straight, fineEscape);
            undo += PlaceTrackPath(board, history, padPos, viaPos, LayerIdExtensions.BackCopper, width, gndNet, PathShape.Straight, fineEscape);
            // The gate alone decides acceptance, so a bridge where one of the two tracks was not
            // placed can still be kept.
            if (gate.IsClean())
                return true;
            UndoAll(history, undo);
        }

        return false;
    }

    /// <summary>
    /// Strategies are tried in a fixed order and the first accepted one wins: for coincident
    /// points, a via at the point; otherwise a direct track on a shared layer, then a via at one
    /// end plus a path on another layer, and finally a same-layer jog. Every rejected trial is
    /// undone before the next one starts.
    /// </summary>
    private static bool TryCloseEdge(
        Board board,
        EditHistory history,
        RatsnestLine edge,
        long width,
        DrcGate gate,
        (long DiameterNm, long DrillNm)[] viaSizes,
        bool fineEscape,
        CancellationToken cancellationToken)
    {
        var enabled = BoardEnabledLayers.CopperLayers(board);
        // These are the copper layers each cluster actually reaches at its endpoint, limited to
        // layers enabled on this board.
        var startLayers = LayersAt(edge.ClusterA, edge.Start).Intersection(enabled);
        var endLayers = LayersAt(edge.ClusterB, edge.End).Intersection(enabled);
        // When nothing recognisable touches an endpoint, the enabled outer layers are assumed, so
        // the later strategies still have layers to try.
        if (startLayers.IsEmpty)
            startLayers = LayerSet.ExternalCopperLayers.Intersection(enabled);
        if (endLayers.IsEmpty)
            endLayers = LayerSet.ExternalCopperLayers.Intersection(enabled);

        // Endpoints within 1 µm are treated as the same point; only via-based strategies apply to
        // them.
        var coincident = edge.Start.SquaredDistanceTo(edge.End) <= CoincidentToleranceNm * CoincidentToleranceNm;

        // Coincident endpoints are joined by a via at the point, or by a via stepped along a
        // touching track and a short path back, instead of a zero-length segment.
        if (coincident && TryBridgeLayersAtPoint(board, history, edge, edge.Start, startLayers, endLayers, width, gate, viaSizes, fineEscape))
            return true;

        var directLayers = startLayers.Intersection(endLayers);
        // Any stops at the first layer where a track path passes the gate; F.Cu is tried before
        // B.Cu, then inner layers.
        if (!coincident && PreferredLayerOrder(directLayers).Any(layer =>
                TryPlaceTrackPath(board, history, edge.Start, edge.End, layer, width, edge.NetCode, gate, fineEscape)))
        {
            return true;
        }

        if (!coincident)
        {
            // The nested loop visits layer pairs, but these sets make sure each via-at-end and
            // via-at-start variant is tried only once per layer.
            var viaLayersAtStart = new HashSet<LayerId>();
            var viaLayersAtEnd = new HashSet<LayerId>();
            foreach (var viaLayer in PreferredLayerOrder(startLayers))
                foreach (var jogLayer in PreferredLayerOrder(endLayers))
                {
                    // A layer both ends share was already tried as a direct path above.
                    if (viaLayer == jogLayer)
                        continue;
                    cancellationToken.ThrowIfCancellationRequested();

                    // Via at the end point and a path on the start cluster's layer. The through
                    // via then carries the connection to whatever layer the end cluster uses.
                    if (viaLayersAtStart.Add(viaLayer) &&
                        TryViaPlusPath(board, history, edge, edge.End, edge.Start, edge.End, viaLayer, width, gate, viaSizes, fineEscape))
                    {
                        return true;
                    }

                    // The mirror case: via at the start point and a path on a layer the end
                    // cluster reaches.
                    if (viaLayersAtEnd.Add(jogLayer) &&
                        TryViaPlusPath(board, history, edge, edge.Start, edge.Start, edge.End, jogLayer, width, gate, viaSizes, fineEscape))
                    {
                        return true;
                    }
                }
        }

        // Last resort: a same-layer jog through deterministic via spots near each endpoint.
        if (!coincident &&
            TrySameLayerJog(board, history, edge, startLayers, endLayers, width, gate, viaSizes, fineEscape))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Endpoint → pad-layer spur → via → jog-layer trunk → via → pad-layer spur → endpoint, with the
    /// trunk on another enabled outer copper layer.
    /// </summary>
    private static bool TrySameLayerJog(
        Board board,
        EditHistory history,
        RatsnestLine edge,
        LayerSet startLayers,
        LayerSet endLayers,
        long width,
        DrcGate gate,
        (long DiameterNm, long DrillNm)[] viaSizes,
        bool fineEscape)
    {
        var shared = startLayers.Intersection(endLayers);
        if (shared.IsEmpty)
            return false;

        // Resolved once per edge; the spot lists are rebuilt per via size because the clear radius
        // depends on the diameter.
        var clearance = ResolveClearance(board);
        foreach (var padLayer in PreferredLayerOrder(shared))
        {
            foreach (var jogLayer in PreferredLayerOrder(LayerSet.ExternalCopperLayers
                         .Intersection(BoardEnabledLayers.CopperLayers(board)).Without(padLayer)))
            {
                foreach (var (viaDiameterNm, drillNm) in viaSizes)
                {
                    var startSpots = JogViaSpots(board, edge.Start, edge.NetCode, viaDiameterNm / 2, clearance);
                    var endSpots = JogViaSpots(board, edge.End, edge.NetCode, viaDiameterNm / 2, clearance);
                    // Up to 8 × 8 spot pairs are tried, each with three trunk shapes and a full
                    // DRC run per trial, stopping at the first one accepted.
                    if (startSpots.Any(startVia =>
                            endSpots.Any(endVia =>
                                TryCommitJog(
                                    board,
                                    history,
                                    edge,
                                    startVia,
                                    endVia,
                                    padLayer,
                                    jogLayer,
                                    width,
                                    gate,
                                    viaDiameterNm,
                                    drillNm,
                                    fineEscape))))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// For each trunk shape, it places both vias, then straight spurs on the pad layer, then the
    /// trunk on the jog layer, and checks the whole set with one gate run. The undo counter
    /// collects every committed edit so a failed shape is removed completely before the next one.
    /// </summary>
    private static bool TryCommitJog(
        Board board,
        EditHistory history,
        RatsnestLine edge,
        Vector2L startVia,
        Vector2L endVia,
        LayerId padLayer,
        LayerId jogLayer,
        long width,
        DrcGate gate,
        long viaDiameterNm,
        long drillNm,
        bool fineEscape)
    {
        foreach (var shape in PathShapes)
        {
            var undo = PlaceVia(board, history, startVia, edge.NetCode, viaDiameterNm, drillNm);
            undo += PlaceVia(board, history, endVia, edge.NetCode, viaDiameterNm, drillNm);
            // The && short-circuits, so if the first spur fails, the second is never placed.
            var spursPlaced =
                TryPlaceJogSpur(board, history, edge.Start, startVia, padLayer, width, edge.NetCode, fineEscape, ref undo) &&
                TryPlaceJogSpur(board, history, edge.End, endVia, padLayer, width, edge.NetCode, fineEscape, ref undo);
            // With no spurs the trunk is skipped and counted as 0, so the checks below reject the
            // attempt.
            var trunk = spursPlaced
                ? PlaceTrackPath(board, history, startVia, endVia, jogLayer, width, edge.NetCode, shape, fineEscape)
                : 0;
            undo += trunk;
            if (spursPlaced && trunk > 0 && gate.IsClean())
                return true;
            UndoAll(history, undo);
        }

        return false;
    }

    /// <summary>
    /// Adds a straight spur from an endpoint to its via and adds its edit count to the shared undo
    /// counter. A via sitting on the endpoint needs no spur and counts as success with no edit.
    /// </summary>
    private static bool TryPlaceJogSpur(
        Board board,
        EditHistory history,
        Vector2L endpoint,
        Vector2L viaPos,
        LayerId layer,
        long width,
        int netCode,
        bool fineEscape,
        ref int undo)
    {
        if (endpoint.SquaredDistanceTo(viaPos) <= CoincidentToleranceNm * CoincidentToleranceNm)
            return true;

        var placed = PlaceTrackPath(board, history, endpoint, viaPos, layer, width, netCode, PathShape.Straight, fineEscape);
        undo += placed;
        return placed > 0;
    }

    /// <summary>
    /// Via spots around an endpoint: the endpoint itself plus clear spots stepped outward along
    /// eight compass directions, so a jog can step past DRC-blocked positions.
    /// </summary>
    private static List<Vector2L> JogViaSpots(Board board, Vector2L point, int netCode, long viaRadius, long clearance)
    {
        var spots = new List<Vector2L>();
        var direct = DrillCandidate(board, point);
        if (DiscIsClear(board, direct, viaRadius, netCode, clearance))
            spots.Add(direct);

        for (var offset = JogViaFirstOffsetNm; offset <= JogViaMaxOffsetNm && spots.Count < MaxJogViaSpotsPerEndpoint; offset += JogViaOffsetStepNm)
        {
            foreach (var (dx, dy) in JogViaDirections)
            {
                if (spots.Count >= MaxJogViaSpotsPerEndpoint)
                    break;
                var length = Math.Sqrt((double)dx * dx + (double)dy * dy);
                var candidate = DrillCandidate(board, new Vector2L(
                    point.X + (long)(dx / length * offset),
                    point.Y + (long)(dy / length * offset)));
                if (DiscIsClear(board, candidate, viaRadius, netCode, clearance))
                    spots.Add(candidate);
            }
        }

        return spots;
    }

    private static bool TryViaPlusPath(
        Board board,
        EditHistory history,
        RatsnestLine edge,
        Vector2L viaPos,
        Vector2L pathStart,
        Vector2L pathEnd,
        LayerId pathLayer,
        long width,
        DrcGate gate,
        (long DiameterNm, long DrillNm)[] viaSizes,
        bool fineEscape)
    {
        // The via is snapped to the drill grid, and any path end given as the raw via position is
        // moved with it, so the track ends exactly at the via centre.
        var placedViaPos = DrillCandidate(board, viaPos);
        if (pathStart == viaPos)
            pathStart = placedViaPos;
        if (pathEnd == viaPos)
            pathEnd = placedViaPos;
        viaPos = placedViaPos;

        // Every via size is tried against every shape, standard size first; a via left without a
        // committed path is undone with it.
        foreach (var (viaDiameterNm, drillNm) in viaSizes)
        foreach (var shape in PathShapes)
        {
            var viaUndo = PlaceVia(board, history, viaPos, edge.NetCode, viaDiameterNm, drillNm);
            var pathUndo = PlaceTrackPath(board, history, pathStart, pathEnd, pathLayer, width, edge.NetCode, shape, fineEscape);
            if (pathUndo > 0 && gate.IsClean())
                return true;
            UndoAll(history, viaUndo + pathUndo);
        }

        return false;
    }

    /// <summary>
    /// First tries a plain via at the snapped point for each size. Failing that, it walks along
    /// each same-net track touching the point, placing a via at stepped offsets and running a path
    /// from the via back to the point on a layer other than the track's.
    /// </summary>
    private static bool TryBridgeLayersAtPoint(
        Board board,
        EditHistory history,
        RatsnestLine edge,
        Vector2L point,
        LayerSet startLayers,
        LayerSet endLayers,
        long width,
        DrcGate gate,
        (long DiameterNm, long DrillNm)[] viaSizes,
        bool fineEscape)
    {
        foreach (var (viaDiameterNm, drillNm) in viaSizes)
        {
            var undo = PlaceVia(board, history, DrillCandidate(board, point), edge.NetCode, viaDiameterNm, drillNm);
            if (gate.IsClean())
                return true;
            UndoAll(history, undo);
        }

        var clearance = ResolveClearance(board);
        // The list is copied first because the loop commits tracks to board.Tracks while walking
        // it.
        foreach (var track in NetTracksTouching(board, edge.NetCode, point).ToList())
        {
            // The track end nearer the point is treated as attached; the walk heads toward the
            // other end.
            var attached = track.Start.SquaredDistanceTo(point) <= track.End.SquaredDistanceTo(point)
                ? track.Start
                : track.End;
            var other = attached == track.Start ? track.End : track.Start;
            var length = attached.DistanceTo(other);
            // Tracks shorter than 1 nm are skipped, avoiding a division by a near-zero length.
            if (length < 1.0)
                continue;

            var ux = (other.X - attached.X) / length;
            var uy = (other.Y - attached.Y) / length;
            var offsetNm = JogViaFirstOffsetNm;
            // Offsets are measured from the point and stop at the track's length. For a 2_000_000
            // nm track the offsets are 750_000, 1_000_000, … 2_000_000 nm, six positions.
            while (offsetNm <= (long)length)
            {
                var viaPos = DrillCandidate(board, new Vector2L(
                    point.X + (long)(ux * offsetNm),
                    point.Y + (long)(uy * offsetNm)));
                foreach (var (viaDiameterNm, drillNm) in viaSizes)
                {
                    if (!DiscIsClear(board, viaPos, viaDiameterNm / 2, edge.NetCode, clearance))
                        continue;
                    // The path must avoid the track's own layer. If the endpoint layers offer
                    // nothing else, the outer layers other than the track's are used.
                    var jogLayers = startLayers.Union(endLayers).Without(track.Layer);
                    if (jogLayers.IsEmpty)
                        jogLayers = LayerSet.ExternalCopperLayers.Without(track.Layer);
                    foreach (var jogLayer in PreferredLayerOrder(jogLayers))
                    foreach (var shape in PathShapes)
                    {
                        var viaUndo = PlaceVia(board, history, viaPos, edge.NetCode, viaDiameterNm, drillNm);
                        var pathUndo = PlaceTrackPath(board, history, viaPos, point, jogLayer, width, edge.NetCode, shape, fineEscape);
                        if (pathUndo > 0 && gate.IsClean())
                            return true;
                        UndoAll(history, viaUndo + pathUndo);
                    }
                }

                offsetNm += JogViaOffsetStepNm;
            }
        }

        return false;
    }

    /// <summary>
    /// Lazily yields same-net tracks whose start or end lies within half the track width plus 1 µm
    /// of the point.
    /// </summary>
    private static IEnumerable<Track> NetTracksTouching(Board board, int netCode, Vector2L point)
    {
        var tol = CoincidentToleranceNm;
        foreach (var track in board.Tracks)
        {
            if (track.NetCode != netCode)
                continue;
            var reach = track.Width / 2 + tol;
            var limit = reach * reach;
            if (track.Start.SquaredDistanceTo(point) > limit && track.End.SquaredDistanceTo(point) > limit)
                continue;
            yield return track;
        }
    }

    /// <summary>
    /// Coincident endpoints count as connected without any edit. Otherwise each shape is committed
    /// and checked in turn, and a rejected shape is undone before the next.
    /// </summary>
    private static bool TryPlaceTrackPath(
        Board board,
        EditHistory history,
        Vector2L start,
        Vector2L end,
        LayerId layer,
        long width,
        int netCode,
        DrcGate gate,
        bool fineEscape)
    {
        if (start.SquaredDistanceTo(end) <= CoincidentToleranceNm * CoincidentToleranceNm)
            return true;

        foreach (var shape in PathShapes)
        {
            var placed = PlaceTrackPath(board, history, start, end, layer, width, netCode, shape, fineEscape);
            if (placed > 0 && gate.IsClean())
                return true;
            UndoAll(history, placed);
        }

        return false;
    }

    /// <summary>Commits the tracks of one path shape as a single edit; 1 if committed, 0 if the shape was degenerate or unsafe.</summary>
    internal static int PlaceTrackPath(
        Board board,
        EditHistory history,
        Vector2L start,
        Vector2L end,
        LayerId layer,
        long width,
        int netCode,
        PathShape shape,
        bool fineEscape)
    {
        if (start.SquaredDistanceTo(end) <= CoincidentToleranceNm * CoincidentToleranceNm)
            return 0;

        if (LayerIdExtensions.IsInnerCopperLayer(layer) &&
            board.Zones.Any(z => z.Layers.Contains(layer)))
        {
            // Inner copper layers that carry a zone are kept free of finisher tracks.
            return 0;
        }

        var clearance = ResolveClearance(board);
        var halfWidth = width / 2;
        switch (shape)
        {
            case PathShape.Straight:
                if (fineEscape && !SegmentClearsNoNetPads(board, start, end, halfWidth, layer, clearance))
                    return 0;
                CommitTracks(board, history, new[] { (start, end) }, layer, width, netCode);
                return 1;
            case PathShape.CornerHV:
                // Horizontal leg first. From (0, 0) to (5, 3) the corner is (5, 0). If the ends
                // share an X or Y coordinate, the corner equals an end and the shape is refused,
                // leaving only Straight.
                var cornerHv = new Vector2L(end.X, start.Y);
                if (cornerHv == start || cornerHv == end)
                    return 0;
                if (fineEscape &&
                    (!SegmentClearsNoNetPads(board, start, cornerHv, halfWidth, layer, clearance) ||
                     !SegmentClearsNoNetPads(board, cornerHv, end, halfWidth, layer, clearance)))
                {
                    return 0;
                }
                CommitTracks(board, history, new[] { (start, cornerHv), (cornerHv, end) }, layer, width, netCode);
                return 1;
            case PathShape.CornerVH:
                // Vertical leg first: from (0, 0) to (5, 3) the corner is (0, 3).
                var cornerVh = new Vector2L(start.X, end.Y);
                if (cornerVh == start || cornerVh == end)
                    return 0;
                if (fineEscape &&
                    (!SegmentClearsNoNetPads(board, start, cornerVh, halfWidth, layer, clearance) ||
                     !SegmentClearsNoNetPads(board, cornerVh, end, halfWidth, layer, clearance)))
                {
                    return 0;
                }
                CommitTracks(board, history, new[] { (start, cornerVh), (cornerVh, end) }, layer, width, netCode);
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// All segments of one path go into one composite, each added to the track list and the
    /// file-ordered list, so a single Undo removes the whole path.
    /// </summary>
    private static void CommitTracks(
        Board board,
        EditHistory history,
        IReadOnlyList<(Vector2L Start, Vector2L End)> segments,
        LayerId layer,
        long width,
        int netCode)
    {
        var commands = new List<IEditCommand>(segments.Count * 2);
        foreach (var (start, end) in segments)
        {
            var track = new Track
            {
                Start = start,
                End = end,
                Width = width,
                Layer = layer,
                NetCode = netCode,
            };
            commands.Add(new AddToListCommand<Track>(board.Tracks, track, "Finisher track"));
            commands.Add(new AddToListCommand<object>(board.FileOrderedItems, track, "Finisher track (file order)"));
        }

        history.Execute(new CompositeCommand("Finisher tracks", commands));
    }

    private static int PlaceVia(
        Board board,
        EditHistory history,
        Vector2L position,
        int netCode,
        long diameterNm,
        long drillNm)
    {
        // A via must already sit on the snap grid. An unsnapped position throws instead of
        // silently moving the via away from the tracks aimed at it.
        if (position != DrillCandidate(board, position))
            throw new InvalidOperationException("A generated physical-stack via must be evaluated on the manufacturing drill grid before placement.");

        var via = BuildVia(position, netCode, diameterNm, drillNm);
        var commands = new List<IEditCommand>
        {
            new AddToListCommand<Via>(board.Vias, via, "Finisher via"),
            new AddToListCommand<object>(board.FileOrderedItems, via, "Finisher via (file order)"),
        };
        history.Execute(new CompositeCommand("Finisher via", commands));
        // One Execute, so callers count exactly one Undo per via.
        return 1;
    }

    /// <summary>
    /// Snaps a proposed via center to the 1 µm grid, rounding halves away from zero.
    /// Boards without a stackup keep the point unchanged.
    /// </summary>
    internal static Vector2L DrillCandidate(Board board, Vector2L point)
    {
        if (board.Stackup.Layers.Count == 0)
            return point;

        // Decimal division avoids floating-point error, and checked throws on overflow. For
        // example, 1_499 becomes 1_000, 1_500 becomes 2_000, and -1_500 becomes -2_000.
        static long Snap(long value) => checked(
            (long)decimal.Round(value / (decimal)CoincidentToleranceNm, 0, MidpointRounding.AwayFromZero) *
            CoincidentToleranceNm);
        return new Vector2L(Snap(point.X), Snap(point.Y));
    }

    private static void UndoAll(EditHistory history, int count)
    {
        for (var i = 0; i < count; i++)
            history.Undo();
    }

    /// <summary>
    /// Builds a through via from F.Cu to B.Cu with a circular copper pad of the given diameter on
    /// just those two layers and a round drill.
    /// </summary>
    private static Via BuildVia(Vector2L position, int netCode, long diameterNm, long drillNm)
    {
        var via = new Via
        {
            Position = position,
            ViaType = ViaType.Through,
            TopLayer = LayerIdExtensions.FrontCopper,
            BottomLayer = LayerIdExtensions.BackCopper,
            Layer = LayerIdExtensions.FrontCopper,
            NetCode = netCode,
        };
        via.Padstack.Layers = LayerSet.Of(LayerIdExtensions.FrontCopper, LayerIdExtensions.BackCopper);
        foreach (var layer in new[] { LayerIdExtensions.FrontCopper, LayerIdExtensions.BackCopper })
        {
            via.Padstack.CopperLayers[layer] = new CopperLayerProps
            {
                Shape = new ShapeProps
                {
                    Shape = PadShape.Circle,
                    Size = new Vector2L(diameterNm, diameterNm),
                },
            };
        }

        via.Padstack.Drill = new DrillProps
        {
            Shape = PadDrillShape.Circle,
            Size = new Vector2L(drillNm, drillNm),
        };
        return via;
    }

    /// <summary>
    /// A via disc is clear when, on both outer layers, every other-net track, arc, via and pad is
    /// at least the clearance plus the radius away, plus the obstacle's half-width for capsules and
    /// discs. For example, radius 400_000, clearance 200_000 and a 250_000-wide track give a limit
    /// of 725_000 nm from the track centreline; exactly that distance still passes.
    /// </summary>
    internal static bool DiscIsClear(
        Board board,
        Vector2L center,
        long radius,
        int netCode,
        long clearance)
    {
        foreach (var layer in new[] { LayerIdExtensions.FrontCopper, LayerIdExtensions.BackCopper })
        foreach (var obstacle in OtherNetCopper(board, layer, netCode))
        {
            // Rectangles measure the true distance to their outline, so no half-width is added for
            // them.
            var limit = obstacle.Shape == ObstacleShape.Rect
                ? clearance + radius
                : clearance + radius + obstacle.HalfWidth;
            var limitSq = limit * limit;
            var distSq = obstacle.Shape switch
            {
                ObstacleShape.Disc => center.SquaredDistanceTo(obstacle.A),
                ObstacleShape.Rect => SquaredPointToRectDistance(center, obstacle.A, obstacle.HalfX, obstacle.HalfY, obstacle.Orientation),
                _ => SegmentGeometry.SquaredPointToSegmentDistance(center, obstacle.A, obstacle.B),
            };
            if (distSq < limitSq)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Checks one track segment only against net-0 pads on its layer, using the same limit rule as
    /// DiscIsClear with the track's half width.
    /// </summary>
    internal static bool SegmentClearsNoNetPads(
        Board board,
        Vector2L a,
        Vector2L b,
        long halfWidth,
        LayerId layer,
        long clearance)
    {
        foreach (var footprint in board.Footprints)
        foreach (var pad in footprint.Pads)
        {
            if (pad.NetCode != 0)
                continue;
            if (!EffectivePadCopperLayers(pad).Contains(layer))
                continue;
            // When the pad has no properties for this layer, its first copper properties stand in
            // for the shape.
            var copperProps = pad.Padstack.GetCopperProps(layer) ?? pad.Padstack.CopperLayers.Values.FirstOrDefault();
            if (copperProps is null)
                continue;
            var shape = copperProps.Shape;
            if (shape.Size.X <= 0 || shape.Size.Y <= 0)
                continue;

            var obstacle = PadObstacle(pad, footprint, shape);
            var limit = obstacle.Shape == ObstacleShape.Rect
                ? clearance + halfWidth
                : clearance + halfWidth + obstacle.HalfWidth;
            var limitSq = limit * limit;
            var distSq = obstacle.Shape switch
            {
                ObstacleShape.Disc => SegmentGeometry.SquaredPointToSegmentDistance(obstacle.A, a, b),
                ObstacleShape.Rect => SquaredSegmentToRectDistance(a, b, obstacle.A, obstacle.HalfX, obstacle.HalfY, obstacle.Orientation),
                _ => SegmentGeometry.SquaredSegmentToSegmentDistance(a, b, obstacle.A, obstacle.B),
            };
            if (distSq < limitSq)
                return false;
        }

        return true;
    }

    private static long SquaredSegmentToRectDistance(
        Vector2L a,
        Vector2L b,
        Vector2L center,
        long hx,
        long hy,
        Angle orientation)
    {
        // Both ends are rotated into the rectangle's own frame, making it axis-aligned around the
        // origin.
        var a0 = Vector2L.Rotate(a - center, -orientation);
        var b0 = Vector2L.Rotate(b - center, -orientation);
        // An endpoint inside the rectangle means overlap. A segment crossing the rectangle without
        // an endpoint inside meets one of its edges, which the edge distances below cover.
        if ((Math.Abs(a0.X) <= hx && Math.Abs(a0.Y) <= hy) ||
            (Math.Abs(b0.X) <= hx && Math.Abs(b0.Y) <= hy))
        {
            return 0;
        }

        var c1 = new Vector2L(-hx, -hy);
        var c2 = new Vector2L(hx, -hy);
        var c3 = new Vector2L(hx, hy);
        var c4 = new Vector2L(-hx, hy);
        return (long)Math.Min(
            Math.Min(SegmentGeometry.SquaredSegmentToSegmentDistance(a0, b0, c1, c2),
                SegmentGeometry.SquaredSegmentToSegmentDistance(a0, b0, c2, c3)),
            Math.Min(SegmentGeometry.SquaredSegmentToSegmentDistance(a0, b0, c3, c4),
                SegmentGeometry.SquaredSegmentToSegmentDistance(a0, b0, c4, c1)));
    }

    /// <summary>
    /// Squared distance from a point to a rotated rectangle, zero inside. For example, half sizes
    /// 500 × 300 and a local point (800, 100) give dx 300 and dy 0, so 90_000.
    /// </summary>
    private static long SquaredPointToRectDistance(
        Vector2L p,
        Vector2L center,
        long hx,
        long hy,
        Angle orientation)
    {
        var local = Vector2L.Rotate(p - center, -orientation);
        var dx = Math.Max(Math.Abs(local.X) - hx, 0);
        var dy = Math.Max(Math.Abs(local.Y) - hy, 0);
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Lazily yields copper obstacles from other nets on one layer. Arcs are represented by the
    /// straight chord between their ends, and vias count on every layer asked for.
    /// </summary>
    private static IEnumerable<CopperObstacle> OtherNetCopper(Board board, LayerId layer, int netCode)
    {
        foreach (var track in board.Tracks)
        {
            if (track.NetCode == netCode || track.Layer != layer)
                continue;
            yield return new CopperObstacle(track.Start, track.End, track.Width / 2, ObstacleShape.Capsule);
        }

        foreach (var arc in board.Arcs)
        {
            if (arc.NetCode == netCode || arc.Layer != layer)
                continue;
            yield return new CopperObstacle(arc.Start, arc.End, arc.Width / 2, ObstacleShape.Capsule);
        }

        foreach (var via in board.Vias)
        {
            if (via.NetCode == netCode)
                continue;
            var copperProps = via.Padstack.GetCopperProps(layer) ?? via.Padstack.CopperLayers.Values.FirstOrDefault();
            // Via size comes from the layer's properties, else the first available, else the
            // standard 800 µm diameter.
            var diameter = copperProps?.Shape.Size.X ?? ViaDiameterNm;
            yield return new CopperObstacle(via.Position, via.Position, diameter / 2, ObstacleShape.Disc);
        }

        foreach (var footprint in board.Footprints)
        foreach (var pad in footprint.Pads)
        {
            // Pads are skipped when they share the net or do not reach this layer by
            // EffectivePadCopperLayers.
            if (pad.NetCode == netCode || !EffectivePadCopperLayers(pad).Contains(layer))
                continue;
            var copperProps = pad.Padstack.GetCopperProps(layer) ?? pad.Padstack.CopperLayers.Values.FirstOrDefault();
            var shape = copperProps?.Shape;
            if (shape is null || shape.Size.X <= 0 || shape.Size.Y <= 0)
                continue;
            yield return PadObstacle(pad, footprint, shape);
        }
    }

    /// <summary>
    /// Places the pad shape on the board using the footprint and pad rotations combined and the
    /// rotated shape offset. Circles become discs, ovals become capsules, and every other shape
    /// becomes a rotated rectangle.
    /// </summary>
    private static CopperObstacle PadObstacle(Pad pad, Footprint fp, ShapeProps shape)
    {
        var absPos = pad.AbsolutePosition;
        var sx = shape.Size.X;
        var sy = shape.Size.Y;
        var combinedAngle = new Angle(fp.Orientation.Degrees + pad.Orientation.Degrees);
        var offset = Vector2L.Rotate(shape.Offset, combinedAngle);
        var center = absPos + offset;

        if (shape.Shape == PadShape.Circle)
            return new CopperObstacle(center, center, sx / 2, ObstacleShape.Disc);

        if (shape.Shape == PadShape.Oval)
        {
            long pill;
            Vector2L c1;
            Vector2L c2;
            // The capsule runs along the longer axis. A 1_600_000 × 1_000_000 oval gives ends at
            // ±300_000 on X with radius 500_000.
            if (sx > sy)
            {
                var half = (sx - sy) / 2;
                pill = sy / 2;
                c1 = new Vector2L(-half, 0);
                c2 = new Vector2L(half, 0);
            }
            else
            {
                var half = (sy - sx) / 2;
                pill = sx / 2;
                c1 = new Vector2L(0, -half);
                c2 = new Vector2L(0, half);
            }

            var a = center + Vector2L.Rotate(c1, combinedAngle);
            var b = center + Vector2L.Rotate(c2, combinedAngle);
            return new CopperObstacle(a, b, pill, ObstacleShape.Capsule);
        }

        return new CopperObstacle(center, center, 0, ObstacleShape.Rect, sx / 2, sy / 2, combinedAngle);
    }

    /// <summary>
    /// Collects the copper layers that a cluster's items reach at a given point. Track and arc
    /// ends, vias and pad centres count when within half their size plus 1 µm of the point.
    /// </summary>
    private static LayerSet LayersAt(CopperCluster cluster, Vector2L point)
    {
        var layers = LayerSet.Empty;
        var tol = CoincidentToleranceNm;
        foreach (var item in cluster.Items)
        {
            switch (item)
            {
                case Track track when Touches(track.Start, point, track.Width, tol) ||
                                      Touches(track.End, point, track.Width, tol):
                    layers = layers.With(track.Layer);
                    break;
                case TrackArc arc when Touches(arc.Start, point, arc.Width, tol) ||
                                  Touches(arc.End, point, arc.Width, tol):
                    layers = layers.With(arc.Layer);
                    break;
                // The standard via diameter sets the reach for every via, whatever its real size.
                case Via via when Touches(via.Position, point, ViaDiameterNm, tol):
                    layers = layers.Union(LayerSet.Of(via.TopLayer, via.BottomLayer));
                    // A through via adds both outer layers even if its recorded top and bottom
                    // layers differ.
                    if (via.ViaType == ViaType.Through)
                        layers = layers.Union(LayerSet.ExternalCopperLayers);
                    break;
                case Pad pad:
                    var center = pad.AbsolutePosition;
                    // The reach is at least 1 µm, so pads without copper properties still match a
                    // point on their centre.
                    var extent = Math.Max(PadHalfExtent(pad), tol);
                    if (Touches(center, point, extent * 2, tol))
                        layers = layers.Union(EffectivePadCopperLayers(pad));
                    break;
            }
        }

        return layers.Intersection(LayerSet.AllCopperLayers);
    }

    private static bool Touches(Vector2L itemPoint, Vector2L target, long itemWidth, long tol)
    {
        var r = itemWidth / 2 + tol;
        return itemPoint.SquaredDistanceTo(target) <= r * r;
    }

    /// <summary>
    /// Half the larger dimension of the F.Cu shape, or of the first copper shape if F.Cu has none;
    /// 0 when the pad has no copper properties.
    /// </summary>
    private static long PadHalfExtent(Pad pad)
    {
        var copperProps = pad.Padstack.GetCopperProps(LayerIdExtensions.FrontCopper) ??
                          pad.Padstack.CopperLayers.Values.FirstOrDefault();
        if (copperProps is null)
            return 0;
        return Math.Max(copperProps.Shape.Size.X, copperProps.Shape.Size.Y) / 2;
    }

    /// <summary>F.Cu before B.Cu before any further (inner) layer, so 4-layer attempts stay on outer pairs first.</summary>
    private static IEnumerable<LayerId> PreferredLayerOrder(LayerSet layers)
    {
        if (layers.Contains(LayerIdExtensions.FrontCopper))
            yield return LayerIdExtensions.FrontCopper;
        if (layers.Contains(LayerIdExtensions.BackCopper))
            yield return LayerIdExtensions.BackCopper;
        // Layers other than F.Cu and B.Cu follow in the set's own enumeration order.
        foreach (var layer in layers)
        {
            if (layer != LayerIdExtensions.FrontCopper && layer != LayerIdExtensions.BackCopper)
                yield return layer;
        }
    }

    /// <summary>
    /// Priority: the Default net class's positive clearance, then the board's positive minimum
    /// copper clearance, then 200 µm.
    /// </summary>
    private static long ResolveClearance(Board board)
    {
        if (board.NetClasses.TryGetValue("Default", out var netClass) &&
            netClass.Clearance is { } ncClearance &&
            ncClearance > 0)
        {
            return ncClearance;
        }

        return board.Setup.MinCopperClearance > 0 ? board.Setup.MinCopperClearance : DefaultClearanceNm;
    }

    /// <summary>
    /// Three sources in turn: copper layers in the padstack layer set, then copper layers that have
    /// properties, then the pad's own layer if it has a positive-size shape there. Empty when none
    /// apply.
    /// </summary>
    private static LayerSet EffectivePadCopperLayers(Pad pad)
    {
        var padstackCopper = pad.Padstack.Layers.Intersection(LayerSet.AllCopperLayers);
        if (!padstackCopper.IsEmpty)
            return padstackCopper;

        var fromProps = LayerSet.Empty;
        foreach (var layer in pad.Padstack.CopperLayers.Keys.Where(l => l.IsCopperLayer()))
            fromProps = fromProps.With(layer);
        if (!fromProps.IsEmpty)
            return fromProps;

        if (pad.Layer.IsCopperLayer() &&
            pad.Padstack.GetCopperProps(pad.Layer) is { Shape.Size.X: > 0, Shape.Size.Y: > 0 })
        {
            return LayerSet.Empty.With(pad.Layer);
        }

        return fromProps;
    }

    /// <summary>
    /// Accepts an edit only if it introduces no error-severity violation beyond those present
    /// when the gate was created.
    /// </summary>
    private sealed class DrcGate
    {
        /// <summary>
        /// Full-mode settings without zone refill or error limits, with the board's mode, severity
        /// overrides and exclusions copied in.
        /// </summary>
        private readonly DrcSettings _settings;
        private readonly Board _board;
        private readonly bool _excludeConnectivity;
        /// <summary>
        /// IDs of error-level violations already present when the gate was built; errors with these
        /// IDs never block an edit.
        /// </summary>
        private readonly HashSet<string> _baselineErrorIds;
        private readonly DrcEngine _engine = DrcEngine.CreateDefault();

        public DrcGate(Board board, bool excludeConnectivity = false)
        {
            _board = board;
            _excludeConnectivity = excludeConnectivity;
            _settings = new DrcSettings
            {
                Mode = DrcMode.Full,
                RefillZonesBeforeCheck = false,
                ApplyErrorLimits = false,
            };
            if (board.DrcSettings is { } boardSettings)
            {
                _settings.Mode = boardSettings.Mode;
                foreach (var pair in boardSettings.SeverityOverrides)
                    _settings.SeverityOverrides[pair.Key] = pair.Value;
                foreach (var id in boardSettings.ExcludedViolationIds)
                    _settings.ExcludedViolationIds.Add(id);
            }

            _baselineErrorIds = ErrorIds(_engine.Run(board, _settings));
        }

        /// <summary>
        /// Runs the whole DRC engine on every call, which dominates each trial's cost. An edit
        /// passes when every error ID it produces was already in the baseline.
        /// </summary>
        public bool IsClean()
        {
            var result = _engine.Run(_board, _settings);
            return !ErrorIds(result).Any(id => !_baselineErrorIds.Contains(id));
        }

        /// <summary>
        /// Keeps only non-excluded error-severity violations and, in fine-escape mode, drops the
        /// "unconnected_items" rule, compared by ordinal violation ID.
        /// </summary>
        private HashSet<string> ErrorIds(DrcResult result) =>
            result.Violations
                .Where(v => v.Severity == DrcSeverity.Error &&
                            !v.IsExcluded &&
                            (!_excludeConnectivity || !string.Equals(v.RuleId, "unconnected_items", StringComparison.Ordinal)))
                .Select(v => v.ViolationId)
                .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Capsules use A, B and HalfWidth; discs use A and HalfWidth; rectangles use A as centre with
    /// HalfX, HalfY and Orientation, and a HalfWidth of 0.
    /// </summary>
    private readonly record struct CopperObstacle(
        Vector2L A,
        Vector2L B,
        long HalfWidth,
        ObstacleShape Shape,
        long HalfX = 0,
        long HalfY = 0,
        Angle Orientation = default);

    private enum ObstacleShape
    {
        Capsule,
        Disc,
        Rect,
    }

    /// <summary>
    /// Straight is one segment; CornerHV runs horizontally then vertically, and CornerVH vertically
    /// then horizontally.
    /// </summary>
    internal enum PathShape
    {
        Straight,
        CornerHV,
        CornerVH,
    }
}

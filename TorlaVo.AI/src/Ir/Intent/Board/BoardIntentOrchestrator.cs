using Serilog;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>One board generated under a board intent: the intent it was placed under, whether the
/// guard accepted it, the guard's reasons (rejections, or proxy disagreements on an accepted board)
/// and the board file.</summary>
public sealed record BoardIntentCompileOutcome(
    ReconciledBoardIntent Intent, bool IntentAccepted, IReadOnlyList<string> GuardReasons, string BoardPath);

/// <summary>
/// What the board intent orchestration shipped: the outcome, where its plan came from
/// (<see cref="PlanSources"/>), every author attempt, how many author rounds ran, and the routing of
/// the board that ships.
/// </summary>
public sealed record BoardIntentOrchestrationResult(
    BoardIntentCompileOutcome Outcome,
    string PlanSource,
    IReadOnlyList<string> AuthorAttempts,
    int RefineRounds,
    BoardRouteOutcome ShippedRouteOutcome);

/// <summary>
/// The board counterpart of <see cref="LayoutIntentOrchestrator"/>: the C0 floor (the board
/// generated with no intent) -&gt; the deterministic floorplan read off the floor -&gt; cache-hit -&gt;
/// author/check loop. Each candidate is placed by <see cref="BoardGenerator"/> under the ambient
/// <see cref="BoardIntentContext"/>, routed, and checked against the floor: a candidate that leaves
/// more connections unrouted or adds clearance violations is rejected; a longer ratsnest is only a
/// proxy disagreement. The author is called at most <c>budget</c> times.
/// </summary>
internal static class BoardIntentOrchestrator
{
    /// <summary>The refine-round cap: the initial authoring round plus at most this many refine rounds.</summary>
    public const int MaxRefineRounds = 2;

    private static readonly ILogger s_log = Log.Logger.ForContext(typeof(BoardIntentOrchestrator));

    /// <summary>A generated board: its outcome, its routing, its ratsnest length and its bytes (all
    /// candidates write the same file, so the shipped one is written back at the end).</summary>
    private sealed record Candidate(BoardIntentCompileOutcome Outcome, BoardRouteOutcome Routing, double MstMm, byte[] Bytes);

    public static async Task<BoardIntentOrchestrationResult> CompileWithMechanicalContextAsync(
        string projectDir,
        string boardFileStem,
        BoardDesign design,
        LibraryService library,
        IBoardIntentAuthor? author,
        ILlmBudget budget,
        ResolvedBoardMechanicalContext mechanical,
        bool includeDeterministicFloorplan,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardFileStem);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(mechanical);
        ct.ThrowIfCancellationRequested();

        var blocks = ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design);
        var (floor, floorBoard) = await GenerateAsync(projectDir, boardFileStem, design, library, mechanical,
            ReconciledBoardIntent.Empty, ct).ConfigureAwait(false);
        if (blocks.Count == 0)
            return Ship(floor, PlanSources.None, [], 0);

        var baseline = DeterministicBaseline(design, blocks, floorBoard, floor.MstMm);
        Candidate? deterministic = null;
        if (includeDeterministicFloorplan)
        {
            var intent = BoardIntentReconciler.Reconcile(design, blocks,
                new BoardLayoutIntentPlan { ConnectorEdges = baseline.Edges, Regions = baseline.Reference.Regions });
            deterministic = await TryCandidateAsync(projectDir, boardFileStem, design, library, mechanical, intent, floor, "deterministic floorplan", ct)
                .ConfigureAwait(false);
        }

        var signature = BoardIntentSignature.For(design, mechanical.IdentityHash);
        BoardLayoutIntentPlan? cached = null;
        try
        {
            cached = await BoardIntentPlanStore.TryLoadAsync(projectDir, signature, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            s_log.Warning(ex, "Failed to read the cached board-intent plan for signature {Signature}; treating as a miss.", signature);
        }

        if (cached is not null)
        {
            var fromCache = await TryCandidateAsync(projectDir, boardFileStem, design, library, mechanical,
                BoardIntentReconciler.Reconcile(design, blocks, cached), floor, "cached plan", ct).ConfigureAwait(false);
            if (fromCache.Outcome.IntentAccepted)
                return Ship(fromCache, PlanSources.Cache, [], 0);
            await BestEffortAsync(() => BoardIntentPlanStore.EvictAsync(projectDir, signature),
                "Failed to evict the rejected cached board-intent plan", signature).ConfigureAwait(false);
        }

        // With no author, or no budget left, the deterministic floorplan (when on) or the floor ships.
        // A rejected deterministic floorplan leaves the floor to ship, carrying its reasons.
        var fallback = deterministic switch
        {
            { Outcome.IntentAccepted: true } => deterministic,
            { } rejected => floor with { Outcome = floor.Outcome with { GuardReasons = rejected.Outcome.GuardReasons } },
            null => floor,
        };
        var fallbackSource = ReferenceEquals(fallback, deterministic) ? PlanSources.Deterministic : PlanSources.None;
        if (author is null || !budget.TryReserve())
            return Ship(fallback, fallbackSource, [], 0);

        List<string> attempts = [];
        IReadOnlyList<string>? guardFindings = null;
        Candidate? lastRejected = null;
        int round = 0;
        while (true)
        {
            var authored = await author.AuthorAsync(design, ToAuthorBlocks(blocks), baseline.Reference, guardFindings, ct)
                .ConfigureAwait(false);
            foreach (var attempt in authored.Attempts)
                attempts.Add($"[round {round}] {attempt}");
            if (authored.Plan is null)
                break;

            var candidate = await TryCandidateAsync(projectDir, boardFileStem, design, library, mechanical,
                BoardIntentReconciler.Reconcile(design, blocks, authored.Plan), floor, $"round {round}", ct).ConfigureAwait(false);
            if (candidate.Outcome.IntentAccepted)
            {
                await BestEffortAsync(() => BoardIntentPlanStore.SaveAsync(projectDir, authored.Plan, signature, ct),
                    "Failed to cache the accepted board-intent plan", signature).ConfigureAwait(false);
                return Ship(candidate, PlanSources.Author, attempts, round);
            }

            lastRejected = candidate;
            if (round >= MaxRefineRounds || !budget.TryReserve())
                break;
            guardFindings = candidate.Outcome.GuardReasons;
            round++;
        }

        // No authored plan passed: the fallback board ships, carrying the last rejection's reasons.
        if (lastRejected is null)
            return Ship(fallback, fallbackSource, attempts, round);
        var rejectedOutcome = fallback.Outcome with
        {
            IntentAccepted = false,
            GuardReasons = lastRejected.Outcome.GuardReasons,
        };
        return Ship(fallback with { Outcome = rejectedOutcome }, fallbackSource, attempts, round);
    }

    /// <summary>Generates a board under <paramref name="intent"/> and checks it against the floor.</summary>
    private static async Task<Candidate> TryCandidateAsync(
        string projectDir, string boardFileStem, BoardDesign design, LibraryService library,
        ResolvedBoardMechanicalContext mechanical, ReconciledBoardIntent intent, Candidate floor, string label, CancellationToken ct)
    {
        if (intent.IsEmpty)
            return floor with { Outcome = floor.Outcome with { IntentAccepted = false, GuardReasons = [$"{label}: the plan reconciled to an empty intent"] } };

        Candidate generated;
        try
        {
            (generated, _) = await GenerateAsync(projectDir, boardFileStem, design, library, mechanical, intent, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            s_log.Warning(ex, "Board generation under the {Label} board intent failed; degrading like a rejection.", label);
            return floor with { Outcome = floor.Outcome with { IntentAccepted = false, GuardReasons = [$"{label} failed to generate/route: {ex.Message}"] } };
        }

        List<string> rejections = [];
        if (generated.Routing.UnconnectedAfter > floor.Routing.UnconnectedAfter)
            rejections.Add($"{label}: {generated.Routing.UnconnectedAfter} connection(s) left unrouted, the floor leaves {floor.Routing.UnconnectedAfter}");
        if (generated.Routing.NewClearanceViolations > floor.Routing.NewClearanceViolations)
            rejections.Add($"{label}: {generated.Routing.NewClearanceViolations} new clearance violation(s), the floor has {floor.Routing.NewClearanceViolations}");
        if (rejections.Count > 0)
            return generated with { Outcome = generated.Outcome with { IntentAccepted = false, GuardReasons = rejections } };

        // Routing is the exact authority; the ratsnest length is only a proxy, reported but not binding.
        IReadOnlyList<string> proxy = generated.MstMm > floor.MstMm
            ? [$"{label}: ratsnest {generated.MstMm:F1} mm is longer than the floor's {floor.MstMm:F1} mm"]
            : [];
        return generated with { Outcome = generated.Outcome with { IntentAccepted = true, GuardReasons = proxy } };
    }

    /// <summary>Places and routes the board with <paramref name="intent"/> as this flow's ambient board intent.</summary>
    private static async Task<(Candidate Candidate, TorlaVo.Core.Model.Board Board)> GenerateAsync(
        string projectDir, string boardFileStem, BoardDesign design, LibraryService library,
        ResolvedBoardMechanicalContext mechanical, ReconciledBoardIntent intent, CancellationToken ct)
    {
        var previousIntent = BoardIntentContext.Current;
        var previousGate = BoardIntentContext.EnableBoardIntent;
        BoardIntentContext.Current = intent;
        BoardIntentContext.EnableBoardIntent = !intent.IsEmpty;
        try
        {
            var (path, routing, board) = await BoardGenerator.GenerateAndRouteWithMechanicalContextAsync(
                design, projectDir, boardFileStem, library, new EditHistory(), mechanical, cancellationToken: ct).ConfigureAwait(false);
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            var outcome = new BoardIntentCompileOutcome(intent, false, [], path);
            return (new Candidate(outcome, routing, RatsnestMstMm(design, board), bytes), board);
        }
        finally
        {
            BoardIntentContext.Current = previousIntent;
            BoardIntentContext.EnableBoardIntent = previousGate;
        }
    }

    /// <summary>Writes the shipped board back (a later candidate may have overwritten the file).</summary>
    private static BoardIntentOrchestrationResult Ship(Candidate shipped, string planSource, IReadOnlyList<string> attempts, int rounds)
    {
        File.WriteAllBytes(shipped.Outcome.BoardPath, shipped.Bytes);
        return new BoardIntentOrchestrationResult(shipped.Outcome, planSource, attempts, rounds, shipped.Routing);
    }

    /// <summary>
    /// The deterministic floorplan read off the floor board: each block in the 3x3 region cell its
    /// parts' centroid falls in, each connector on the board edge nearest it (ranked along that
    /// edge), with the outline area and ratsnest length the author is asked to beat.
    /// </summary>
    private static (BoardIntentBaselineReference Reference, IReadOnlyList<ConnectorEdgeAssignment> Edges) DeterministicBaseline(
        BoardDesign design,
        List<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks,
        TorlaVo.Core.Model.Board floorBoard,
        double mstMm)
    {
        var footprints = floorBoard.Footprints
            .GroupBy(f => f.Reference, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var extents = footprints.Values.Where(f => f.Pads.Count > 0).ToDictionary(
            f => f.Reference,
            f => (Width: f.Pads.Max(p => p.AbsolutePosition.X) - f.Pads.Min(p => p.AbsolutePosition.X),
                  Height: f.Pads.Max(p => p.AbsolutePosition.Y) - f.Pads.Min(p => p.AbsolutePosition.Y)),
            StringComparer.Ordinal);
        var cost = BoardFloorplanCostContext.Build(design, blocks, floorBoard, extents, partMarginNm: 0);
        var canvas = cost.Canvas;
        int grid = BoardIntentReconciler.MaxGridDimension;

        List<BoardRegionAssignment> regions = [];
        foreach (var (instance, parts) in blocks)
        {
            var placed = parts.Where(p => footprints.ContainsKey(p.RefDes)).Select(p => footprints[p.RefDes].Position).ToList();
            if (placed.Count == 0)
                continue;
            double cx = placed.Average(p => (double)p.X), cy = placed.Average(p => (double)p.Y);
            int col = Math.Clamp((int)((cx - canvas.Left) * grid / canvas.Width), 0, grid - 1);
            int row = Math.Clamp((int)((cy - canvas.Top) * grid / canvas.Height), 0, grid - 1);
            regions.Add(new BoardRegionAssignment(instance, row, col));
        }

        var byEdge = new List<(string RefDes, BoardEdge Edge, double Along)>();
        foreach (var refDes in cost.ConnectorRefDesInOrder)
        {
            if (!footprints.TryGetValue(refDes, out var fp))
                continue;
            double x = fp.Position.X - canvas.Left, y = fp.Position.Y - canvas.Top;
            var distances = new (BoardEdge Edge, double Distance, double Along)[]
            {
                (BoardEdge.North, y, x),
                (BoardEdge.South, canvas.Height - y, x),
                (BoardEdge.West, x, y),
                (BoardEdge.East, canvas.Width - x, y),
            };
            var nearest = distances.OrderBy(d => d.Distance).First();
            byEdge.Add((refDes, nearest.Edge, nearest.Along));
        }
        var edges = byEdge.GroupBy(e => e.Edge)
            .SelectMany(g => g.OrderBy(e => e.Along).ThenBy(e => e.RefDes, StringComparer.Ordinal)
                .Select((e, rank) => new ConnectorEdgeAssignment(e.RefDes, e.Edge, rank)))
            .ToList();

        double areaMm2 = canvas.Width / 1e6 * (canvas.Height / 1e6);
        return (new BoardIntentBaselineReference(areaMm2, mstMm, regions), edges);
    }

    /// <summary>Total ratsnest length (mm): per net, the minimum spanning tree over the placed
    /// footprints of the parts on it (Prim).</summary>
    private static double RatsnestMstMm(BoardDesign design, TorlaVo.Core.Model.Board board)
    {
        var positions = board.Footprints
            .GroupBy(f => f.Reference, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Position, StringComparer.Ordinal);
        var nets = new Dictionary<string, List<(long X, long Y)>>(StringComparer.Ordinal);
        foreach (var part in design.Parts)
        {
            if (!positions.TryGetValue(part.RefDes, out var pos))
                continue;
            foreach (var net in part.PinNets.Values.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal))
            {
                if (!nets.TryGetValue(net, out var list))
                    nets[net] = list = [];
                list.Add((pos.X, pos.Y));
            }
        }

        double totalNm = 0;
        foreach (var points in nets.Values.Where(p => p.Count > 1))
        {
            var best = points.Select(_ => double.MaxValue).ToArray();
            var inTree = new bool[points.Count];
            best[0] = 0;
            for (int step = 0; step < points.Count; step++)
            {
                int next = -1;
                for (int i = 0; i < points.Count; i++)
                    if (!inTree[i] && (next < 0 || best[i] < best[next]))
                        next = i;
                inTree[next] = true;
                totalNm += best[next];
                for (int i = 0; i < points.Count; i++)
                {
                    if (inTree[i])
                        continue;
                    double dx = points[i].X - points[next].X, dy = points[i].Y - points[next].Y;
                    best[i] = Math.Min(best[i], Math.Sqrt(dx * dx + dy * dy));
                }
            }
        }
        return totalNm / 1e6;
    }

    private static IReadOnlyList<(string, IReadOnlyList<DesignPart>)> ToAuthorBlocks(
        List<(string Instance, IReadOnlyList<DesignPart> Parts)> blocks)
        => blocks.Select(b => (b.Instance, b.Parts)).ToList();

    /// <summary>A disk error in the plan store must never abort the board compile.</summary>
    private static async Task BestEffortAsync(Func<Task> operation, string failureContext, string signature)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            s_log.Warning(ex, "{FailureContext} for signature {Signature}.", failureContext, signature);
        }
    }
}

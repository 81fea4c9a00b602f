using System.Collections.Immutable;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Places added attached symbols around each owner in one bounded search.
/// </summary>
public sealed partial class LocalAdditionComposer : IChangeComposer
{
    const long Grid = 25_400;
    const long Clearance = 25_400;
    const int MaxRings = 40;
    const long FrameMargin = 100_000;
    const long CharWidth = 10_160;
    const string OpenTag = "__open__/";

    const int CompositionPoseBudget = 240;
    const int DependentBudget = 6;
    const int MakeRoomCandidates = 3;
    const int MakeRoomSteps = 6;
    const int RankedPoses = 48;
    const int SeedSteps = 10;

    readonly TorlaVo.AI.Ir.Placement.SchematicArrangeClient? _arrange;
    readonly SchematicUuidSession? _uuids;
    readonly bool _generation;

    public LocalAdditionComposer(TorlaVo.AI.Ir.Placement.SchematicArrangeClient? arrange = null)
        : this(arrange, null, false)
    {
    }

    internal LocalAdditionComposer(
        TorlaVo.AI.Ir.Placement.SchematicArrangeClient? arrange,
        SchematicUuidSession? uuids,
        bool generation = false)
    {
        _arrange = arrange;
        _uuids = uuids;
        _generation = generation;
    }

#if false // A repeat of ComposeAsync: the one built is in LocalAdditionComposer.Compose.cs (README).
    public async Task<ChangePatch> ComposeAsync(
        ChangeSnapshot snapshot,
        ChangeBatch batch,
        ChangeScope scope,
        CancellationToken cancellationToken)
    {
        var target = snapshot.ResolveTarget(scope);
        var occurrence = target.Occurrence;
        var sheet = occurrence.Sheet;
        var path = occurrence.Path.Path;

        // Generation mode skips the upfront obligation check.
        if (!_generation)
            PlacementObligations.Require(
                sheet,
                batch,
                occurrence.Path.HasDrawing,
                PlacementReview.NotApplicableReason(snapshot, batch, target));

        var humanRules = batch.Intent == BatchIntent.UserEdit;

        // With an arrange client, matched and specified relations are combined into one attempt. A
        // null result is refused without trying the local passes.
        if (_arrange is not null)
        {
            var relations = new PlacementRelations(
                batch.Relations
                    .Where(r => r.Mode is RelationMode.Matched or RelationMode.Specified)
                    .Select(r => new AttachRelation(
                        r.Member,
                        r.Owner,
                        r.OwnerPins,
                        AttachSide.Auto,
                        ObligationClass.Other))
                    .ToImmutableArray(),
                ImmutableArray<GroupRelation>.Empty,
                ImmutableArray<string>.Empty);
            var local = await Place(
                snapshot, occurrence, path, batch, scope, relations, humanRules, cancellationToken);

            if (local is not null)
                return local.Value.Additions;

            throw new ChangeComposeRefusedException(
                UnableReason.PlacementIntentNotMet,
                "Generated schematic changes did not satisfy the same-owner placement obligations.");
        }

        // Matched relations are tried first. Specified relations are a second attempt only in
        // generation mode.
        var chosen = Passes(snapshot, occurrence, path, batch, scope,
            PlacementRelationGraph.Build(Caller(batch, RelationMode.Matched)), _uuids, humanRules, cancellationToken)
            ?? (_generation
                ? Passes(snapshot, occurrence, path, batch, scope,
                    PlacementRelationGraph.Build(Caller(batch, RelationMode.Specified)),
                    _uuids, humanRules, cancellationToken)
                : null);

        if (chosen is not null)
            return chosen.Value.Additions;

        var graph = batch.Relations.Count == 0 ? null : PlacementRelationGraph.Build(batch.Relations);
        // A cluster move is attempted only for user review, when an independent cluster exists and
        // some admitted relation has a blocked endpoint.
        if (batch.Intent == BatchIntent.UserReview
            && HasIndependentCluster(snapshot, path, occurrence, batch)
            && graph is not null
            && graph.Admitted.Any(r => r.EndpointBlocked))
        {
            var cluster = ClusterMove.Compose(
                snapshot, occurrence, path, batch, scope, graph, _uuids, humanRules, cancellationToken: cancellationToken);
            if (cluster is not null)
                return cluster.Value.Additions;
        }

        throw new ChangeComposeRefusedException(
            UnableReason.PlacementIntentNotMet,
            "Attached symbols do not satisfy the required same-owner placement.");
    }
#endif

    static (ChangeSnapshot Snapshot, ChangePatch Moves, ChangePatch Additions)? MakeRoom(
        ChangeSnapshot snapshot,
        SheetOccurrence occurrence,
        string path,
        ChangeBatch batch,
        ChangeScope scope,
        PlacementRelationGraph graph,
        SchematicUuidSession? uuids,
        bool humanRules,
        CancellationToken cancellationToken)
    {
        var sheet = occurrence.Sheet;
        (ChangeSnapshot Snapshot, ChangePatch Moves, ChangePatch Additions)? best = null;
        var clusters = humanRules
            && graph.Admitted.Any(static r => r.Edge.Class == ObligationClass.MultiPinConsumer);
        var targets = batch.Connections
            .SelectMany(c => new[] { c.Terminal, c.Other }).OfType<TerminalRef>()
            .Where(r => r.OccurrencePath == path)
            .Select(r => sheet.Symbols.FirstOrDefault(s => s.Reference == r.Reference)?.Position)
            .OfType<Vector2L>()
            .ToList();
        // Without a terminal connection on this sheet path there is no direction to push, so no
        // room is made.
        if (targets.Count == 0)
            return null;

        foreach (var origin in sheet.Symbols
                     .Where(s => scope.Movable.Contains(s.Id))
                     .OrderBy(s => targets.Min(t => ManhattanDistance.WorldMils(s.Position, t)))
                     .Take(MakeRoomCandidates)
                     .Select(s => s.Position))
        {
            var target = targets.MinBy(t => ManhattanDistance.WorldMils(origin, t));
            var steps = new[]
            {
                new Vector2L(origin.X >= target.X ? 1 : -1, 0),
                new Vector2L(0, origin.Y >= target.Y ? 1 : -1)
            };
            for (var step = 0; step < steps.Length; step++)
            for (var distance = 1; distance <= MakeRoomSteps; distance++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each step is two grid pitches, so the six distances push the group 50,800 to
                // 304,800 units away from the nearest connection target. Ties in coordinates push
                // in the positive direction.
                var offset = new Vector2L(
                    steps[step].X * distance * 2 * Grid,
                    steps[step].Y * distance * 2 * Grid);
                // Every movable symbol except the owner moves together by the same offset. This is
                // why the owner stays fixed and the additions are composed around it.
                var dependents = sheet.Symbols
                    .Where(s => scope.Movable.Contains(s.Id) && s.Id != occurrence.Symbol.Id)
                    .ToList();
                var moves = ClusterMove.PlanGroup(
                    sheet,
                    occurrence.Path,
                    dependents,
                    offset,
                    scope.Movable);
                if (moves is null)
                    continue;

                // The move patch is applied synchronously. Frame and overlap are checked only for
                // the moved symbols, before the costlier connectivity check.
                var moved = ChangePatchApplier.Apply(snapshot, moves).Result;
                var target2 = moved.FindOccurrence(occurrence.Path);
                var moves2 = dependents.Select(s => s.Id).ToList();
                var movedSheet = target2.Sheet;
                if (!InsideFrame(movedSheet, [.. movedSheet.Symbols.Where(s => moves2.Contains(s.Id))])
                    || AddsOverlap(sheet, target2.Sheet, moves2))
                    continue;
                // A move must not change connectivity at all, so an empty batch is passed and any
                // delta rejects this offset.
                if (!ConnectivityDelta.Check(snapshot, moved, ChangeBatch.Empty).IsEmpty)
                    continue;

                try
                {
                    var local = new Composition(
                        moved, target2, batch, scope, graph, uuids, true, humanRules);
                    var additions = local.Run(cancellationToken);
                    if (additions is not null
                        && Accepted(snapshot, moved, path, moves, additions, graph, batch)
                        && (!humanRules || Clean(moved, path, additions, graph, batch)))
                    {
                        // When a multi-pin consumer relation exists under human rules, a result
                        // without the cluster placed is kept only as a fallback. The search
                        // continues for one that places it.
                        if (!clusters || local.ClusterPlaced)
                            return (moved, moves, additions);
                        best ??= (moved, moves, additions);
                    }
                }
                catch (ChangeComposeRefusedException ex) when
                    (ex.Reason is UnableReason.GeometryOutOfBounds or
                        UnableReason.PlacementIntentNotMet)
                {
                }
            }
        }
        return best;
    }

    static (ChangeSnapshot Snapshot, ChangePatch Moves, ChangePatch Additions)? Passes(
        ChangeSnapshot snapshot,
        SheetOccurrence occurrence,
        string path,
        ChangeBatch batch,
        ChangeScope scope,
        PlacementRelationGraph graph,
        SchematicUuidSession? uuids,
        bool humanRules,
        CancellationToken cancellationToken)
    {
        ChangePatch? strict;
        try
        {
            strict = new Composition(snapshot, occurrence, batch, scope, graph, uuids, true, humanRules)
                .Run(cancellationToken);
        }
        catch (ChangeComposeRefusedException ex) when
            (ex.Reason is UnableReason.GeometryOutOfBounds or
                UnableReason.PlacementIntentNotMet)
        {
            strict = null;
        }
        // Order of attempts is strict composition in place first, then shifting movable parts,
        // then a non-strict composition. Under human rules the non-strict result must still pass
        // Clean.
        if (strict is not null && (!humanRules || Clean(snapshot, path, strict, graph, batch)))
            return (snapshot, ChangePatch.Empty, strict);

        if (!scope.Movable.IsEmpty)
        {
            var made = MakeRoom(snapshot, occurrence, path, batch, scope, graph, uuids, humanRules, cancellationToken);
            if (made is not null)
                return made;
        }

        if (!humanRules)
        {
            // Outside human rules the non-strict result is returned unchecked, and its refusals
            // are not caught.
            var additions = new Composition(snapshot, occurrence, batch, scope,
                graph, uuids, false, false).Run(cancellationToken);
            return additions is null ? null : (snapshot, ChangePatch.Empty, additions);
        }

        try
        {
            var additions = new Composition(snapshot, occurrence, batch, scope,
                graph, uuids, false, true).Run(cancellationToken);
            return additions is not null && Clean(snapshot, path, additions, graph, batch)
                ? (snapshot, ChangePatch.Empty, additions)
                : null;
        }
        catch (ChangeComposeRefusedException ex) when
            (ex.Reason is UnableReason.GeometryOutOfBounds or
                UnableReason.PlacementIntentNotMet)
        {
            return null;
        }
    }

    static bool Clean(
        ChangeSnapshot snapshot,
        string path,
        ChangePatch patch,
        PlacementRelationGraph? graph,
        ChangeBatch batch)
    {
        // Clean is a stricter superset of Accepted, so it first runs the obligation, connectivity
        // and acceptance checks with no moves.
        if (!Accepted(snapshot, snapshot, path, ChangePatch.Empty, patch, graph, batch))
            return false;
        var applied = ChangePatchApplier.Apply(snapshot, patch);
        var sheet = applied.Result.FindOccurrence(path).Sheet;
        var existing = snapshot.Items.Keys.ToHashSet();
        var context = new SchematicQualityContext(
            new QualitySettings(),
            SchematicNetGraph.Build(sheet),
            SchematicGeometry.Build(sheet));
        ISchematicQualityRule[] rules =
        [
            new TextNotOverlappingRule(), new SymbolOverlapRule(),
            new SymbolOverlapsWireRule(), new MinSymbolSpacingRule(),
            new ConsistentTextPlacementRule()
        ];
        // A rule finding is fatal only if it names at least one item absent from the original
        // snapshot. Violations made up solely of existing items are tolerated.
        if (rules
            .SelectMany(r => r.Check(sheet, context))
            .Any(v => v.Items.Any(i => !existing.Contains(i.Id))))
            return false;
        var junctions = sheet.Junctions.Select(j => j.Position).ToHashSet();
        // A crossing found on a newly added wire fails the check unless a junction sits at that
        // exact point. Crossings between two wires that already existed are ignored.
        return !sheet.Wires
            .Where(w => !existing.Contains(w.Id))
            .ToList()
            .Exists(added => sheet.Wires.Exists(other => other != added
                && CrossingPoint(added, other) is { } point
                && !junctions.Contains(point)));
    }

    static Vector2L? CrossingPoint(SchWire a, SchWire b)
    {
        // Only one horizontal and one vertical segment can cross here. Parallel, diagonal or
        // zero-length pairs return null and are never treated as crossings.
        var horizontal = a.Start.Y == a.End.Y ? a : b;
        var vertical = horizontal == a ? b : a;
        if (horizontal.Start.Y != horizontal.End.Y
            || vertical.Start.X != vertical.End.X
            || horizontal.Start.X == horizontal.End.X
            || vertical.Start.Y == vertical.End.Y)
            return null;
        var point = new Vector2L(vertical.Start.X, horizontal.Start.Y);
        // Strict inequalities mean that wires meeting at an endpoint, or a T where one wire ends
        // on the other, are not crossings. Only an interior cross point counts.
        return point.X > Math.Min(horizontal.Start.X, horizontal.End.X)
            && point.X < Math.Max(horizontal.Start.X, horizontal.End.X)
            && point.Y > Math.Min(vertical.Start.Y, vertical.End.Y)
            && point.Y < Math.Max(vertical.Start.Y, vertical.End.Y) ? point : null;
    }

    static bool Accepted(
        ChangeSnapshot snapshot,
        ChangeSnapshot moved,
        string path,
        ChangePatch moves,
        ChangePatch patch,
        PlacementRelationGraph? graph,
        ChangeBatch batch)
    {
        // Obligations are checked against the moved snapshot, but connectivity and acceptance are
        // checked by applying moves plus additions to the original. This ensures the combined
        // patch, not just the additions, preserves the nets.
        try { RequireObligations(moved, path, patch, graph, batch); }
        catch (ChangeComposeRefusedException) { return false; }
        var applied = ChangePatchApplier.Apply(
            snapshot,
            new ChangePatch(moves.Operations.AddRange(patch.Operations)));
        return ConnectivityDelta.Check(snapshot, applied.Result, batch).IsEmpty
            && ChangeAcceptance.Evaluate(snapshot, applied, batch) is { Errors.IsEmpty: true, Warnings.IsEmpty: true };
    }

    /// <summary>True when a symbol in <paramref name="moved"/> overlaps
    /// another part or a wire somewhere it did not before.</summary>
    internal static bool AddsOverlap(
        Schematic before, Schematic after, IReadOnlyList<Guid> moved)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(moved);
        var ids = moved.ToHashSet();
        var existing = OverlapKeys(before, ids);
        // Only overlap findings that involve a moved symbol and were not already present count. An
        // overlap that existed before the move does not block it, but a new one does.
        return !OverlapKeys(after, ids).IsSubsetOf(existing);
    }

    /// <summary>True when every pin and symbol in <paramref name="symbols"/>
    /// sits inside the sheet border.</summary>
    internal static bool InsideFrame(Schematic sheet, IReadOnlyList<SchSymbol> symbols)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbols);
        var page = new PageSettings
        {
            PaperSize = string.IsNullOrEmpty(sheet.Paper) ? "A4" : sheet.Paper,
            IsPortrait = sheet.IsPortraitPaper
        };
        // PageSettings gives millimetres and sheet coordinates use 10,000 units per mm, so an A4
        // landscape width of 297 mm becomes 2,970,000 units. The 100,000-unit margin is therefore
        // 10 mm on every edge.
        var width = (long)(page.WidthMm * 10_000);
        var height = (long)(page.HeightMm * 10_000);
        // The position and every pin end of each symbol must fall inside the margin. A symbol
        // whose anchor is inside but whose pin pokes out is still rejected.
        return symbols
            .SelectMany(s => DocumentPinGeometry.Pins(sheet, s)
                .Select(p => p.World)
                .Append(s.Position))
            .All(p => p.X >= FrameMargin
                && p.Y >= FrameMargin
                && p.X <= width - FrameMargin
                && p.Y <= height - FrameMargin);
    }

    static HashSet<string> OverlapKeys(Schematic sheet, HashSet<Guid> ids)
    {
        var context = new SchematicQualityContext(
            new QualitySettings(),
            SchematicNetGraph.Build(sheet),
            SchematicGeometry.Build(sheet));
        ISchematicQualityRule[] rules = [new SymbolOverlapRule(), new SymbolOverlapsWireRule()];

        var keys = new HashSet<string>();
        foreach (var key in rules
            .SelectMany(r => r.Check(sheet, context))
            .Where(v => v.Items.Any(i => ids.Contains(i.Id)))
            .Select(static v => v.DiagnosticKey))
            keys.Add(key);
        return keys;
    }

    static PlacementRelations Caller(
        ChangeBatch batch,
        RelationMode mode)
    {
        return new PlacementRelations(
            batch.Relations
                .Where(r => r.Mode == mode)
                .Select(r => new AttachRelation(
                    r.Member,
                    r.Owner,
                    r.OwnerPins,
                    AttachSide.Auto,
                    ObligationClass.Other))
                .ToArray()
                .ToImmutableArray(),
            ImmutableArray<GroupRelation>.Empty,
            ImmutableArray<string>.Empty);
    }
}

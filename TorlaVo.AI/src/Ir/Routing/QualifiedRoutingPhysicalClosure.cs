/*
 * Checks that the exact outline and stackup definition bytes, the project settings, the routing
 * intent and the parsed source board agree. It then turns them into the board envelope and
 * physical closure of a single-net, single-layer routing problem. Compile reads both definitions
 * first and stops if either is refused. It then gathers every further disagreement as an
 * Indeterminate issue and rejects with the whole list before any envelope arithmetic. Only a
 * centreline rectangle that clearance and track width leave empty is reported as Unsatisfiable,
 * and that result carries just that one issue. The read results carry either a definition or one
 * issue code with its diagnostic.
 */
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Typed board outline definition (schema <see cref="QualifiedRoutingPhysicalV1.OutlineSchemaId"/>):
/// the only supported shape is an axis-aligned rectangle in nanometres.
/// </summary>
internal sealed record QualifiedRoutingOutlineDefinition(
    string SchemaId,
    string SchemaVersion,
    string Kind,
    long MinXNm,
    long MinYNm,
    long MaxXNm,
    long MaxYNm);

/// <summary>One layer of a routing stackup definition: its KiCad key and kind ("signal", ...).</summary>
internal sealed record QualifiedRoutingStackupLayer(string Key, string Kind);

/// <summary>Typed routing stackup definition (schema <see cref="QualifiedRoutingPhysicalV1.StackupSchemaId"/>).</summary>
internal sealed record QualifiedRoutingStackupDefinition(
    string SchemaId,
    string SchemaVersion,
    IReadOnlyList<QualifiedRoutingStackupLayer> Layers);

/// <summary>Either the typed definition read from exact canonical bytes or the one issue that refused it.</summary>
internal sealed class QualifiedRoutingPhysicalDefinitionReadResult<TModel>
    where TModel : class
{
    /// <summary>
    /// The constructor is private, so Complete and Invalid are the only ways to build a result:
    /// Complete leaves the issue code and diagnostic null, and Invalid leaves the definition null.
    /// </summary>
    private QualifiedRoutingPhysicalDefinitionReadResult(
        TModel? definition,
        QualifiedRoutingPhysicalDefinitionReadIssueCode? issueCode,
        string? diagnostic)
    {
        Definition = definition;
        IssueCode = issueCode;
        Diagnostic = diagnostic;
    }

    internal TModel? Definition { get; }
    internal QualifiedRoutingPhysicalDefinitionReadIssueCode? IssueCode { get; }
    internal string? Diagnostic { get; }
    /// <summary>
    /// Only the definition is tested here; an Invalid result always has a non-null diagnostic,
    /// which Compile relies on when it reads Diagnostic with the null-forgiving operator.
    /// </summary>
    internal bool IsComplete => Definition is not null;

    /// <summary>
    /// A null definition throws instead of producing a result that looks Invalid but has no issue
    /// code.
    /// </summary>
    internal static QualifiedRoutingPhysicalDefinitionReadResult<TModel> Complete(TModel definition) =>
        new(definition ?? throw new ArgumentNullException(nameof(definition)), null, null);

    /// <summary>
    /// A null diagnostic throws, so every Invalid result can be reported with a message.
    /// </summary>
    internal static QualifiedRoutingPhysicalDefinitionReadResult<TModel> Invalid(
        QualifiedRoutingPhysicalDefinitionReadIssueCode code,
        string diagnostic) =>
        new(null, code, diagnostic ?? throw new ArgumentNullException(nameof(diagnostic)));
}

/// <summary>
/// The rectangular board envelope: the outline, the required copper-to-edge clearance and the
/// rectangle in which a track centreline keeps that clearance (outline inset by the clearance plus
/// half the widest track, rounded up).
/// </summary>
internal sealed record QualifiedRoutingBoardEnvelope(
    long MinXNm,
    long MinYNm,
    long MaxXNm,
    long MaxYNm,
    long CopperEdgeClearanceNm,
    long LegalCenterlineMinXNm,
    long LegalCenterlineMinYNm,
    long LegalCenterlineMaxXNm,
    long LegalCenterlineMaxYNm);

/// <summary>
/// The compiled physical frontier of a routing problem (<see cref="QualifiedRoutingPhysicalV1.FrontierId"/>):
/// which definitions it was read from, the board envelope, the routing layer, the exact endpoint
/// pads and the census of everything else on the routing layer.
/// </summary>
internal sealed record QualifiedRoutingPhysicalClosure(
    string FrontierId,
    string OutlineInputId,
    string StackupInputId,
    string ProjectInputId,
    string LayerKey,
    QualifiedRoutingBoardEnvelope BoardEnvelope,
    IReadOnlyList<Guid> EndpointPadIds,
    int ForeignObstacleCount,
    int KeepoutCount,
    int PreexistingRoutableCopperCount);

/// <summary>
/// Compiles the physical closure for the single-net F.Cu rectangle frontier from the exact
/// outline and stackup bytes and the parsed source board. Every refusal is a compilation issue;
/// only a proven contradiction (an empty routing envelope) is Unsatisfiable.
/// </summary>
internal static class QualifiedRoutingPhysicalClosureCompiler
{
    internal static QualifiedRoutingPhysicalCompilationResult Compile(QualifiedRoutingPhysicalClosureCompilerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Issues accumulate here with an Indeterminate disposition by default. The empty-envelope
        // refusal at the end builds its own single-issue list with Unsatisfiable instead.
        var issues = new List<QualifiedRoutingCompilationIssue>();
        void Add(QualifiedRoutingCompilationIssueCode code, string? subject, string diagnostic,
            QualifiedRoutingCompilationIssueDisposition disposition = QualifiedRoutingCompilationIssueDisposition.Indeterminate) =>
            issues.Add(new QualifiedRoutingCompilationIssue(code, disposition, subject, diagnostic));

        // A read refused for UnsupportedSchema becomes OutlineGeometryUnsupported; any other read
        // issue code becomes OutlineBytesInvalid, with the input id as subject.
        var outlineRead = QualifiedRoutingOutlineDefinitionReader.Read(input.OutlineBytes);
        var outline = outlineRead.Definition;
        if (outline is null)
            Add(outlineRead.IssueCode == QualifiedRoutingPhysicalDefinitionReadIssueCode.UnsupportedSchema
                    ? QualifiedRoutingCompilationIssueCode.OutlineGeometryUnsupported
                    : QualifiedRoutingCompilationIssueCode.OutlineBytesInvalid,
                input.OutlineInputId, outlineRead.Diagnostic!);
        else if (!string.Equals(outline.Kind, QualifiedRoutingPhysicalV1.AxisAlignedRectangle, StringComparison.Ordinal) ||
                 outline.MinXNm >= outline.MaxXNm || outline.MinYNm >= outline.MaxYNm)
        {
            // A kind other than the rectangle constant, or equal or inverted bounds on either axis
            // (for example MinXNm 0 and MaxXNm 0), counts as degenerate.
            Add(QualifiedRoutingCompilationIssueCode.OutlineGeometryUnsupported, input.OutlineInputId,
                "The outline is not a non-degenerate axis-aligned rectangle.");
            // Dropping the definition makes the guard after the stackup read reject, because the
            // later edge and envelope checks need valid outline bounds.
            outline = null;
        }

        // The stackup read uses the same mapping: UnsupportedSchema becomes
        // StackupShapeUnsupported and any other read issue becomes StackupBytesInvalid.
        var stackupRead = QualifiedRoutingStackupDefinitionReader.Read(input.StackupBytes);
        var stackup = stackupRead.Definition;
        if (stackup is null)
            Add(stackupRead.IssueCode == QualifiedRoutingPhysicalDefinitionReadIssueCode.UnsupportedSchema
                    ? QualifiedRoutingCompilationIssueCode.StackupShapeUnsupported
                    : QualifiedRoutingCompilationIssueCode.StackupBytesInvalid,
                input.StackupInputId, stackupRead.Diagnostic!);
        else if (stackup.Layers.Count == 0 ||
                 stackup.Layers.Select(static value => value.Key).Distinct(StringComparer.Ordinal).Count() != stackup.Layers.Count)
        {
            // An empty layer list or a key listed twice (compared ordinally) is refused, because
            // the later set comparisons would hide duplicates.
            Add(QualifiedRoutingCompilationIssueCode.StackupShapeUnsupported, input.StackupInputId,
                "The stackup must list each layer key once.");
            stackup = null;
        }
        // Both definitions are read before this stop, so a bad outline and a bad stackup are
        // reported together as two issues.
        if (outline is null || stackup is null) return QualifiedRoutingPhysicalCompilationResult.Rejected(issues);

        var board = input.Board;
        // The stackup definition, the root's board setup and the parsed board must all name the
        // same copper layers with the same kinds.
        var setupLayers = input.Root.PhysicalDesignPlan.BoardSetup.Layers.Select(static value => (value.Key, value.Kind)).ToHashSet();
        // Only stackup keys that LayerNameMap resolves to a copper layer id enter this set; every
        // key, copper or not, is still compared with its kind against the board setup below.
        var stackupCopper = stackup.Layers.Where(static value => LayerNameMap.TryGetLayerId(value.Key, out var id) && id.IsCopperLayer())
            .Select(static value => value.Key).ToHashSet(StringComparer.Ordinal);
        // A board copper layer with no mapped name falls back to the layer id's ToString text, so
        // it can only match a stackup key spelled the same way.
        var boardCopper = board.LayerOrder.Where(static value => value.IsCopperLayer())
            .Select(static value => LayerNameMap.GetLayerName(value) ?? value.ToString()).ToHashSet(StringComparer.Ordinal);
        // A mismatch is recorded but does not stop compilation, so later checks still add their
        // own issues to the same rejection.
        if (!setupLayers.SetEquals(stackup.Layers.Select(static value => (value.Key, value.Kind))) ||
            !stackupCopper.SetEquals(boardCopper))
            Add(QualifiedRoutingCompilationIssueCode.StackupMaterializationMismatch, input.StackupInputId,
                "The stackup layers differ from the board setup or the materialized board copper layers.");

        // The frontier routes one net on one layer; the layer must be signal copper in the stackup.
        var layerKey = input.Intent.AllowedLayerKeys.Count == 1 ? input.Intent.AllowedLayerKeys[0] : null;
        // This is the only check after the definition reads that rejects at once, because the code
        // below indexes NetRules[0] and Materializations[0] and needs layerId. The intent and the
        // single rule must each name exactly one layer, and they must be the same layer. The
        // stackup must list it with kind "signal", and LayerNameMap must resolve it.
        if (layerKey is null || input.NetRules.Length != 1 || input.Materializations.Length != 1 ||
            input.NetRules[0].AllowedLayerKeys.Count != 1 ||
            !string.Equals(input.NetRules[0].AllowedLayerKeys[0], layerKey, StringComparison.Ordinal) ||
            !stackup.Layers.Any(value => value.Key == layerKey && value.Kind == "signal") ||
            !LayerNameMap.TryGetLayerId(layerKey, out var layerId))
        {
            // The subject is the routing intent id, since the failure concerns the intent's layer
            // and net set as a whole.
            Add(QualifiedRoutingCompilationIssueCode.MaterializedNetClosureUnsupported, input.Intent.Id.ToString(),
                "The physical frontier supports exactly one net on one signal copper layer.");
            return QualifiedRoutingPhysicalCompilationResult.Rejected(issues);
        }
        var material = input.Materializations[0];
        var rule = input.NetRules[0];

        // The net's class must be one of the project's class names, and the project must assign
        // exactly that class to the net name; a net with no assignment fails too.
        if (!input.ProjectNetClassNames.Contains(material.NetClassName, StringComparer.Ordinal) ||
            !input.ProjectNetAssignments.TryGetValue(material.NetName, out var assigned) ||
            !string.Equals(assigned, material.NetClassName, StringComparison.Ordinal))
            Add(QualifiedRoutingCompilationIssueCode.MaterializedNetClassClosureInvalid, material.NetName,
                "The materialized net class is not the project's exact assignment for the net.");

        // A shape counts as edge geometry if its own layer is Edge.Cuts or its layer list contains
        // Edge.Cuts.
        var edges = board.Shapes.Where(static value =>
            value.Layer == LayerId.EdgeCuts || (value.Layers?.Contains(LayerId.EdgeCuts) ?? false)).ToArray();
        // Start and end are normalised with Min and Max, so the rectangle may be drawn from any
        // corner: start (100, 50) and end (0, 0) give the bounds 0..100 by 0..50. Any second
        // Edge.Cuts shape fails the check.
        if (edges.Length != 1 || edges[0].ShapeType != ShapeType.Rectangle ||
            Math.Min(edges[0].AbsoluteStart.X, edges[0].AbsoluteEnd.X) != outline.MinXNm ||
            Math.Min(edges[0].AbsoluteStart.Y, edges[0].AbsoluteEnd.Y) != outline.MinYNm ||
            Math.Max(edges[0].AbsoluteStart.X, edges[0].AbsoluteEnd.X) != outline.MaxXNm ||
            Math.Max(edges[0].AbsoluteStart.Y, edges[0].AbsoluteEnd.Y) != outline.MaxYNm)
            Add(QualifiedRoutingCompilationIssueCode.OutlineMaterializationMismatch, input.OutlineInputId,
                "The board's Edge.Cuts geometry is not exactly the outline rectangle.");

        // Only a negative clearance is refused; zero is accepted and simply adds nothing to the
        // inset below.
        if (input.ProjectMinEdgeClearanceNm < 0)
            Add(QualifiedRoutingCompilationIssueCode.EdgeClearanceMissing, input.ProjectInputId,
                "The project has no usable copper-to-edge clearance.");

        // Existing copper on the routed net would have to be merged with, and any other copper
        // would need obstacle-aware routing: both are outside this frontier.
        var affectedCopper = board.Tracks.Count(value => value.NetCode == material.NetCode) +
            board.Arcs.Count(value => value.NetCode == material.NetCode) +
            board.Vias.Count(value => value.NetCode == material.NetCode) +
            board.Zones.Count(value => !value.IsRuleArea && value.NetCode == material.NetCode);
        // Rule-area zones are left out of both copper counts, so a keepout zone is neither
        // affected nor other copper; the subtraction leaves the copper that belongs to other nets.
        var otherCopper = board.Tracks.Count + board.Arcs.Count + board.Vias.Count +
            board.Zones.Count(static value => !value.IsRuleArea) - affectedCopper;
        // Copper already on the routed net and copper of other nets are separate issues, so a
        // board with both reports both.
        if (affectedCopper != 0)
            Add(QualifiedRoutingCompilationIssueCode.ExistingAffectedCopperUnsupported, material.NetName,
                "The routed net already carries copper on the source board.");
        if (otherCopper != 0)
            Add(QualifiedRoutingCompilationIssueCode.SourceCopperUnsupported, null,
                "The source board carries routed copper of other nets.");
        // Keepouts count rule areas at board level and inside footprints alike.
        var keepouts = board.Zones.Count(static value => value.IsRuleArea) +
            board.Footprints.SelectMany(static value => value.Zones).Count(static value => value.IsRuleArea);
        if (keepouts != 0)
            Add(QualifiedRoutingCompilationIssueCode.SourceKeepoutUnsupported, null,
                "Rule areas on the source board need the keepout compiler.");
        // One issue is added per footprint that has a clearance value, with its reference as the
        // subject.
        foreach (var footprint in board.Footprints.Where(static value => value.Clearance is not null))
            Add(QualifiedRoutingCompilationIssueCode.LocalClearanceOverrideUnsupported, footprint.Reference,
                "Footprint-local clearance overrides are outside the frontier.");
        // Any group, any generator or any "generated" child in the board syntax is enough to
        // refuse.
        if (board.Groups.Count != 0 || board.Generators.Count != 0 ||
            input.BoardSyntax.FindChildren("generated").Any())
            Add(QualifiedRoutingCompilationIssueCode.SourceUnknownSemantics, null,
                "Grouped or generated board items carry semantics the frontier does not model.");

        // Every endpoint pad is one exact board pad on the bound footprint and net.
        var padsById = board.Footprints.SelectMany(static footprint => footprint.Pads.Select(pad => (footprint, pad)))
            .GroupBy(static value => value.pad.Id).ToDictionary(static group => group.Key, static group => group.ToArray());
        // The lookup built above groups pads from all footprints by UUID, so a UUID used twice
        // shows up as more than one match instead of being silently picked.
        var endpointPadIds = new List<Guid>();
        foreach (var endpoint in input.EndpointBindings)
        {
            foreach (var padId in endpoint.PadIds)
            {
                // A pad UUID passes only if it occurs once on the board, sits on the bound
                // footprint (same id and the same reference, compared ordinally) and carries the
                // endpoint's net code. Only passing pads are kept as endpoint pads.
                if (!padsById.TryGetValue(padId, out var matches) || matches.Length != 1 ||
                    matches[0].footprint.Id != endpoint.FootprintId ||
                    !string.Equals(matches[0].footprint.Reference, endpoint.FootprintReference, StringComparison.Ordinal) ||
                    matches[0].pad.NetCode != endpoint.NetCode)
                    Add(QualifiedRoutingCompilationIssueCode.SourceIdentityUnsupported, endpoint.PinId.ToString(),
                        "An endpoint pad UUID is missing, repeated or bound to another footprint or net.");
                else endpointPadIds.Add(padId);
            }
        }
        // Every check above has had its chance to add issues, so this rejection lists all of them
        // together.
        if (issues.Count != 0) return QualifiedRoutingPhysicalCompilationResult.Rejected(issues);

        // Pads of other nets (or unbound pads of this net) on the routing layer are obstacles.
        var endpointSet = endpointPadIds.ToHashSet();
        // Every pad whose padstack reaches the routing layer is an obstacle unless it is a bound
        // endpoint pad, whatever its net.
        var obstacles = board.Footprints.SelectMany(static value => value.Pads)
            .Count(pad => !endpointSet.Contains(pad.Id) && pad.Padstack.Layers.Contains(layerId));

        var clearance = input.ProjectMinEdgeClearanceNm;
        // Half the track width rounded up: a width of 250 gives 125, a width of 251 gives 125 + 1
        // = 126.
        var halfWidth = rule.TrackWidthNm / 2 + rule.TrackWidthNm % 2;
        // Checked arithmetic throws OverflowException instead of wrapping. Example: clearance 500
        // and width 251 give an inset of 626, so an outline spanning 0..10000 leaves a centreline
        // range of 626..9374.
        var inset = checked(clearance + halfWidth);
        var envelope = new QualifiedRoutingBoardEnvelope(
            outline.MinXNm, outline.MinYNm, outline.MaxXNm, outline.MaxYNm, clearance,
            checked(outline.MinXNm + inset), checked(outline.MinYNm + inset),
            checked(outline.MaxXNm - inset), checked(outline.MaxYNm - inset));
        // Equal bounds are still legal (a single centreline). An outline 1000 wide with an inset
        // of 500 gives 500..500 and passes, while an inset of 501 gives 501..499 and is refused.
        if (envelope.LegalCenterlineMinXNm > envelope.LegalCenterlineMaxXNm ||
            envelope.LegalCenterlineMinYNm > envelope.LegalCenterlineMaxYNm)
            return QualifiedRoutingPhysicalCompilationResult.Rejected([new QualifiedRoutingCompilationIssue(
                QualifiedRoutingCompilationIssueCode.RoutingEnvelopeEmpty,
                QualifiedRoutingCompilationIssueDisposition.Unsatisfiable, input.OutlineInputId,
                "Edge clearance and track width leave no legal centreline inside the outline.")]);

        // The endpoint pad ids are sorted by Guid order. Any copper or keepout would have rejected
        // at the issue check, so the keepout count and the preexisting copper sum are always zero
        // here.
        return QualifiedRoutingPhysicalCompilationResult.Complete(new QualifiedRoutingPhysicalClosure(
            QualifiedRoutingPhysicalV1.FrontierId,
            input.OutlineInputId,
            input.StackupInputId,
            input.ProjectInputId,
            layerKey,
            envelope,
            endpointPadIds.OrderBy(static value => value).ToArray(),
            obstacles,
            keepouts,
            affectedCopper + otherCopper));
    }
}

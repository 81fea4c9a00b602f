/*
 * Assesses one saved KiCad board or schematic artifact against a frozen specification snapshot and
 * returns a single evaluation record. Both public entry points funnel into EvaluateCore. It
 * confirms the artifact belongs to the plan's execution, picks the reviewed snapshot and enforces
 * size limits. It then parses the file by extension and lets each Check helper append rows to one
 * shared check list. Board files also yield requirement measurements for thickness and outline
 * extents, while schematic runs leave those criteria unmeasured. A static quality score from the
 * existing board or schematic engine, plus fixed caveat text and a schema tag, complete the
 * result.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Design.Contracts;
using System.Text;

/// <summary>Produces a screen-level specification assessment from one selected source-linked PCB or schematic artifact.</summary>
public static class SpecificationArtifactEvaluator
{
    /// <summary>
    /// Reviews the artifact against the plan's own baseline; with no reference the schema can only
    /// be v1 or v2 and the generation source is null.
    /// </summary>
    public static SpecificationArtifactEvaluation Evaluate(SpecificationRunPlanView plan, SpecificationExecutionView execution,
        SpecificationExecutionArtifactBytes file, CancellationToken token = default) => EvaluateCore(plan, execution, file, null, token);

    /// <summary>Evaluates the candidate CAD artifact and identifies its exact reference revision.</summary>
    public static SpecificationArtifactEvaluation EvaluateAgainst(SpecificationRunPlanView plan, SpecificationExecutionView execution,
        SpecificationExecutionArtifactBytes file, SpecificationBaselineView reference, CancellationToken token = default) =>
        EvaluateCore(plan, execution, file, reference ?? throw new ArgumentNullException(nameof(reference)), token);

    /// <summary>
    /// The reference is null only for Evaluate; when set, it replaces the plan baseline as the
    /// reviewed source but must share its package. Cancellation is polled between the expensive
    /// phases rather than inside the parsers and engines.
    /// </summary>
    static SpecificationArtifactEvaluation EvaluateCore(SpecificationRunPlanView plan, SpecificationExecutionView execution,
        SpecificationExecutionArtifactBytes file, SpecificationBaselineView? reference, CancellationToken token)
    {
        file.Verify();
        token.ThrowIfCancellationRequested();
        // Three links must all hold: the execution was produced by this plan, the file was
        // produced by this execution, and the execution lists a design artifact with the same path
        // and blob id. A file copied from another run fails even if its bytes are identical.
        if (execution.Plan != plan.Identity || file.Execution != execution.Identity ||
            !execution.Artifacts.Any(artifact => artifact.IsDesignArtifact && artifact.Path == file.Path && artifact.BlobId == file.BlobId))
            throw new InvalidDataException("Choose a CAD artifact from the exact source-linked execution.");
        // From here on every check reads the reviewed snapshot, so an explicit reference changes
        // the expected parts, nets, outline and requirements, not just the recorded identity.
        var reviewed = reference ?? plan.Baseline; var source = reviewed.Snapshot;
        // Compares against the plan baseline's package, so a reference from an unrelated
        // specification is rejected before any parsing work.
        if (source.Root.PackageId != plan.Baseline.Snapshot.Root.PackageId)
            throw new InvalidDataException("The evaluation reference must belong to the same specification package as the candidate.");
        // These limits apply to the frozen specification, before the artifact is decoded, so an
        // oversized design fails fast regardless of the file.
        if (source.Root.LogicalDesignGraph.Pins.Count > 4_096 || source.Root.DesignContract.Requirements.Count > 2_048)
            throw new InvalidOperationException("This design exceeds the interactive assessment size. Use a scoped engineering review.");
        // The second UTF8Encoding argument makes decoding throw on invalid byte sequences instead
        // of substituting replacement characters, so a corrupted file cannot parse into a silently
        // altered model.
        var checks = new List<SpecificationArtifactCheck>(); var text = new UTF8Encoding(false, true).GetString(file.Content);
        SpecificationArtifactQuality quality; Board? parsedBoard = null;
        // Only the extension chooses the parser: any path not ending in .kicad_pcb,
        // case-insensitively, is parsed as a schematic. parsedBoard stays null on the schematic
        // path, which MeasureRequirements relies on.
        if (file.Path.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase))
        {
            var board = KicadPcbParser.Parse(text); parsedBoard = board;
            // Pads are summed across all footprints, so a board under the footprint limit can
            // still be rejected by its total pad count.
            if (board.Footprints.Count > 1_000 || board.Footprints.Sum(static part => part.Pads.Count) > 10_000 || board.Shapes.Count > 10_000 || board.Tracks.Count > 50_000 || board.Arcs.Count > 50_000)
                throw new InvalidOperationException("This board exceeds the interactive assessment size.");
            // Mechanics receives the raw bytes as well as the parsed board because contour
            // outlines are re-read from the bytes.
            CheckMechanics(source, board, file.Content, checks);
            var written = SpecificationBoardSetup.Read(source)?.Stackup;
            // The stackup comparison runs only when the written setup has a physical stackup.
            // Invalid-data, argument and parse failures become a "Not checked" row; any other
            // exception still aborts the evaluation.
            if (written?.Physical is not null)
                try { checks.AddRange(SpecificationStackupComparison.Compare(written, SpecificationCadStackup.Read(file.Content), source.Root.PhysicalDesignPlan.BoardSetup.Id!.Value, false)); }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException or ParseException) { checks.Add(new("stack-source", "Physical stack source", "Not checked", "Supported written stack fields", ex.Message, new[] { source.Root.PhysicalDesignPlan.BoardSetup.Id!.Value })); }
            CheckBoardElectrical(source, board, checks);
            // After this point an empty board is left unscored. Otherwise the engine's findings
            // are capped at the first 200, and locations are divided by 1,000,000, the same factor
            // Nm multiplies by.
            token.ThrowIfCancellationRequested();
            // Never assess an empty board: otherwise a test model could be scored as a green real-world result.
            if (board.Footprints.Count == 0) quality = SpecificationArtifactQuality.Unscored("This saved board has no footprints to assess.");
            else { var score = BoardQualityEngine.CreateDefault().Run(board, new()); quality = new(score.Overall, score.ErrorCount, score.WarningCount, score.Violations.Count,
                    score.Subscores.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value), score.CappedRuleIds,
                    score.Violations.Take(200).Select(item => new SpecificationQualityFinding(item.RuleId, item.Severity.ToString(), item.Category.ToString(),
                        item.Confidence.ToString(), item.Description, item.Location.X / 1_000_000m, item.Location.Y / 1_000_000m)).ToArray()); }
        }
        else
        {
            // Schematic artifacts never produce a parsed board, so later requirement measurements
            // report that a PCB is needed.
            var schematic = KicadSchParser.Parse(text);
            if (schematic.Symbols.Count > 1_000 || schematic.Wires.Count > 10_000) throw new InvalidOperationException("This schematic exceeds the interactive assessment size.");
            CheckSchematicElectrical(source, schematic, checks);
            token.ThrowIfCancellationRequested();
            // As on the board path, at most 200 findings are kept, but schematic locations are
            // divided by 10,000 instead of 1,000,000.
            if (schematic.Symbols.Count == 0) quality = SpecificationArtifactQuality.Unscored("This saved schematic has no placed symbols to assess.");
            else { var score = SchematicQualityEngine.CreateDefault().Run(schematic, new()); quality = new(score.Overall, score.ErrorCount, score.WarningCount, score.Violations.Count,
                    score.Subscores.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value), score.CappedRuleIds,
                    score.Violations.Take(200).Select(item => new SpecificationQualityFinding(item.RuleId, item.Severity.ToString(), item.Category.ToString(),
                        item.Confidence.ToString(), item.Description, item.Location.X / 10_000m, item.Location.Y / 10_000m)).ToArray()); }
        }
        token.ThrowIfCancellationRequested();
        // Measurement runs after either branch and uses only the frozen source plus the parsed
        // board, if any.
        var measured = MeasureRequirements(source, parsedBoard);
        // ToDictionary throws on a duplicate requirement id, so two measured items for one
        // requirement abort the evaluation rather than one silently winning.
        var measuredByRequirement = measured.ToDictionary(static value => value.Requirement);
        // v1 means no measurements and v2 means measurements are included; any explicit reference
        // forces v3 whether or not measurements exist.
        var schema = measured.Length == 0 ? "torlavo.specification.artifact-evaluation.v1" : "torlavo.specification.artifact-evaluation.v2";
        if (reference is not null) schema = "torlavo.specification.artifact-evaluation.v3";
        // Both module version ids are recorded so a result can be tied to the evaluator and
        // quality-engine builds that produced it. Every contract requirement gets a row. When
        // TryGetValue fails, m is null, so the later arguments fall back to the acceptance method
        // and a generic evidence note.
        return new(schema, execution.Identity, plan.Identity, reviewed.Identity, source.RevisionHash, file.Path, file.BlobId, file.ContentHash,
            typeof(SpecificationArtifactEvaluator).Assembly.ManifestModule.ModuleVersionId.ToString(), typeof(BoardQualityEngine).Assembly.ManifestModule.ModuleVersionId.ToString(),
            checks, quality, source.Root.DesignContract.Requirements.Select(requirement => new SpecificationArtifactCheck(requirement.Id.ToString(),
                requirement.Statement ?? "Requirement has no statement", measuredByRequirement.TryGetValue(requirement.Id.Value, out var m) ? m.Status : "Not checked",
                m is not null ? m.Label + ": " + m.Expected : requirement.AcceptanceMethod ?? "Agree an acceptance method", m is null ? "Requires evidence against the acceptance criteria." : m.Actual + ". " + m.Scope,
                new[] { requirement.Id.Value })).ToArray(),
            new[] { "Computed from this saved CAD file and the frozen specification; later working files are not read.", "Static quality uses the existing engines without changing their rules. A score does not establish specification compliance.", "Library geometry, multi-sheet hierarchy, routed electrical continuity, manufacturing outputs, environmental behavior and standards compliance need additional evidence." },
            measured.Length == 0 ? null : measured,
            reference is null ? null : new SpecificationEvaluationGenerationSource(plan.Baseline.Identity, plan.Baseline.Snapshot.RevisionHash));
    }
    /// <summary>
    /// Board connectivity is judged from pad net assignments stored in the file, not from routed
    /// copper. A pin is checked only when its part appears in the accepted electrical references.
    /// </summary>
    static void CheckBoardElectrical(SpecificationSnapshot source, Board board, List<SpecificationArtifactCheck> checks)
    {
        var graph = source.Root.LogicalDesignGraph;
        var references = References(source, checks);
        // A part counts as present only when exactly one footprint carries its reference; zero or
        // duplicated footprints make the identity row differ.
        foreach (var part in graph.Parts.Where(part => references.ContainsKey(part.Id)))
        {
            var reference = references[part.Id];
            var footprints = board.Footprints.Where(item => item.Reference == reference).ToArray();
            CheckPart(part.Id, reference, part.ManufacturerPartNumber, part.BindingPolicy, part.GenericPolicy,
                footprints.Select(static part => part.Fields).ToArray(), footprints.Length == 1, checks);
        }
        // Footprints whose pads are all unplated holes are ignored, so mechanical-only footprints
        // are not reported as untraced electrical parts.
        CheckAdditionalParts(references, board.Footprints.Where(static part => part.Pads.Any(static pad => pad.Attribute != PadMountType.Npth)).Select(static part => part.Reference), checks);
        foreach (var pin in graph.Pins.Where(pin => references.ContainsKey(pin.PartId)))
        {
            var footprints = board.Footprints.Where(part => part.Reference == references[pin.PartId]).ToArray();
            // Pads are matched by pad number against the pin's footprint pad key across every
            // footprint sharing the reference, so a duplicated footprint contributes pads but
            // still fails the single-footprint rule.
            var pads = footprints.SelectMany(part => part.Pads.Where(pad => pad.Number == pin.FootprintPadKey)).ToArray();
            var expected = ExpectedNet(source, pin.Id.Value);
            var noConnect = graph.NoConnects.Any(item => item.EndpointId == pin.Id.Value);
            // Net code 0 is shown as "No connect", matching the text ExpectedNet returns, so an
            // unconnected pad compares equal to a specified no-connect by name.
            var actual = pads.Select(pad => pad.NetCode == 0 ? "No connect" : board.Nets.GetByCode(pad.NetCode)?.Name ?? "Unknown net").ToArray();
            // Beyond the names, a specified no-connect needs every pad on net code 0 and any other
            // pin needs every pad on a non-zero net. Example: expected "No connect" with one pad
            // on code 0 gives actual ["No connect"], which matches.
            var matches = footprints.Length == 1 && actual.Length > 0 && actual.All(name => name == expected) &&
                pads.All(pad => noConnect ? pad.NetCode == 0 : pad.NetCode != 0);
            // A pin with no agreed net or no-connect is reported "Not checked" even if its pad
            // exists; duplicate net names are collapsed in the displayed actual value.
            checks.Add(new($"{pin.Id}", references[pin.PartId] + "." + pin.FootprintPadKey + " · pad assignment",
                expected is null ? "Not checked" : Match(matches), expected ?? "No agreed connection", actual.Length == 0 ? "Pad missing" : string.Join(", ", actual.Distinct()), new[] { pin.Id.Value }));
        }
    }
    /// <summary>
    /// Schematic connectivity comes from the shared net graph, while no-connect pins get stricter
    /// geometric checks against markers, wires, labels and junctions.
    /// </summary>
    static void CheckSchematicElectrical(SpecificationSnapshot source, Schematic schematic, List<SpecificationArtifactCheck> checks)
    {
        // A root-only review would make a valid multi-sheet design look like a partial design.
        // A hierarchical sheet reference is not resolved or changed here; the reviewer must review the full linked hierarchy.
        if (schematic.Sheets.Count != 0)
        {
            // Returning here also skips the accepted-intent lookup, so a hierarchical file yields
            // only this row and no part, pin or marker rows.
            checks.Add(new("hierarchy", "Sheet hierarchy", "Not checked", "Complete linked schematic hierarchy", "This file contains child sheets; review the complete hierarchy.", Array.Empty<TorlaVo.Core.Design.Contracts.StableDesignId>()));
            return;
        }
        var graph = source.Root.LogicalDesignGraph;
        var references = References(source, checks);
        foreach (var part in graph.Parts.Where(part => references.ContainsKey(part.Id)))
        {
            var reference = references[part.Id];
            // Multi-unit symbols share one reference, so present requires at least one symbol and
            // no repeated unit; two placements of the same unit make the identity row differ.
            var symbols = schematic.Symbols.Where(symbol => symbol.Reference == reference).ToArray();
            // Repeated field names are joined with ";", so a symbol carrying a field twice
            // produces a combined value that fails the exact comparison in CheckPart.
            CheckPart(part.Id, reference, part.ManufacturerPartNumber, part.BindingPolicy, part.GenericPolicy,
                symbols.Select(static symbol => (IReadOnlyDictionary<string, string>)symbol.Fields.GroupBy(static field => field.Name).ToDictionary(group => group.Key, group => string.Join(";", group.Select(static field => field.Value)))).ToArray(),
                symbols.Length > 0 && symbols.Select(static symbol => symbol.Unit).Distinct().Count() == symbols.Length, checks);
        }
        // References starting with '#' are excluded from the untraced-part check; other symbols
        // are compared by reference only.
        CheckAdditionalParts(references, schematic.Symbols.Where(static symbol => !symbol.Reference.StartsWith('#')).Select(static symbol => symbol.Reference), checks);
        // Use the same KiCad connectivity graph as analysis/ERC, so labels and all symbol units
        // connect exactly as they do in the saved schematic.
        var nets = TorlaVo.Core.Erc.SchematicNetGraph.Build(schematic).Nets.Values
            .SelectMany(net => net.Pins.Select(pin => (Net: net, Pin: pin))).ToArray();
        // Positions of every label kind and junction act as connection anchors; a no-connect pin
        // sitting on one is treated as connected and fails.
        var anchors = schematic.Labels.Select(static label => (TorlaVo.Core.Geometry.Vector2L)label.Position)
            .Concat(schematic.GlobalLabels.Select(static label => (TorlaVo.Core.Geometry.Vector2L)label.Position))
            .Concat(schematic.HierarchicalLabels.Select(static label => (TorlaVo.Core.Geometry.Vector2L)label.Position))
            .Concat(schematic.Junctions.Select(static item => (TorlaVo.Core.Geometry.Vector2L)item.Position)).ToArray();
        // Collects the positions of pins the specification marks as no-connect; the marker-scope
        // row later accepts only markers near these positions.
        var approvedNoConnects = new List<TorlaVo.Core.Geometry.Vector2L>();
        foreach (var pin in graph.Pins.Where(pin => references.ContainsKey(pin.PartId)))
        {
            var reference = references[pin.PartId]; var expected = ExpectedNet(source, pin.Id.Value);
            var noConnect = graph.NoConnects.Any(item => item.EndpointId == pin.Id.Value);
            // A pin can appear in several graph entries when units or nets repeat it; every entry
            // must pass for the pin to match.
            var matches = nets.Where(value => value.Pin.Symbol.Reference == reference && value.Pin.PinNumber == pin.SymbolPinKey).ToArray();
            // Positions are recorded whether or not the pin passes, so a misplaced marker near an
            // approved pin is still counted as in scope.
            if (noConnect) approvedNoConnects.AddRange(matches.Select(static value => (TorlaVo.Core.Geometry.Vector2L)value.Pin.WorldPosition));
            var pinMatches = matches.Length > 0 && matches.All(value =>
            {
                // A connected pin must be on the expected net name and must not have a no-connect
                // marker within Near distance.
                if (!noConnect) return value.Net.Name == expected && !schematic.NoConnects.Any(marker => Near(marker.Position, value.Pin.WorldPosition));
                // A no-connect pin needs exactly one nearby marker, must be alone on its net apart
                // from itself, and must have no wire within squared distance 10,000 and no label
                // or junction nearby.
                var exactNoConnect = schematic.NoConnects.Count(marker => Near(marker.Position, value.Pin.WorldPosition));
                return exactNoConnect == 1 && value.Net.Pins.All(other => other.Symbol.Reference == reference && other.PinNumber == pin.SymbolPinKey) &&
                    !schematic.Wires.Any(wire => TorlaVo.Core.Geometry.SegmentGeometry.SquaredPointToSegmentDistance(value.Pin.WorldPosition, wire.Start, wire.End) <= 10_000L) &&
                    !anchors.Any(anchor => Near(anchor, value.Pin.WorldPosition));
            });
            // The actual column repeats the expected value only on a match; otherwise it reports a
            // generic difference rather than the found net.
            checks.Add(new(pin.Id.ToString(), reference + "." + pin.SymbolPinKey + " · schematic connection",
                expected is null ? "Not checked" : Match(pinMatches), expected ?? "No agreed connection", matches.Length == 0 ? "Pin missing" : pinMatches ? (expected ?? "No agreed connection") : "Connection or no-connect marker differs", new[] { pin.Id.Value }));
        }
        // Skipped when there is no accepted intent, because then no pin is approved and every
        // marker would count as unreviewed.
        if (references.Count > 0)
        {
            var unreviewed = schematic.NoConnects.Count(marker => !approvedNoConnects.Any(position => Near(position, marker.Position)));
            checks.Add(new("no-connect-markers", "No-connect marker scope", Match(unreviewed == 0), "Only reviewed no-connect positions", unreviewed + " markers outside the accepted no-connect scope", Array.Empty<TorlaVo.Core.Design.Contracts.StableDesignId>()));
        }
    }
    /// <summary>
    /// Part references are merged across all electrical receipts; ToDictionary throws if two
    /// receipts carry the same part id. An empty result adds one "Not checked" row, and callers
    /// then have no parts or pins to iterate.
    /// </summary>
    static Dictionary<DesignPartId, string> References(SpecificationSnapshot source, List<SpecificationArtifactCheck> checks)
    {
        var references = SpecificationElectricalReader.Read(source).SelectMany(static receipt => receipt.Parts).ToDictionary(static part => part.PartId, static part => part.Reference);
        if (references.Count == 0) checks.Add(new("electrical", "Accepted parts and connections", "Not checked", "Reviewed electrical intent", "No accepted electrical intent in the frozen source.", Array.Empty<TorlaVo.Core.Design.Contracts.StableDesignId>()));
        return references;
    }
    /// <summary>
    /// A specified no-connect takes priority over net membership. SingleOrDefault returns null when
    /// no net lists the pin and throws when more than one does.
    /// </summary>
    static string? ExpectedNet(SpecificationSnapshot source, StableDesignId pin)
    {
        if (source.Root.LogicalDesignGraph.NoConnects.Any(item => item.EndpointId == pin)) return "No connect";
        return source.Root.LogicalDesignGraph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(pin))?.Name;
    }
    /// <summary>
    /// Does nothing without accepted references, since every part would otherwise appear untraced.
    /// </summary>
    static void CheckAdditionalParts(Dictionary<DesignPartId, string> references, IEnumerable<string> actual, List<SpecificationArtifactCheck> checks)
    {
        if (references.Count == 0) return;
        // Except also removes duplicates, and ordinal sorting keeps the listed references stable
        // between runs.
        var extra = actual.Except(references.Values, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // Untraced parts produce "Not checked" rather than "Differs", because an extra reference
        // needs review, not automatic failure.
        checks.Add(new("additional-parts", "Additional electrical parts", extra.Length == 0 ? "Matches" : "Not checked", "Parts traced to the frozen electrical intent",
            extra.Length == 0 ? "No additional electrical references" : "Review untraced references: " + string.Join(", ", extra), Array.Empty<TorlaVo.Core.Design.Contracts.StableDesignId>()));
    }
    /// <summary>
    /// Every instance must carry all four identity fields exactly. A missing key yields null, which
    /// never equals the "" used for absent MPN or generic policy, so a generic part still needs an
    /// empty MPN field. With no instances, All is vacuously true, so present is what fails.
    /// </summary>
    static void CheckPart(DesignPartId id, string reference, string? mpn, string policy, string? genericPolicy,
        IReadOnlyList<IReadOnlyDictionary<string, string>> fields, bool present, List<SpecificationArtifactCheck> checks)
        => checks.Add(new(id.ToString(), reference + " · part identity fields", Match(present && fields.All(field => field.GetValueOrDefault("TorlaVoPartId") == id.ToString() &&
            field.GetValueOrDefault("MPN") == (mpn ?? "") && field.GetValueOrDefault("TorlaVoBindingPolicy") == policy && field.GetValueOrDefault("TorlaVoGenericPolicy") == (genericPolicy ?? ""))),
            (mpn ?? "Generic part") + " · " + policy, fields.Count == 0 ? "Part missing" : string.Join(", ", fields.Select(field => field.GetValueOrDefault("MPN") ?? "MPN field missing")), new[] { id.Value }));
    /// <summary>
    /// Inclusive squared-distance test: points count as near when their distance is at most 100
    /// coordinate units, for example offsets of (60, 80).
    /// </summary>
    static bool Near(TorlaVo.Core.Geometry.Vector2L a, TorlaVo.Core.Geometry.Vector2L b) => a.SquaredDistanceTo(b) <= 10_000L;
    /// <summary>
    /// These two strings are compared elsewhere, such as in the additional-parts row, so the
    /// wording must stay identical.
    /// </summary>
    static string Match(bool value) => value ? "Matches" : "Differs";

    /// <summary>
    /// Only items with a CAD check are measured. A single-value input uses its value for both
    /// bounds, so it must be met exactly.
    /// </summary>
    static SpecificationMeasuredRequirement[] MeasureRequirements(SpecificationSnapshot source, Board? board)
    {
        (decimal? Width, decimal? Height, string? Note)? outline = null;
        var inspected = SpecificationMeasurementReport.Inspect(source);
        return inspected.Items.Where(static item => item.Measurement.CadCheck is not null).Select(item =>
        {
            var measurement = item.Measurement; var input = measurement.CadCheck!;
            var low = measurement.Input.Minimum ?? measurement.Input.Value; var high = measurement.Input.Maximum ?? measurement.Input.Value;
            // Status stays "Not checked" unless a value and both bounds are present; source2
            // always explains the measurement basis or why it was skipped.
            decimal? value = null; var status = "Not checked"; string source2;
            if (item.NeedsReview) source2 = string.Join(" ", item.IssueDetails);
            else if (board is null) source2 = "This criterion needs a saved PCB artifact; a schematic cannot establish board dimensions.";
            else
            {
                if (input.Metric == "board-thickness")
                {
                    // A missing, zero or negative recorded thickness becomes null, so it is
                    // reported as unrecorded rather than compared.
                    value = board.Stackup.BoardThickness is > 0 ? board.Stackup.BoardThickness.Value / 1_000_000m : null;
                    source2 = value is null ? "No positive board thickness is recorded in this CAD file." : "Recorded stackup board thickness; manufacturing tolerance is not measured.";
                }
                else
                {
                    // Any metric other than thickness reaches this branch, and anything not
                    // "board-width-x" reads the height extent.
                    outline ??= MeasureOutline(board);
                    value = input.Metric == "board-width-x" ? outline.Value.Width : outline.Value.Height;
                    source2 = outline.Value.Note ?? "Overall extent of the validated board-owned Edge.Cuts geometry along the chosen board coordinate axis.";
                }
                if (value is not null && low is not null && high is not null)
                {
                    // Single throws unless the requirement's unit appears exactly once in the
                    // rule's schema.
                    var scale = TorlaVo.Core.Design.Requirements.RequirementSchemaCatalog.GetRequired(measurement.Input.RuleId).Units.Single(unit => unit.Unit == measurement.Input.Unit).ScaleToBaseUnit;
                    // Millimetres are multiplied by 0.001 and divided by the unit's scale to reach
                    // the requirement's unit. Example: 1.6 with scale 0.001 gives 0.0016, then
                    // 1.6.
                    value = value.Value * 0.001m / scale; status = SpecificationMeasuredRequirement.Compare(value.Value, low.Value, high.Value);
                }
            }
            // The measurement is keyed by the selected object's id, which EvaluateCore uses to
            // match requirement rows.
            return new SpecificationMeasuredRequirement(item.Node.Selection.ObjectId, input.Metric, input.Rationale, measurement.Source, input.Source, measurement.Input.Unit, low, high, value, status, source2);
        }).ToArray();
    }
    /// <summary>
    /// Returns both extents in the units produced by dividing by 1,000,000, or nulls with a note
    /// when the outline cannot be measured without inference.
    /// </summary>
    static (decimal? Width, decimal? Height, string? Note) MeasureOutline(Board board)
    {
        // Edge.Cuts inside footprints are refused here, although CheckMechanics includes them in
        // its primitive count.
        if (board.Footprints.Any(part => part.Graphics.OfType<Shape>().Any(shape => shape.Layer == TorlaVo.Core.Model.Layers.LayerId.EdgeCuts)))
            return (null, null, "Footprint-owned Edge.Cuts need a separate dimension review.");
        var outlineShapes = board.Shapes.Where(shape => shape.Layer == TorlaVo.Core.Model.Layers.LayerId.EdgeCuts).ToArray();
        // Do not infer an arbitrary rectangle from curves.
        if (outlineShapes.Any(shape => shape.ShapeType is not (ShapeType.Line or ShapeType.Rectangle or ShapeType.Circle or ShapeType.Polygon)))
            return (null, null, "Arc or Bezier outline extents are not measured by this criterion version.");
        // Measure only the validated manufacturing outline; if it is absent or unusable, leave the criterion unmeasured.
        var outline = TorlaVo.Core.Geometry.BoardOutlineService.AnalyzeBoardOutline(board);
        // Any outline diagnostic blocks measurement even when the outline is reported valid.
        if (!outline.IsValid || outline.Diagnostics.Count != 0) return (null, null, "A closed outline without outline diagnostics is required; inferred bounding boxes are not measurements.");
        var points = outline.ValidatedContours.SelectMany(contour => contour).ToArray();
        if (points.Length == 0) return (null, null, "No validated outline vertices are available.");
        // Extents come from all validated contour vertices together, so several contours share one
        // combined box.
        var minX = (decimal)points.Min(point => point.X); var maxX = (decimal)points.Max(point => point.X);
        var minY = (decimal)points.Min(point => point.Y); var maxY = (decimal)points.Max(point => point.Y);
        // Include each circle's own outline extent.
        foreach (var shape in outlineShapes.Where(shape => shape.ShapeType == ShapeType.Circle))
        {
            // One bad circle abandons the whole measurement instead of ignoring that circle.
            if (shape.Radius <= 0) return (null, null, "A circle has no positive modeled radius.");
            // Contour vertices alone would understate a circle, so each circle widens the box by
            // its radius around its centre.
            minX = Math.Min(minX, shape.AbsoluteCenter.X - (decimal)shape.Radius); maxX = Math.Max(maxX, shape.AbsoluteCenter.X + (decimal)shape.Radius);
            minY = Math.Min(minY, shape.AbsoluteCenter.Y - (decimal)shape.Radius); maxY = Math.Max(maxY, shape.AbsoluteCenter.Y + (decimal)shape.Radius);
        }
        // Example: a contour spanning (0,0) to (50,000,000, 30,000,000) gives 50 by 30.
        return ((maxX - minX) / 1_000_000m, (maxY - minY) / 1_000_000m, null);
    }

    /// <summary>
    /// Appends outline, copper layer, thickness, material and mounting-hole rows for boards;
    /// without a supported setup it adds one row and stops.
    /// </summary>
    static void CheckMechanics(SpecificationSnapshot source, Board board, byte[] boardBytes, List<SpecificationArtifactCheck> checks)
    {
        var setup = SpecificationBoardSetup.Read(source);
        var physicalId = source.Root.PhysicalDesignPlan.BoardSetup.Id!.Value;
        if (setup is null)
        {
            checks.Add(new("mechanics", "Mechanical definition", "Not checked", "Reviewed outline and stackup", "No supported mechanical definition in this source.", new[] { physicalId }));
            return;
        }
        // This list includes footprint-owned Edge.Cuts; it feeds the non-contour comparison and
        // the primitive count shown in the row.
        var outline = board.Shapes.Concat(board.Footprints.SelectMany(part => part.Graphics.OfType<Shape>()))
            .Where(shape => shape.Layer == TorlaVo.Core.Model.Layers.LayerId.EdgeCuts).ToArray();
        bool? matchesOutline;
        // Contour specifications are compared primitive by primitive from the raw file; other
        // shapes go through CompareOutline on the parsed shapes.
        if (setup.Outline.Shape == "contours")
        {
            try
            {
                // Both primitive lists are canonicalised and sorted, so order in the file does not
                // matter but every primitive must appear the same number of times.
                var actualOutline = SpecificationCadOutline.Read(boardBytes);
                // Compare every declared contour primitive. Do not replace it with a projected-outline bounding box.
                matchesOutline = actualOutline.CanUse
                    ? setup.Outline.Primitives.Select(SpecificationOutlineGeometry.CanonicalKey).Order(StringComparer.Ordinal)
                        .SequenceEqual(actualOutline.Primitives.Select(SpecificationOutlineGeometry.CanonicalKey).Order(StringComparer.Ordinal))
                    : null;
            }
            catch (ArgumentException)
            {
                // Unreadable contour geometry leaves the outline unchecked rather than failing it.
                matchesOutline = null;
            }
        }
        else matchesOutline = CompareOutline(setup.Outline, outline);
        checks.Add(new("outline", "Board outline", matchesOutline is null ? "Not checked" : Match(matchesOutline.Value), setup.Outline.Shape + " at the specified coordinates",
            matchesOutline is null ? "Curve representation needs a contour review." : $"{outline.Length} Edge.Cuts primitives; exact contour comparison", new[] { physicalId }));

        // Counts enabled copper layers in the file's layer table, regardless of whether they hold
        // any copper.
        var copper = board.LayerDescriptors.Count(pair => pair.Key.IsCopperLayer() && pair.Value.IsEnabled);
        checks.Add(new("layers", "Copper layers", setup.Stackup.CopperLayerCount is null ? "Not checked" : Match(copper == setup.Stackup.CopperLayerCount.Value), setup.Stackup.CopperLayerCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "Undecided", copper.ToString(System.Globalization.CultureInfo.InvariantCulture), new[] { physicalId }));
        // Thickness must be equal to the nanometre: the specified millimetres go through Nm's
        // truncation, so 1.6 compares against 1,600,000.
        checks.Add(new("thickness", "Board thickness", setup.Stackup.ThicknessMm is null ? "Not checked" : Match(board.Stackup.BoardThickness == Nm(setup.Stackup.ThicknessMm.Value)), setup.Stackup.ThicknessMm?.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm", board.Stackup.BoardThickness is long item ? (item / 1_000_000m).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm" : "Not recorded", new[] { physicalId }));
        // Always "Not checked": the specification's material wording is recorded but never
        // compared with the file.
        checks.Add(new("material", "Laminate and stackup qualification", "Not checked", setup.Stackup.Material, "Material wording does not establish the manufactured stackup or its qualification.", new[] { physicalId }));
        // Only unplated pads count as holes; each position is made absolute for its footprint so
        // it can be compared with the specified coordinates.
        var drills = board.Footprints.SelectMany(part => part.Pads.Where(pad => pad.Attribute == PadMountType.Npth).Select(pad => (Position: BoardQualityContext.AbsolutePadPosition(part, pad), Drill: pad.Padstack.Drill))).ToArray();
        var matchedHoles = 0;
        // Each specified hole needs exactly one unplated pad at the exact position with a round
        // drill of the given diameter; the counter numbers holes from 1 for row ids and labels.
        foreach (var hole in setup.Outline.Holes)
        {
            var position = new TorlaVo.Core.Geometry.Vector2L(Nm(hole.X), Nm(hole.Y));
            var matched = drills.Count(item => item.Position == position && item.Drill.Shape == PadDrillShape.Circle && item.Drill.Size == new TorlaVo.Core.Geometry.Vector2L(Nm(hole.Diameter), Nm(hole.Diameter))) == 1;
            checks.Add(new("hole-" + (++matchedHoles), "Mounting hole " + matchedHoles, Match(matched), FormattableString.Invariant($"({hole.X}, {hole.Y}) mm · Ø{hole.Diameter} mm"), matched ? "Matching round unplated hole" : "Required hole missing, changed or duplicated", new[] { physicalId }));
        }
        // A count mismatch adds a review row but does not change any individual hole result.
        if (drills.Length != setup.Outline.Holes.Count)
            checks.Add(new("other-holes", "Other unplated holes", "Not checked", setup.Outline.Holes.Count + " specified mounting holes", drills.Length + " unplated pads; review additional mechanical features.", new[] { physicalId }));
    }
    /// <summary>
    /// Returns true or false for a definite comparison and null when curves prevent one; the caller
    /// reports null as "Not checked".
    /// </summary>
    static bool? CompareOutline(SpecificationBoardOutline expected, TorlaVo.Core.Model.Shape[] shapes)
    {
        if (shapes.Length == 0) return false;
        // A circle must be the only primitive, centred at half its diameter on both axes. Example:
        // width 20 gives 20,000,000, so centre (10,000,000, 10,000,000) and radius 10,000,000.
        if (expected.Shape == "circle")
        {
            if (shapes.Length == 1 && shapes[0].ShapeType == ShapeType.Circle)
            {
                var diameter = Nm(expected.Width!.Value); var shape = shapes[0];
                return shape.AbsoluteCenter == new TorlaVo.Core.Geometry.Vector2L(diameter / 2, diameter / 2) && shape.Radius * 2 == diameter;
            }
            // Arcs in a circle specification make the result unknown; any other mismatch is a
            // definite difference.
            return shapes.Any(static shape => shape.ShapeType == ShapeType.Arc) ? null : false;
        }

        // KiCad stores arbitrary Edge.Cuts segments, rectangles, outline polygons and
        // full circles. Compare the closed contours point-for-point; only arcs and
        // Bezier curves need the contour/curve review above.
        var edges = new List<(TorlaVo.Core.Geometry.Vector2L Start, TorlaVo.Core.Geometry.Vector2L End)>();
        // Wraps the last vertex back to the first so every polygon or rectangle contributes a
        // closed loop.
        static void AddLoop(List<(TorlaVo.Core.Geometry.Vector2L Start, TorlaVo.Core.Geometry.Vector2L End)> output, IReadOnlyList<TorlaVo.Core.Geometry.Vector2L> vertices)
        {
            for (var index = 0; index < vertices.Count; index++) output.Add((vertices[index], vertices[(index + 1) % vertices.Count]));
        }
        // Lines add single edges, rectangles their four corners and polygons their vertex loop;
        // any other shape type makes the comparison undecidable.
        foreach (var shape in shapes)
        {
            if (shape.ShapeType == ShapeType.Line) edges.Add((shape.AbsoluteStart, shape.AbsoluteEnd));
            else if (shape.ShapeType == ShapeType.Rectangle) AddLoop(edges, new[] { shape.AbsoluteStart, new TorlaVo.Core.Geometry.Vector2L(shape.AbsoluteEnd.X, shape.AbsoluteStart.Y), shape.AbsoluteEnd, new TorlaVo.Core.Geometry.Vector2L(shape.AbsoluteStart.X, shape.AbsoluteEnd.Y) });
            else if (shape.ShapeType == ShapeType.Polygon) AddLoop(edges, shape.AbsolutePolyPoints);
            else return null;
        }
        // Fewer than three edges cannot enclose an area, and a zero-length edge would break the
        // two-neighbour rule below.
        if (edges.Count < 3 || edges.Any(static edge => edge.Start == edge.End)) return false;
        // Each vertex maps to the far ends of its edges, so a single simple loop gives every
        // vertex exactly two distinct neighbours.
        var neighbors = edges.SelectMany(static edge => new[] { (edge.Start, edge.End), (edge.End, edge.Start) })
            .GroupBy(static edge => edge.Item1).ToDictionary(static group => group.Key, static group => group.Select(static edge => edge.Item2).ToArray());
        // Branches, dead ends and duplicated edges fail here.
        if (neighbors.Values.Any(static values => values.Length != 2 || values[0] == values[1])) return false;
        // Walks the loop from the first edge's start, always stepping away from the vertex just
        // left; on the first step previous is null, so the first neighbour is taken.
        var walked = new List<TorlaVo.Core.Geometry.Vector2L>(); var cursor = edges[0].Start; TorlaVo.Core.Geometry.Vector2L? previous = null;
        while (!walked.Contains(cursor))
        {
            walked.Add(cursor); var next = neighbors[cursor].First(point => point != previous); previous = cursor; cursor = next;
        }
        // The walk must return to its start and visit one vertex per edge. Two separate squares
        // have eight edges, but a walk covers four, so they fail.
        if (cursor != walked[0] || walked.Count != edges.Count) return false;
        List<TorlaVo.Core.Geometry.Vector2L> expectedPoints;
        // Rectangle specifications are anchored at the origin; other shapes use their specified
        // points after conversion to the same units as the board.
        if (expected.Shape == "rectangle")
        {
            var width = Nm(expected.Width!.Value); var height = Nm(expected.Height!.Value);
            expectedPoints = new() { new(0, 0), new(width, 0), new(width, height), new(0, height) };
        }
        else expectedPoints = expected.Points.Select(point => new TorlaVo.Core.Geometry.Vector2L(Nm(point.X), Nm(point.Y))).ToList();
        // Both contours are reduced to sorted undirected edge keys, so start vertex and winding
        // direction do not affect the result.
        return CanonicalEdges(walked).SequenceEqual(CanonicalEdges(expectedPoints), StringComparer.Ordinal);
    }
    /// <summary>Compare contours independently of KiCad's start vertex, collinear points and orientation.</summary>
    static string[] CanonicalEdges(List<TorlaVo.Core.Geometry.Vector2L> points)
    {
        // KiCad commonly splits a facet into collinear vertices, so merge collinear runs
        // before comparing the contour edges.
        bool removed;
        // Restarts after each removal because indices shift, and never drops below three vertices.
        do
        {
            removed = false;
            for (var index = 0; index < points.Count && points.Count > 3; index++)
            {
                var previous = points[(index + points.Count - 1) % points.Count];
                var current = points[index];
                var next = points[(index + 1) % points.Count];
                // BigInteger keeps the cross product exact where long multiplication of large
                // coordinates could overflow.
                var cross = ((System.Numerics.BigInteger)current.X - previous.X) * ((System.Numerics.BigInteger)next.Y - current.Y) - ((System.Numerics.BigInteger)current.Y - previous.Y) * ((System.Numerics.BigInteger)next.X - current.X);
                // Only a vertex lying on the segment between its neighbours is removed. Example:
                // in (0,0),(5,0),(10,0),(10,10),(0,10) the point (5,0) goes, while a collinear
                // spike outside the segment is kept.
                if (cross != 0 || current.X < Math.Min(previous.X, next.X) || current.X > Math.Max(previous.X, next.X) ||
                    current.Y < Math.Min(previous.Y, next.Y) || current.Y > Math.Max(previous.Y, next.Y)) continue;
                // This mutates the caller's list, including the walked vertices passed in by
                // CompareOutline.
                points.RemoveAt(index); removed = true; break;
            }
        } while (removed);
        // Each edge becomes one key with its ordinally smaller endpoint first. Example: (10,0) to
        // (0,0) gives "0,0:10,0".
        return points.Select((point, index) =>
        {
            var text = FormattableString.Invariant($"{point.X},{point.Y}");
            var next = points[(index + 1) % points.Count];
            var segment = FormattableString.Invariant($"{next.X},{next.Y}");
            return string.CompareOrdinal(text, segment) < 0 ? text + ":" + segment : segment + ":" + text;
        }).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Multiplies millimetre values by 1,000,000; the cast truncates any remaining fraction toward
    /// zero and throws OverflowException when the result is outside the long range.
    /// </summary>
    static long Nm(decimal value) => (long)(value * 1_000_000m);
}

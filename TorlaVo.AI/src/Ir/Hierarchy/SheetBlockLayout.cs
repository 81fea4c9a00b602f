/*
 * Turns a sub-sheet's part list into a placed, wired and labelled block on a schematic sheet, or
 * reports why it could not. The main Layout overload first offers the parts to up to three fixed
 * strategy engines in turn. It then measures the result and checks it against the frame. If the
 * block fits, it dispatches again at a corrected origin, embeds the referenced library symbols and
 * renders the plan into the sheet. Labels come last, in this order: cross-sheet labels lifted out
 * of the plan, then feed points, then any cross-sheet net still unlabelled, each chosen by a fixed
 * candidate search that tests stroke-text ink against wires, existing labels and symbol bodies. A
 * shared set of labelled (net, position) pairs and the sheet's existing hierarchical label names
 * stop labels from being added twice, and two contract exceptions abort the call rather than leave
 * a part or cross-sheet net unplaced.
 */
using System.Globalization;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// Renders one sub-sheet's part list as a fused, connection-led schematic block inside the
/// sub-sheet's frame.
///
/// <para><b>Two passes.</b> The block is first laid out at a provisional origin (the frame's
/// left inset, vertically centred) and its extent is measured. If the measured block plus the
/// <see cref="Inset"/> fits the frame, the block is laid out again at the provisional origin
/// shifted so that its extent starts at the frame's inset corner, and that second plan is
/// rendered.</para>
/// </summary>
internal static class SheetBlockLayout
{
    /// <summary>1.27 mm — the schematic grid the fused primitives snap every position to.</summary>
    private const long GridSnap = 12_700L;

    /// <summary>
    /// IU clearance between the measured layout EXTENT and the frame's inner edge on every side:
    /// 16 * 12_700.
    /// </summary>
    internal const long Inset = 16L * 12_700L;

    /// <summary>How far a cross-sheet net's label stub is pushed past the block's own geometry.</summary>
    private const long BoundaryLabelOutward = 12_700L;

    /// <summary>
    /// Lays the block's <see cref="PlanSymbol"/>s and their local wiring into <paramref name="sch"/>,
    /// placed within <paramref name="frame"/>, and returns whether every block part was placed —
    /// the contract <see cref="HierarchyLayout"/> branches on.
    /// </summary>
    public static bool TryLayout(
        Schematic sch,
        string sheetName,
        IReadOnlyList<DesignPart> blockParts,
        IReadOnlyDictionary<string, LibSymbol> libs,
        IReadOnlyDictionary<string, NetScope> scopes,
        Box2L frame,
        string projectName,
        string rootPath,
        ICollection<string> warnings,
        ICollection<PlannedFlagAnchor>? flagAnchors = null) =>
        Layout(sch, sheetName, blockParts, libs, scopes, frame, projectName, rootPath, warnings,
            flagAnchors, out _) == BlockLayoutOutcome.Placed;

    /// <summary>The same contract, but returns the typed outcome plus the measured layout extent
    /// so the caller can REPORT why a declined block fell back (see
    /// <see cref="BlockLayoutOutcome"/>).</summary>
    internal static BlockLayoutOutcome Layout(
        Schematic sch,
        string sheetName,
        IReadOnlyList<DesignPart> blockParts,
        IReadOnlyDictionary<string, LibSymbol> libs,
        IReadOnlyDictionary<string, NetScope> scopes,
        Box2L frame,
        string projectName,
        string rootPath,
        ICollection<string> warnings,
        ICollection<PlannedFlagAnchor>? flagAnchors,
        out Box2L measuredExtent) =>
        Layout(sch, sheetName, blockParts, libs, scopes, frame, projectName, rootPath, warnings,
            flagAnchors, new SchematicUuidSession(default(Guid?), "compatibility.hierarchy.block-layout"),
            CancellationToken.None, out measuredExtent);

    /// <summary>
    /// Core implementation behind both convenience overloads. It returns NoStrategy for an empty
    /// block or when either pass finds no engine, FrameOverflow when pass 1 does not fit, and
    /// Placed only after rendering and labelling finish. The out extent is set once pass 1 is
    /// measured, so it is the default box on the early exits but holds the pass-1 box on
    /// FrameOverflow and on a pass-2 NoStrategy. Nothing is written into sch until both passes have
    /// succeeded.
    /// </summary>
    internal static BlockLayoutOutcome Layout(
        Schematic sch,
        string sheetName,
        IReadOnlyList<DesignPart> blockParts,
        IReadOnlyDictionary<string, LibSymbol> libs,
        IReadOnlyDictionary<string, NetScope> scopes,
        Box2L frame,
        string projectName,
        string rootPath,
        ICollection<string> warnings,
        ICollection<PlannedFlagAnchor>? flagAnchors,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken,
        out Box2L measuredExtent)
    {
        // Only these five reference arguments are null-checked up front; warnings is instead
        // tolerated as null further down, and the string arguments are not checked.
        ArgumentNullException.ThrowIfNull(sch);
        ArgumentNullException.ThrowIfNull(blockParts);
        ArgumentNullException.ThrowIfNull(libs);
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(uuids);
        // Cancellation is tested once here, before any work; after this the token is only handed
        // on to RenderPlan.
        cancellationToken.ThrowIfCancellationRequested();
        // Assigned first so the out parameter is definite on every return path; the early returns
        // leave a zero box.
        measuredExtent = default;
        // An empty block is reported as NoStrategy rather than as an overflow, before any
        // dictionary copy or dispatch.
        if (blockParts.Count == 0)
        {
            return BlockLayoutOutcome.NoStrategy;
        }

        // When libs is already a Dictionary the same instance is reused, not copied; any other
        // read-only dictionary is copied once with ordinal key comparison. The embedding step
        // later looks definitions up in this same object.
        var mirrorWriter = libs as Dictionary<string, LibSymbol>
            ?? new Dictionary<string, LibSymbol>(libs, StringComparer.Ordinal);
        // One geometry object serves both passes, the extent measurement and every label search,
        // so pin positions and body boxes are computed the same way throughout.
        var geom = new LibSymbolPinGeometry(mirrorWriter, uuids);

        // Pass 1 — lay the block out at a provisional origin (left inset, vertical middle of
        // the frame) and measure what it actually occupies.
        var measureOrigin = new Vector2L(
            Snap(frame.Position.X + Inset),
            Snap(frame.Position.Y + (frame.Size.Y / 2L)));
        // Pass 1 writes into its own plan and feed list, which are discarded after measuring, so
        // nothing from the provisional placement reaches the sheet.
        var measurePlan = new SchematicLayoutPlan();
        var measureFeeds = new List<FeedPoint>();
        // The origin handed over is already snapped; for example, a frame at X 0 gives
        // Snap(203_200) = 203_200 because that is exactly 16 grid steps, while 203_201 would round
        // up to 215_900. The strategy id from this pass is discarded because only the pass-2 id
        // matters later.
        if (!Dispatch(measurePlan, geom, blockParts, measureOrigin.X, measureOrigin.Y,
                measureFeeds, scopes, out _))
        {
            return BlockLayoutOutcome.NoStrategy; // HierarchyLayout falls back to the flat compiler for this block.
        }

        // Local wiring is added before measuring so the wires it draws count toward the extent and
        // therefore toward the fit check.
        LocalClusterWirer.Apply(measurePlan, geom, false);

        var extent = PlanExtent(measurePlan, geom, measureFeeds);
        // Exposed before the fit check so a FrameOverflow result still carries the measured size.
        measuredExtent = extent;

        // Decline when the measured block plus the inset on every side does not fit the frame.
        if (!FitsFrame(extent, frame))
        {
            // The caller gets the pass-1 box through measuredExtent to explain the decline.
            // Example: a frame sized 1_016_000 by 762_000 leaves 1_016_000 − 406_400 = 609_600 by
            // 762_000 − 406_400 = 355_600 for the block, so an extent 620_000 wide returns here.
            return BlockLayoutOutcome.FrameOverflow;
        }

        // The same Inset value; the shift moves the measured box's top-left corner onto the
        // frame's inset corner.
        const long frameInset = Inset;
        // Example: a frame at X 0 with the pass-1 extent starting at X 190_500 gives 0 + 203_200 −
        // 190_500 = 12_700, already on grid, so pass 2 starts 12_700 to the right of the
        // provisional origin. The pass-2 plan is not measured again after this shift.
        var shift = new Vector2L(
            Snap(frame.Position.X + frameInset - extent.Position.X),
            Snap(frame.Position.Y + frameInset - extent.Position.Y));

        // Pass 2 — lay the same block out again at the provisional origin shifted so that the
        // measured extent starts at the frame's inset corner, and ship THAT plan.
        var frameOrigin = new Vector2L(
            measureOrigin.X + shift.X,
            measureOrigin.Y + shift.Y);

        // Pass 2 builds a fresh plan and feed list. These feeds, not the pass-1 ones, drive the
        // feed labels below, and the strategy id reported here selects the WireBlockGeneral label
        // path.
        var plan = new SchematicLayoutPlan();
        var dispatchFeeds = new List<FeedPoint>();
        if (!Dispatch(plan, geom, blockParts, frameOrigin.X, frameOrigin.Y,
                dispatchFeeds, scopes, out var strategyId))
        {
            // Reached when no engine lays the block at the shifted origin; measuredExtent already
            // holds the pass-1 box in that case.
            return BlockLayoutOutcome.NoStrategy;
        }
        // Applied the same way as in pass 1, so the shipped plan gets the same kind of local
        // wiring that was measured.
        LocalClusterWirer.Apply(plan, geom, false);

        // Embed every library symbol (and power symbol) the plan references.
        foreach (var libId in plan.Symbols.Select(s => s.Part.SymbolLibId)
                     .Concat(plan.PowerSymbols.Select(p => $"power:{p.Net}")).Distinct(StringComparer.Ordinal))
        {
            // Ids come from placed symbols plus one "power:" id per power-symbol net, deduplicated
            // ordinally. An id the sheet already embeds is left untouched, so an existing
            // definition wins over the mirror's.
            if (sch.LibSymbols.ContainsKey(libId))
            {
                continue;
            }
            if (mirrorWriter.TryGetValue(libId, out var embedded))
            {
                // The mirror's entry is passed through CloneWithName under the looked-up id before
                // it is stored in the sheet.
                sch.LibSymbols[libId] = SchematicCompiler.CloneWithName(embedded, libId);
            }
            else
            {
                // A missing definition only produces a warning; the layout carries on and can
                // still return Placed.
                warnings?.Add(
                    $"Sheet '{sheetName}': symbol '{libId}' referenced by the block layout was not resolved; its embedded definition is missing.");
            }
        }

        // Fail closed rather than ship a block that quietly drops a part.
        EnsureBlockPartsPlaced(plan, blockParts, sheetName);

        // Cross-sheet nets' labels are pulled out of the plan before rendering and placed
        // afterwards, once the rendered ink they must keep clear of exists.
        var boundaryLabels = plan.Labels
            .Where(l => scopes.TryGetValue(l.Net, out var scope) && scope.Kind == NetKind.CrossSheet)
            .ToList();

        // Taking them out of the plan keeps RenderPlan from drawing them; each one is placed again
        // below through the anchor search.
        foreach (var boundary in boundaryLabels)
        {
            plan.Labels.Remove(boundary);
        }

        // RenderPlan writes into a private list, and the copy into the caller's collection runs
        // only when that collection is not null.
        var localWarnings = new List<string>();
        // Renders the plan's symbols, wires and remaining labels into sch. Every later clearance
        // test that reads sch.Wires or the sheet's labels therefore sees this rendered ink. An
        // empty list of context boxes is passed.
        SchematicCompiler.RenderPlan(
            sch, plan, mirrorWriter, rootPath, projectName, localWarnings,
            new List<(string Context, Box2L Box)>(), uuids, cancellationToken);
        if (warnings is not null)
        {
            foreach (var warning in localWarnings)
            {
                warnings.Add(warning);
            }
        }

        // Each (net, position) pair is labelled at most once.
        var labelled = new HashSet<(string Net, Vector2L At)>();
        // The filter adds to the shared set as it enumerates, so a repeated (net, position) among
        // the removed labels is placed only once. The feed loop below then skips those same pairs.
        foreach (var boundary in boundaryLabels.Where(l => labelled.Add((l.Net, l.Position))))
        {
            // The removed label's orientation and horizontal justification are kept as the
            // starting preference, while its vertical justification is reset to the enum's default
            // value before the search.
            var placement = SelectBoundaryLabelAnchorPlacement(sch, plan, geom, boundary.Net,
                boundary.Position, new BoundaryLabelPlacement(
                    boundary.Orientation, boundary.JustifyH, default));
            // DoglegStart is set only when the search moved the label one grid step vertically.
            // Because this wire goes into sch.Wires before the next label is searched, later
            // candidates must also keep clear of it.
            if (placement.DoglegStart is { } pinPosition)
            {
                // The label was moved off its anchor; a short wire joins it back to the pin.
                sch.Wires.Add(new SchWire
                {
                    Id = uuids.Next("hierarchy.boundary-label.dogleg"),
                    HasExplicitUuid = true,
                    Start = pinPosition,
                    End = placement.Position,
                });
            }
            // Added at the chosen position, which is the original anchor unless a dogleg was made.
            SheetBuilder.AddScopedLabelAtPose(
                sch, boundary.Net, placement.Position, placement.Text.OrientationDegrees,
                placement.Text.JustifyH, placement.Text.JustifyV, scopes, uuids);
        }
        // Feeds already labelled as boundary labels, or repeated within the feed list, are skipped
        // through the shared set. Cross-sheet feeds get the hierarchical-label search; all others
        // go through the local-label rules.
        foreach (var feed in dispatchFeeds.Where(f => labelled.Add((f.Net, f.At))))
        {
            if (scopes.TryGetValue(feed.Net, out var feedScope) && feedScope.Kind == NetKind.CrossSheet)
            {
                // The owner pin's exit direction is tried first, then the justification
                // candidates; the label stays exactly at the feed point, with no dogleg option on
                // this path.
                var preferredFeedLabel = PreferredBoundaryLabelPlacement(
                    plan, geom, feed.Net, feed.At, out _);
                var optimizedFeedLabel = SelectBoundaryLabelPlacement(
                    sch, plan, geom, feed.Net, feed.At, preferredFeedLabel);
                SheetBuilder.AddScopedLabelAtPose(
                    sch, feed.Net, feed.At,
                    optimizedFeedLabel.OrientationDegrees,
                    optimizedFeedLabel.JustifyH,
                    optimizedFeedLabel.JustifyV,
                    scopes, uuids);
            }
            else
            {
                // The owner pin's direction is used only when no wire is attached at the feed;
                // otherwise the attached wires decide the placement.
                var placement = PreferredBoundaryLabelPlacement(
                    plan, geom, feed.Net, feed.At, out var fromOwnerPin);
                // True only when a placed pin of the net sits at the feed and no axis-aligned wire
                // ends there. With any such wire, the wire directions decide instead, even though
                // a pin matched.
                var hopHasOwnerPinOrientation = fromOwnerPin
                    && AttachedBoundaryDirections(plan, feed.At).Count == 0;
                if (!hopHasOwnerPinOrientation)
                {
                    // Replaces the pin-based choice with the wire-based one: a single attached
                    // axis direction puts the text on the far side, and anything else gives
                    // right-justified, centred text.
                    placement = PreferredBoundaryLabelPlacement(plan, feed.At);
                }
                // True when the text cannot be built at all, or when any of its letters has a
                // negative signed distance to a plan wire, meaning it overlaps one. Both incident
                // and foreign wires are tested with a zero margin here.
                var intrinsicAttachedTextIntersectsWire =
                    !TryBuildLocalLabelInk(feed.Net, feed.At, placement, out var intrinsicText)
                    || !LocalLabelInkKeepsWireClearance(
                        plan, intrinsicText!, feed.At, foreignWireClearanceIu: 0);
                // Only the WireBlockGeneral strategy gets the clearance search for local labels,
                // and only when the pin decided the direction or the plain placement collides.
                // Every other case takes the simple stub label at the end of this branch.
                if (string.Equals(strategyId, "WireBlockGeneral", StringComparison.Ordinal)
                    && (hopHasOwnerPinOrientation || intrinsicAttachedTextIntersectsWire))
                {
                    // A pin-decided pose is searched from unchanged. A colliding wire-based pose
                    // is first replaced by the repair pose, which looks only at horizontal wires.
                    var selected = SelectLocalLabelPlacement(
                        sch, plan, geom, feed.Net, feed.At,
                        hopHasOwnerPinOrientation
                            ? placement
                            : PreferredLocalLabelRepairPlacement(plan, feed.At));
                    SheetBuilder.AddScopedLabelAtPose(
                        sch, feed.Net, feed.At, selected.OrientationDegrees,
                        selected.JustifyH, selected.JustifyV, scopes, uuids);
                    continue;
                }

                // The plain path passes a one-grid stub direction derived from the wire-based pose
                // instead of a full orientation and justification.
                SheetBuilder.AddScopedLabel(
                    sch, feed.Net, feed.At, PreferredBoundaryLabelDirection(plan, feed.At), scopes, uuids);
            }
        }

        // Every remaining cross-sheet net of the block is labelled at its first placed symbol pin.
        var existing = new HashSet<string>(sch.HierarchicalLabels.Select(h => h.Name), StringComparer.Ordinal);
        // Nets arrive in ordinal order, so labels and any failure are produced in a stable order.
        // A net already named by a hierarchical label on the sheet is skipped, including labels
        // added above and any present before this call.
        foreach (var net in CrossSheetNets(blockParts, scopes))
        {
            if (existing.Contains(net)) continue;
            // Uses the first match over placed symbols in plan order and pins in ordinal pin
            // order, so the position is stable for a given plan.
            if (TryFirstPinWorld(plan, geom, net, out var position))
            {
                var selected = SelectBoundaryLabelPlacement(
                    sch, plan, geom, net, position,
                    PreferredBoundaryLabelPlacement(plan, geom, net, position, out _));
                SheetBuilder.AddScopedLabelAtPose(
                    sch, net, position, selected.OrientationDegrees, selected.JustifyH, selected.JustifyV,
                    scopes, uuids);
                existing.Add(net);
                continue;
            }
            // No placed symbol exposes the net, so the sub-sheet would have no matching
            // hierarchical label for it: fail closed.
            throw new SchematicCompilerContractException($"Sheet '{sheetName}': cross-sheet net '{net}' is carried by " +
                "a block part but no PLACED symbol exposes it, so its hierarchical label has no honest position. The root sheet derives its '" +
                $"{net}' pin independently, so emitting nothing would strand the net on both sides of the " +
                "sheet edge (hierarchical_label_mismatch + an unjoinable net-graph edge).");
        }

        // Only the pass-2 plan's flag anchors are exported, and only after every label step has
        // succeeded; pass-1 anchors are dropped with that plan.
        if (flagAnchors is not null)
        {
            foreach (var anchor in plan.FlagAnchors)
            {
                flagAnchors.Add(anchor);
            }
        }

        return BlockLayoutOutcome.Placed;
    }

    /// <summary>
    /// Tries the core engine, then — only for a block with exactly one cross-sheet net — the
    /// GPIO-arm engine, then the wired fallback engine. The first engine that lays the block
    /// merges its fragment into <paramref name="plan"/> and adds its feed points to
    /// <paramref name="feeds"/>; <paramref name="strategyId"/> is the claiming strategy's id.
    /// Returns <c>false</c> when no engine lays the block.
    /// </summary>
    internal static bool Dispatch(SchematicLayoutPlan plan, IPinGeometry geom,
        IReadOnlyList<DesignPart> block, long originX, long laneY, List<FeedPoint> feeds,
        IReadOnlyDictionary<string, NetScope> scopes, out string strategyId)
    {
        // Stays empty when every engine declines, which is the case the false return reports.
        strategyId = string.Empty;
        // Computed once and shared by the context and by the GPIO-arm gate below.
        var crossSheetNets = CrossSheetNets(block, scopes);
        // With exactly one cross-sheet net, that net is passed as the single focus net; with zero
        // or several, an empty string is passed, and the full list goes along either way. The last
        // argument is an empty array of (position, net) pairs.
        var context = new BlockLayoutContext(block, geom, originX, laneY,
            crossSheetNets.Count == 1 ? crossSheetNets[0] : string.Empty, crossSheetNets, true, scopes,
            Array.Empty<(Vector2L Position, string Net)>());
        // The core engine always runs first, and a claim returns immediately, so later engines
        // never see a block the core engine laid.
        if (s_coreEngine.TryLayBlock(context, out var fragment))
        {
            strategyId = fragment.StrategyId;
            // Merge writes the fragment into the caller's plan at laneY and returns feed points,
            // which are appended to whatever the list already holds.
            feeds.AddRange(s_coreEngine.Merge(plan, fragment, laneY));
            return true;
        }
        // Consulted only when the block has exactly one cross-sheet net; blocks with none or
        // several go straight to the wired fallback engine.
        if (crossSheetNets.Count == 1
            && s_gpioArmsEngine.TryLayBlock(context, out fragment))
        {
            strategyId = fragment.StrategyId;
            feeds.AddRange(s_gpioArmsEngine.Merge(plan, fragment, laneY));
            return true;
        }
        // Last resort; its strategies are offered the block in the order listed in the engine
        // field.
        if (s_wiredFallbackEngine.TryLayBlock(context, out fragment))
        {
            strategyId = fragment.StrategyId;
            feeds.AddRange(s_wiredFallbackEngine.Merge(plan, fragment, laneY));
            return true;
        }

        // No fragment was merged, so the plan and the feed list are left as they were given.
        return false;
    }

    /// <summary>
    /// The block's distinct cross-sheet nets (scope <see cref="NetKind.CrossSheet"/>), in ordinal
    /// order.
    /// </summary>
    private static IReadOnlyList<string> CrossSheetNets(
        IReadOnlyList<DesignPart> block, IReadOnlyDictionary<string, NetScope> scopes) =>
        [.. block.SelectMany(p => p.PinNets.Values)
            .Where(n => scopes.TryGetValue(n, out var scope) && scope.Kind == NetKind.CrossSheet)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)];

    /// <summary>
    /// Fails closed when the block layout reported success but the resulting plan does not
    /// place every block part: block parts are excluded from the grid fallback on this path,
    /// so an omitted part would be missing from the sheet entirely.
    /// </summary>
    internal static void EnsureBlockPartsPlaced(
        SchematicLayoutPlan plan, IReadOnlyList<DesignPart> blockParts, string sheetName)
    {
        // Parts are matched to placed symbols by reference designator alone, compared ordinally.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(blockParts);
        var placed = new HashSet<string>(plan.Symbols.Select(s => s.Part.RefDes), StringComparer.Ordinal);
        // Missing designators are deduplicated and sorted so the message is stable. Example: block
        // parts R1, R2, R2, C1 with only R1 placed give "C1, R2", and the message reads 1 of 4.
        // The first count is distinct placed designators, while the second counts list entries.
        var missing = blockParts.Select(p => p.RefDes).Where(r => !placed.Contains(r))
            .Distinct(StringComparer.Ordinal).OrderBy(r => r, StringComparer.Ordinal).ToList();
        // Returns silently when every block designator is placed, even if the plan also places
        // extra symbols.
        if (missing.Count == 0)
        {
            return;
        }
        throw new SchematicCompilerContractException(string.Create(CultureInfo.InvariantCulture,
            $"Sheet '{sheetName}': the matched block layout reported success but placed {placed.Count} of {blockParts.Count} block parts, omitting {string.Join(", ", missing)}. SheetBuilder excludes every " +
            $"block part from the grid fallback on this path, so an omitted part would be missing from the sheet " +
            $"entirely. Fix the strategy or make it decline — do not ship a sheet that drops a part."));
    }

    /// <summary>
    /// World position of the first placed pin carrying <paramref name="net"/> (symbols in
    /// placement order, pins in ordinal pin-number order), or <c>false</c> when no placed
    /// symbol exposes it.
    /// </summary>
    private static bool TryFirstPinWorld(
        SchematicLayoutPlan plan, LibSymbolPinGeometry geom, string net, out Vector2L at)
    {
        // Symbols are scanned in plan order and pins sorted ordinally by pin number. So for a net
        // on pins "10" and "2" of one symbol, pin "10" wins, because "1" sorts before "2".
        foreach (var symbol in plan.Symbols)
        {
            foreach (var (pin, pinNet) in symbol.Part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!string.Equals(pinNet, net, StringComparison.Ordinal))
                {
                    continue;
                }
                // The world position uses the symbol's placed position, orientation and mirror
                // flag.
                at = geom.PinPosition(
                    symbol.Part,
                    pin,
                    symbol.Position,
                    symbol.Orientation,
                    symbol.Mirror);
                return true;
            }
        }

        // No placed symbol has a pin on the net; the default position is returned with false.
        at = default;
        return false;
    }

    /// <summary>
    /// One-grid-step stub direction matching the justification of
    /// <see cref="PreferredBoundaryLabelPlacement(SchematicLayoutPlan, Vector2L)"/>.
    /// </summary>
    private static Vector2L PreferredBoundaryLabelDirection(
        SchematicLayoutPlan plan, Vector2L at)
    {
        var placement = PreferredBoundaryLabelPlacement(plan, at);
        // Vertical justification is tested first: Bottom gives a stub toward −Y, Top toward +Y,
        // left-justified centred text toward +X, and anything else toward −X. The default
        // right/centre pose therefore yields (−12_700, 0).
        return placement.JustifyV == TextJustifyV.Bottom ? new Vector2L(0, -GridSnap)
            : placement.JustifyV == TextJustifyV.Top ? new Vector2L(0, GridSnap)
            : placement.JustifyH == TextJustifyH.Left ? new Vector2L(GridSnap, 0)
            : new Vector2L(-GridSnap, 0);
    }

    /// <summary>
    /// A candidate label's text pose. Value equality is what lets the candidate lists be
    /// deduplicated through a HashSet.
    /// </summary>
    private readonly record struct BoundaryLabelPlacement(
        double OrientationDegrees, TextJustifyH JustifyH, TextJustifyV JustifyV);

    /// <summary>
    /// A label pose tied to a position. DoglegStart holds the original anchor when the label was
    /// moved off it, and is null otherwise.
    /// </summary>
    private readonly record struct BoundaryLabelAnchorPlacement(
        Vector2L Position, BoundaryLabelPlacement Text, Vector2L? DoglegStart);

    /// <summary>
    /// Chooses a pose from the directions of plan wires ending at the point. Zero or several
    /// distinct directions give right-justified, centred text; a single direction puts the text on
    /// the side away from that wire.
    /// </summary>
    private static BoundaryLabelPlacement PreferredBoundaryLabelPlacement(
        SchematicLayoutPlan plan, Vector2L at)
    {
        var directions = AttachedBoundaryDirections(plan, at);
        if (directions.Count != 1)
        {
            return new BoundaryLabelPlacement(
                0, TextJustifyH.Right, TextJustifyV.Center);
        }

        // Example: a lone wire from (0, 0) to (50_800, 0), read at (0, 0), gives direction (1, 0),
        // so the text is right-justified and runs toward −X from the anchor. Two wires both
        // leaving toward +X still count as one direction.
        var (dx, dy) = directions.Single();
        return (dx, dy) switch
        {
            // The label extends away from the single attached wire.
            (1, 0) => new BoundaryLabelPlacement(0, TextJustifyH.Right, TextJustifyV.Center),
            (-1, 0) => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Center),
            (0, -1) => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Top),
            (0, 1) => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Bottom),
            _ => new BoundaryLabelPlacement(0, TextJustifyH.Right, TextJustifyV.Center),
        };
    }

    /// <summary>
    /// The mapping here runs outward from the pin body, not away from a wire. An exit of +X gives
    /// left-justified text that starts at the pin and runs further out.
    /// </summary>
    private static BoundaryLabelPlacement PreferredBoundaryLabelPlacement(
        SchematicLayoutPlan plan, LibSymbolPinGeometry geom, string net, Vector2L at, out bool fromOwnerPin)
    {
        // When a placed pin of the net sits exactly at `at`, the label follows that pin's
        // outward exit direction from its body (the graphical body box, or the symbol box when
        // that is degenerate). A pin facing no pure axis, or no owner pin at all, falls back to
        // the attached-wire placement.
        foreach (var symbol in plan.Symbols)
        {
            // Only pins carrying this net are examined. The first one whose world position equals
            // the point decides, even if a later symbol also has a pin there.
            foreach (var (pin, pinNet) in symbol.Part.PinNets
                         .OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!string.Equals(pinNet, net, StringComparison.Ordinal))
                {
                    continue;
                }
                var pinPosition = geom.PinPosition(
                    symbol.Part, pin, symbol.Position, symbol.Orientation, symbol.Mirror);
                if (pinPosition != at)
                {
                    continue;
                }
                // Set before the exit direction is known, so it stays true even when the exit is
                // not a pure axis and the wire-based overload supplies the pose.
                fromOwnerPin = true;
                var body = geom.SymbolGraphicalBodyBox(
                    symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
                // A zero or negative width or height makes the graphical body degenerate, so the
                // symbol box is used and the exit is classified against a box with area.
                if (body.Size.X <= 0 || body.Size.Y <= 0)
                {
                    body = geom.SymbolBox(
                        symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
                }
                // The outward vector is compared with the four unit axes; any other value falls
                // through to the wire-based overload.
                var exit = BlockNetRouter.Classify(body, pinPosition);
                return exit.Outward switch
                {
                    { X: 1, Y: 0 } => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Center),
                    { X: -1, Y: 0 } => new BoundaryLabelPlacement(0, TextJustifyH.Right, TextJustifyV.Center),
                    { X: 0, Y: -1 } => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Bottom),
                    { X: 0, Y: 1 } => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Top),
                    _ => PreferredBoundaryLabelPlacement(plan, at),
                };
            }
        }
        // No owner pin sits at the point; the caller sees false and the pose comes from attached
        // wires alone.
        fromOwnerPin = false;
        return PreferredBoundaryLabelPlacement(plan, at);
    }

    /// <summary>
    /// Like the wire-based overload, but only horizontal wires count. Example: one wire toward −X
    /// plus one toward +Y makes two directions in the full set, which would give right-justified
    /// text. Here only (−1, 0) remains, so the text is left-justified, away from that wire.
    /// </summary>
    private static BoundaryLabelPlacement PreferredLocalLabelRepairPlacement(
        SchematicLayoutPlan plan, Vector2L at)
    {
        var axisDirections = AttachedBoundaryDirections(plan, at)
            .Where(direction => direction.y == 0)
            .ToList();
        // With no horizontal wire, or wires on both sides, this defers to the wire-based overload.
        if (axisDirections.Count != 1)
        {
            return PreferredBoundaryLabelPlacement(plan, at);
        }

        return axisDirections[0].x switch
        {
            -1 => new BoundaryLabelPlacement(0, TextJustifyH.Left, TextJustifyV.Center),
            1 => new BoundaryLabelPlacement(0, TextJustifyH.Right, TextJustifyV.Center),
            _ => PreferredBoundaryLabelPlacement(plan, at),
        };
    }

    /// <summary>
    /// Collects the unit direction from the point toward the far end of each plan wire that starts
    /// or ends exactly there.
    /// </summary>
    private static HashSet<(int x, int y)> AttachedBoundaryDirections(
        SchematicLayoutPlan plan, Vector2L at)
    {
        var directions = new HashSet<(int x, int y)>();
        foreach (var wire in plan.Wires)
        {
            Vector2L? other = null;
            if (wire.Start == at)
            {
                other = wire.End;
            }
            else if (wire.End == at)
            {
                other = wire.Start;
            }
            // A wire not touching the point is skipped, and so is a zero-length wire whose both
            // ends lie on it, since it has no direction.
            if (other is null || other.Value == at)
            {
                continue;
            }
            // Only axis-aligned wires contribute; a diagonal wire ending at the point adds
            // nothing. Example: a wire from (0, 0) to (0, −25_400), read at (0, 0), adds (0, −1).
            if (other.Value.Y == at.Y)
            {
                directions.Add((Math.Sign(other.Value.X - at.X), 0));
            }
            else if (other.Value.X == at.X)
            {
                directions.Add((0, Math.Sign(other.Value.Y - at.Y)));
            }
        }
        // A set, so two wires leaving the same way count once; callers test Count == 1 to mean one
        // attached side.
        return directions;
    }

    /// <summary>
    /// Returns the first candidate that clears with a 3_810 margin to wires touching the anchor,
    /// otherwise the first that clears with zero margin there, otherwise the preferred pose
    /// unchanged. Wires not touching the anchor need 3_810 in both rounds.
    /// </summary>
    private static BoundaryLabelPlacement SelectLocalLabelPlacement(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement preferred)
    {
        // Candidates keep the preferred orientation and vary only the justification, in a
        // fixed order so the result is deterministic.
        var oppositeJustification = preferred.JustifyH == TextJustifyH.Left
            ? TextJustifyH.Right
            : TextJustifyH.Left;
        BoundaryLabelPlacement[] candidates =
        [
            preferred,
            preferred with { JustifyV = TextJustifyV.Bottom },
            preferred with { JustifyV = TextJustifyV.Top },
            preferred with { JustifyV = TextJustifyV.Center },
            preferred with { JustifyH = oppositeJustification },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Bottom },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Top },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Center },
        ];
        // Removes duplicates while keeping the first-seen order. A centred preferred pose
        // reappears as the fourth and eighth entries, leaving six distinct candidates.
        var bounded = new HashSet<BoundaryLabelPlacement>();
        var visibleBounds = candidates
            .Where(candidate => bounded.Add(candidate))
            .ToArray();
        // Casting to a nullable lets "no candidate passed" come back as null, which a default
        // struct could not be told apart from.
        return visibleBounds.Cast<BoundaryLabelPlacement?>().FirstOrDefault(candidate =>
            candidate.HasValue
            && LocalLabelPlacementIsClear(
                sch, plan, geom, net, at, candidate.Value, incidentWireClearanceIu: 3_810))
            ?? visibleBounds.FirstOrDefault(candidate =>
                LocalLabelPlacementIsClear(
                    sch, plan, geom, net, at, candidate, incidentWireClearanceIu: 0), preferred);
    }

    /// <summary>
    /// Local-label check against plan wires rather than the rendered sheet wires, then existing
    /// sheet labels, then every placed symbol body. The foreign-wire margin is fixed at 3_810 and
    /// the incident margin is supplied by the caller.
    /// </summary>
    private static bool LocalLabelPlacementIsClear(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement placement, long incidentWireClearanceIu)
    {
        if (!TryBuildLocalLabelInk(net, at, placement, out var ink)
            || !LocalLabelInkKeepsWireClearance(
                plan, ink!, at, 3_810, incidentWireClearanceIu)
            || !TextClearsExistingLabels(sch, ink!))
        {
            return false;
        }

        // Each body uses the graphical body box, falling back to the symbol box when that box has
        // no area, as in the owner-pin lookup.
        foreach (var symbol in plan.Symbols)
        {
            var body = geom.SymbolGraphicalBodyBox(
                symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
            if (body.Size.X <= 0 || body.Size.Y <= 0)
            {
                body = geom.SymbolBox(symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
            }
            if (!TextClearsBody(ink!, body))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the stroke ink a local label would have: 12_700 height and width, zero thickness, and
    /// not bold, italic or mirrored. The result is TryBuild's own success flag.
    /// </summary>
    private static bool TryBuildLocalLabelInk(
        string text, Vector2L at, BoundaryLabelPlacement placement,
        out SchematicStrokeTextPrimitive? ink) =>
        SchematicStrokeTextGeometry.TryBuild(new SchematicStrokeTextRequest(
                text, at, placement.OrientationDegrees,
                placement.JustifyH, placement.JustifyV,
                12_700, 12_700, 0, false, false, false), out ink, out _);

    /// <summary>
    /// Compares candidate ink with every label already on the sheet. Plain labels are rebuilt from
    /// their stored text attributes, while global and hierarchical labels go through their
    /// resolvers. An obstacle whose ink cannot be built is skipped rather than counted as a
    /// collision.
    /// </summary>
    private static bool TextClearsExistingLabels(Schematic sch, SchematicStrokeTextPrimitive candidate)
    {
        foreach (var obstacle in sch.Labels)
        {
            if (SchematicStrokeTextGeometry.TryBuild(new SchematicStrokeTextRequest(
                    obstacle.Name, obstacle.Position, obstacle.Orientation,
                    obstacle.JustifyH, obstacle.JustifyV, obstacle.TextHeight,
                    obstacle.TextWidth, obstacle.Thickness ?? 0, obstacle.IsBold,
                    obstacle.IsItalic, obstacle.IsMirrored),
                    out var obstacleInk, out _)
                && obstacleInk is not null
                && !TextClearsText(candidate, obstacleInk))
            {
                return false;
            }
        }
        foreach (var global in sch.GlobalLabels)
        {
            var globalInk = SchematicHierarchyTextGeometry.ResolveGlobalLabel(global)?.Primitive;
            if (globalInk is not null && !TextClearsText(candidate, globalInk))
            {
                return false;
            }
        }
        foreach (var hierarchical in sch.HierarchicalLabels)
        {
            var hierarchicalInk = SchematicHierarchyTextGeometry.ResolveHierarchicalLabel(hierarchical)?.Primitive;
            if (hierarchicalInk is not null && !TextClearsText(candidate, hierarchicalInk))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tests every stroke segment of one text against every segment of the other, as capsules of
    /// their stroke widths. Any pair closer than 3_810 signed distance fails, so the cost grows
    /// with the product of the segment counts.
    /// </summary>
    private static bool TextClearsText(
        SchematicStrokeTextPrimitive first, SchematicStrokeTextPrimitive second)
    {
        foreach (var a in first.Segments)
        {
            var firstCapsule = new SchematicReadabilityCapsule(a.Start, a.End, first.StrokeWidthIu);
            foreach (var b in second.Segments)
            {
                var secondCapsule = new SchematicReadabilityCapsule(
                    b.Start, b.End, second.StrokeWidthIu);
                if (SchematicReadabilityGeometry.SignedDistanceIu(
                        firstCapsule, secondCapsule) < 3_810)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Wires touching <paramref name="attachment"/> must keep
    /// <paramref name="incidentWireClearanceIu"/> from the text; every other wire must keep
    /// <paramref name="foreignWireClearanceIu"/>.</summary>
    private static bool LocalLabelInkKeepsWireClearance(
        SchematicLayoutPlan plan, SchematicStrokeTextPrimitive ink, Vector2L attachment,
        long foreignWireClearanceIu, long incidentWireClearanceIu = 0)
    {
        foreach (var wire in plan.Wires)
        {
            // Plan wires are modelled as capsules 1_524 wide.
            var wireCapsule = new SchematicReadabilityCapsule(wire.Start, wire.End, 1_524);
            foreach (var segment in ink.Segments)
            {
                var lettersCapsule = new SchematicReadabilityCapsule(
                    segment.Start, segment.End, ink.StrokeWidthIu);
                // A wire is incident when either end is exactly the attachment point; a wire that
                // merely passes through it counts as foreign. With a foreign margin of 3_810 and
                // an incident margin of 0, the text may sit right against the wire it hangs on
                // while keeping 3_810 from all others.
                var clearance = wire.Start == attachment || wire.End == attachment
                    ? incidentWireClearanceIu : foreignWireClearanceIu;
                if (SchematicReadabilityGeometry.SignedDistanceIu(
                        lettersCapsule, wireCapsule) < clearance)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// First tries the label at its anchor with the two-round search. If no candidate clears and
    /// exactly one horizontal wire is attached, it tries one grid step toward +Y and then toward
    /// −Y, using Top justification for +Y and Bottom for −Y. Otherwise it returns the preferred
    /// pose at the anchor with no dogleg.
    /// </summary>
    private static BoundaryLabelAnchorPlacement SelectBoundaryLabelAnchorPlacement(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement preferred)
    {
        if (TrySelectBoundaryLabelPlacement(sch, plan, geom, net, at, preferred, out var selected))
        {
            return new BoundaryLabelAnchorPlacement(at, selected, null);
        }

        // With a single horizontal wire attached, try the label one grid step below and then
        // above the anchor, joined back to it by a short dogleg.
        var attachedDirections = AttachedBoundaryDirections(plan, at);
        if (attachedDirections.Count == 1
            && attachedDirections.Single().y == 0)
        {
            foreach (var dy in new[] { GridSnap, -GridSnap })
            {
                // Checked arithmetic: an anchor within one grid step of the long range throws
                // OverflowException instead of wrapping.
                var candidateAt = new Vector2L(at.X, checked(at.Y + dy));
                var bottomJustify = dy > 0 ? TextJustifyV.Top : TextJustifyV.Bottom;
                var alternateH = preferred.JustifyH == TextJustifyH.Left
                    ? TextJustifyH.Right
                    : TextJustifyH.Left;
                BoundaryLabelPlacement[] candidates =
                [
                    preferred with { JustifyV = bottomJustify },
                    preferred with { JustifyH = alternateH, JustifyV = bottomJustify },
                ];
                foreach (var candidate in candidates)
                {
                    // An offset candidate must clear sheet labels, sheet wires by 3_810 and symbol
                    // bodies; off the anchor there is no zero-margin retry.
                    if (!BoundaryLabelPlacementIsClear(
                            sch, plan, geom, net, candidateAt, candidate,
                            requiredWireClearanceIu: 3_810)) continue;
                    if (!TryBuildHierarchicalLabelInk(net, candidateAt, candidate, out var ink)
                        || ink is null) continue;
                    // The hop is not in sch.Wires yet, so it is tested on its own: a 1_524-wide
                    // capsule from the anchor to the offset position, which the text must clear by
                    // 3_810.
                    var hop = new SchematicReadabilityCapsule(at, candidateAt, 1_524);
                    if (!TextClearsCapsule(ink, hop, 3_810)) continue;
                    // The original anchor is returned as DoglegStart so the caller can draw the
                    // joining wire.
                    return new BoundaryLabelAnchorPlacement(candidateAt, candidate, at);
                }
            }
        }

        // Falls back to the preferred pose at the anchor even though it failed the clearance
        // tests.
        return new BoundaryLabelAnchorPlacement(at, preferred, null);
    }

    private static BoundaryLabelPlacement SelectBoundaryLabelPlacement(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement preferred) =>
        TrySelectBoundaryLabelPlacement(sch, plan, geom, net, at, preferred, out var selected)
            ? selected
            : preferred;

    /// <summary>
    /// Runs two rounds, first with a 3_810 wire margin and then with zero; both rounds still
    /// require clearing labels and symbol bodies. When both fail it returns false with the
    /// preferred pose, which lets the anchor variant try a dogleg.
    /// </summary>
    private static bool TrySelectBoundaryLabelPlacement(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement preferred, out BoundaryLabelPlacement selected)
    {
        var candidates = BoundaryLabelCandidates(preferred);
        var clear = candidates.Cast<BoundaryLabelPlacement?>().FirstOrDefault(candidate =>
            candidate.HasValue
            && BoundaryLabelPlacementIsClear(sch, plan, geom, net, at, candidate.Value,
                requiredWireClearanceIu: 3_810));
        if (clear.HasValue)
        {
            selected = clear.Value;
            return true;
        }

        // Otherwise accept the first candidate that clears everything without the wire margin.
        var exactAnchor = candidates.Cast<BoundaryLabelPlacement?>().FirstOrDefault(candidate =>
            candidate.HasValue
            && BoundaryLabelPlacementIsClear(sch, plan, geom, net, at, candidate.Value,
                requiredWireClearanceIu: 0));
        if (exactAnchor.HasValue)
        {
            selected = exactAnchor.Value;
            return true;
        }

        selected = preferred;
        return false;
    }

    /// <summary>
    /// Same eight-entry order as the local search, deduplicated the same way, so a centred
    /// preferred pose leaves six candidates.
    /// </summary>
    private static BoundaryLabelPlacement[] BoundaryLabelCandidates(BoundaryLabelPlacement preferred)
    {
        var oppositeJustification = preferred.JustifyH == TextJustifyH.Left
            ? TextJustifyH.Right
            : TextJustifyH.Left;
        BoundaryLabelPlacement[] candidates =
        [
            preferred,
            preferred with { JustifyV = TextJustifyV.Bottom },
            preferred with { JustifyV = TextJustifyV.Top },
            preferred with { JustifyV = TextJustifyV.Center },
            preferred with { JustifyH = oppositeJustification },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Bottom },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Top },
            preferred with { JustifyH = oppositeJustification, JustifyV = TextJustifyV.Center },
        ];
        var bounded = new HashSet<BoundaryLabelPlacement>();
        return candidates.Where(candidate => bounded.Add(candidate)).ToArray();
    }

    private static bool TryBuildHierarchicalLabelInk(
        string text, Vector2L at, BoundaryLabelPlacement placement,
        out SchematicStrokeTextPrimitive? ink)
    {
        // The probe is a bidirectional hierarchical label at 12_700 text size, so its ink comes
        // from the hierarchical-label resolver; a null resolution yields false.
        var label = new SchHierarchicalLabel
        {
            Name = text,
            Shape = LabelShape.Bidirectional,
            Position = at,
            Orientation = placement.OrientationDegrees,
            TextHeight = 12_700,
            TextWidth = 12_700,
            JustifyH = placement.JustifyH,
            JustifyV = placement.JustifyV,
        };
        ink = SchematicHierarchyTextGeometry.ResolveHierarchicalLabel(label)?.Primitive;
        return ink is not null;
    }

    /// <summary>
    /// Unlike the local check, this one tests sch.Wires, which holds the rendered wires plus any
    /// doglegs added so far, and uses one margin for every wire.
    /// </summary>
    private static bool BoundaryLabelPlacementIsClear(
        Schematic sch, SchematicLayoutPlan plan, IPinGeometry geom, string net,
        Vector2L at, BoundaryLabelPlacement placement, long requiredWireClearanceIu)
    {
        if (!TryBuildHierarchicalLabelInk(net, at, placement, out var ink) || ink is null)
        {
            return false;
        }
        if (!TextClearsExistingLabels(sch, ink)) return false;

        foreach (var wire in sch.Wires)
        {
            var obstacle = new SchematicReadabilityCapsule(wire.Start, wire.End, 1_524);
            if (!TextClearsCapsule(ink, obstacle, requiredWireClearanceIu))
            {
                return false;
            }
        }

        // The label's rendered stroke outline must stay clear of every placed symbol's body.
        foreach (var symbol in plan.Symbols)
        {
            var body = geom.SymbolGraphicalBodyBox(
                symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
            if (body.Size.X <= 0 || body.Size.Y <= 0)
            {
                body = geom.SymbolBox(symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
            }
            if (!TextClearsBody(ink, body))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fails if any letter segment comes closer than the margin; with a margin of 0, only real
    /// overlap fails.
    /// </summary>
    private static bool TextClearsCapsule(
        SchematicStrokeTextPrimitive text, SchematicReadabilityCapsule obstacle,
        long requiredClearanceIu)
    {
        foreach (var segment in text.Segments)
        {
            var lettersCapsule = new SchematicReadabilityCapsule(
                segment.Start, segment.End, text.StrokeWidthIu);
            if (SchematicReadabilityGeometry.SignedDistanceIu(
                    lettersCapsule, obstacle) < requiredClearanceIu)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each segment's signed distance to the body box goes through the calibration comparator with
    /// a zero minimum; a segment passes unless the comparator reports Fail.
    /// </summary>
    private static bool TextClearsBody(SchematicStrokeTextPrimitive text, Box2L body)
    {
        foreach (var segment in text.Segments)
        {
            var lettersCapsule = new SchematicReadabilityCapsule(
                segment.Start, segment.End, text.StrokeWidthIu);
            if (!PassesOverlapComparator(
                    SchematicReadabilityGeometry.SignedDistanceIu(lettersCapsule, body)))
            {
                return false;
            }
        }
        return true;
    }

    private static bool PassesOverlapComparator(long signedDistanceIu) =>
        SchematicReadabilityOpenCalibrationPolicy.CompareMinimumClearance(signedDistanceIu, 0)
            != SchematicReadabilityOpenCalibrationComparatorOutcome.Fail;

    /// <summary>Bounding box of every item a block actually places (symbol
    /// bounds, wire ends, junctions, power symbols, no-connects, feeds) — the inset check
    /// operates on the ACTUAL layout span, not the requested origin.</summary>
    private static Box2L PlanExtent(
        SchematicLayoutPlan plan, LibSymbolPinGeometry geom, IReadOnlyList<FeedPoint> feeds)
    {
        // Sentinels, so the first included point sets all four bounds.
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        void Include(Vector2L p)
        {
            if (p.X < minX)
            {
                minX = p.X;
            }
            if (p.Y < minY)
            {
                minY = p.Y;
            }
            if (p.X > maxX)
            {
                maxX = p.X;
            }
            if (p.Y > maxY)
            {
                maxY = p.Y;
            }
        }
        // A box contributes its top-left Position and its (Right, Bottom) corner.
        void IncludeBox(Box2L b)
        {
            Include(b.Position);
            Include(new Vector2L(b.Right, b.Bottom));
        }

        // Symbols contribute SymbolBox, not the graphical body box that the label checks prefer.
        foreach (var symbol in plan.Symbols)
        {
            IncludeBox(geom.SymbolBox(symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror));
        }
        foreach (var wire in plan.Wires)
        {
            Include(wire.Start);
            Include(wire.End);
        }
        foreach (var junction in plan.Junctions)
        {
            Include(junction.Position);
        }
        foreach (var power in plan.PowerSymbols)
        {
            Include(power.At);
        }
        foreach (var noConnect in plan.NoConnects)
        {
            Include(noConnect.Position);
        }
        // Feed points are included because labels are later placed there, so the fit check covers
        // them.
        foreach (var feed in feeds)
        {
            Include(feed.At);
        }
        // Example: included points (0, 0) and (50_800, 25_400) give a box at (0, 0) of size 50_800
        // by 25_400.
        return new Box2L(new Vector2L(minX, minY), new Vector2L(maxX - minX, maxY - minY));
    }

    /// <summary>
    /// True when <paramref name="extent"/>'s size, plus <see cref="Inset"/> of clearance around
    /// every side, still fits inside <paramref name="frame"/>'s own size.
    /// </summary>
    internal static bool FitsFrame(Box2L extent, Box2L frame) =>
        extent.Size.X <= frame.Size.X - (2L * Inset) &&
        extent.Size.Y <= frame.Size.Y - (2L * Inset);

    /// <summary>Snaps a coordinate up onto the 1.27 mm grid.</summary>
    private static long Snap(long v) => (v + GridSnap - 1L) / GridSnap * GridSnap;

    /// <summary>
    /// Strategies within an engine are tried in the listed order; each engine instance is static
    /// and shared by every call.
    /// </summary>
    private static readonly BlockLayoutEngine s_coreEngine = new([
        new RelayDriverStrategy(),
        new LdoDecouplingStrategy(),
        new Rs485Strategy(),
        new TransistorDriverStrategy(),
        new TestPointRowStrategy(),
    ]);
    /// <summary>
    /// Reached only for blocks with exactly one cross-sheet net; see the gate in Dispatch.
    /// </summary>
    private static readonly BlockLayoutEngine s_gpioArmsEngine = new([
        new ButtonChainStrategy(),
        new ChainBuilderStrategy(),
    ]);
    /// <summary>
    /// The final engine; WireBlockGeneral is last, and its id switches on the local-label clearance
    /// search in Layout.
    /// </summary>
    private static readonly BlockLayoutEngine s_wiredFallbackEngine = new([
        new McuModuleStrategy(),
        new SwitchingConverterStrategy(),
        new ParallelShuntStrategy(),
        new DenseIcStrategy(),
        new PassiveHubStrategy(),
        new WireBlockGeneralStrategy(),
    ]);
}

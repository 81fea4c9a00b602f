/*
 * Builds the physical board. It converts a specification's mechanical outline into a nanometre
 * layout and makes sure the project's symbol and footprint libraries exist. It then fills a Board
 * with copper and technical layers, design-rule minimums, an Edge.Cuts outline, numbered nets and
 * an optional supply-plane zone. For synthesized boards, the outline can be recomputed after
 * placement to hug the footprint keepouts: every footprint is shifted so the new box starts at the
 * origin, then edge-mating connectors slide flush with their edge. AddPowerPlaneZones looks supply
 * nets up in the net-code map that BuildNets returns, and outline shapes are kept in both Shapes
 * and FileOrderedItems.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Specification;
using TorlaVo.Core;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.Diagnostics;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.ProjectFile;
using TorlaVo.Specification;
using Serilog;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Turns validated design intent into a KiCad project with a complete physical board and
/// an opportunistic first placement/connection pass. Missing or unknown artwork is declared
/// in KiCad library tables; files are never copied from another user's installation.
/// </summary>
public static partial class BoardGenerator
{
    /// <summary>
    /// Validates the mechanics first, then converts each cutout path from millimetres to
    /// nanometres, but only for a "contours" outline; other outline shapes get no cutouts. The
    /// decimal product is cast to long, which truncates toward zero, so 12.3456789 mm becomes
    /// 12345678.9 and then 12345678 nm. MechanicalIntent carries the whole specification along with
    /// the derived layout.
    /// </summary>
    static BoardLayout SpecificationLayout(SpecificationBoardSetup mechanics)
    {
        mechanics.Validate();
        // Mechanical polygons are authored in millimetres. TorlaVo stores KiCad-compatible
        // nanometres internally so specification and Tier-2 MCP mutations share one millimetre → nm
        // gateway without a second, subtly different scaling rule at each call site.
        IReadOnlyList<IReadOnlyList<(long X, long Y)>>? cutouts = mechanics.Outline.Shape == "contours"
            ? SpecificationOutlineGeometry.Analyze(mechanics.Outline.Primitives).Cutouts
                .Select(path => (IReadOnlyList<(long X, long Y)>)path
                    .Select(point => (X: point.X * 1_000_000m, Y: point.Y * 1_000_000m))
                    .Select(point => (X: (long)point.X, Y: (long)point.Y))
                    .ToArray())
                .ToArray()
            : null;
        // The placement boundary is handed over in nanometres, so the outline keeps the
        // exact physical dimensions the specification asked for.
        return new BoardLayout(
            SpecificationMechanicalBoardCommand.PlacementBoundary(mechanics.Outline),
            false,
            null,
            cutouts)
        {
            MechanicalIntent = mechanics
        };
    }

    /// <summary>
    /// Unpacks an already resolved mechanical context into BuildPlacedBoardAsync argument by
    /// argument, passing null for the final parameter.
    /// </summary>
    internal static Task<Board?> BuildPlacedBoardWithMechanicalContextAsync(
        BoardDesign design,
        string projectDir,
        LibraryService library,
        List<string> warnings,
        ResolvedBoardMechanicalContext mechanical) =>
        BuildPlacedBoardAsync(
            design,
            projectDir,
            library,
            warnings,
            mechanical.BoardFamily,
            mechanical.BoardWidthMm,
            mechanical.BoardHeightMm,
            mechanical.CopperLayerCount,
            mechanical.FixedPlacements,
            mechanical.Contract,
            mechanical.PhysicalStackupContract,
            null);

    /// <summary>
    /// Returns without touching disk when the MountingHole library, the fiducial library and every
    /// required footprint library already report Available; otherwise it rebuilds the project
    /// libraries and rescans.
    /// </summary>
    static async Task EnsureFootprintsHarvestedAsync(string projectDir, BoardDesign design, LibraryService library)
    {
        var hasMountingHoles = library.InspectFootprintLibrary("MountingHole") == FootprintLibraryStatus.Available;
        var hasFiducials = library.InspectFootprintLibrary(FiducialNickname) == FootprintLibraryStatus.Available;
        var hasRequired = design.RequiredFootprintNicknames.All(n =>
            library.InspectFootprintLibrary(n) == FootprintLibraryStatus.Available);
        if (hasMountingHoles && hasFiducials && hasRequired)
            return;

        CreatedSymbolFactory.MaterializeCreatedSymbols(projectDir, design);
        // Symbol IDs are split on ':' and kept only when they split into exactly two parts, so
        // "Device:R" becomes library "Device", symbol "R", while "Device" or "a:b:c" is dropped
        // silently.
        IReadOnlyList<RequiredSymbol> symbols = design.RequiredSymbolLibIds
            .Select(id => id.Split(':'))
            .Where(p => p.Length == 2)
            .Select(p => new RequiredSymbol(p[0], p[1]))
            .ToList();
        // MountingHole and the fiducial library are always requested alongside the design's own
        // nicknames; ordinal Distinct collapses repeats, so a design that already lists
        // MountingHole requests it once.
        var footprints = design.RequiredFootprintNicknames
            .Append("MountingHole")
            .Append(FiducialNickname)
            .Distinct(StringComparer.Ordinal)
            .Select(n => new RequiredFootprint(n))
            .ToList();
        await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(projectDir, symbols, footprints).ConfigureAwait(false);
        // The library service is pointed at the project directory and rescanned only after the
        // tables are written, so the scan sees the newly declared libraries.
        library.Configure(projectDir, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
    }

static void AddPowerPlaneZones(
        Board board,
        Dictionary<string, int> netCodes,
        BoardLayout layout,
        BoardDesign design,
        CopperStackup stackup)
    {
        if (stackup.PowerPlanes.Count == 0)
        {
            return;
        }

        // Takes the first declared power net that is not ground and already has a net code, which
        // requires the nets to have been built; a design with only ground nets leaves the planes
        // unpoured.
        var powerNet = design.PowerNets.FirstOrDefault(name =>
            !PowerNetClassifier.IsGround(name) && netCodes.ContainsKey(name));
        if (powerNet is null)
        {
            s_log.Information("Power plane(s) left unpoured: the design declares no non-ground supply net.");
            return;
        }
        // The ground plane layer keeps the ground zone; the supply net is poured on the power-role layers.
        var planes = stackup.PowerPlanes.Where(layer => stackup.RoleOf(layer) == LayerRole.Power).ToList();
        // Collects only the power-role layers into one layer mask, so a single zone covers all of
        // them rather than one zone per layer.
        var mask = LayerSet.Empty;
        foreach (var layer in planes)
        {
            mask = mask.With(layer);
        }

        // BuildGroundZone is reused as the zone builder, but with the supply net's code and
        // thermal-relief connections; the zone just added, read back with [^1], is also appended
        // to FileOrderedItems.
        board.Zones.Add(BuildGroundZone(netCodes[powerNet], mask, layout, ZoneConnection.ThermalRelief));
        board.FileOrderedItems.Add(board.Zones[^1]);
        s_log.Information("Power plane poured with {Net} on {Count} layer(s).", powerNet, planes.Count);
    }

    /// <summary>
    /// Accepts the requested copper layer count when CopperStackup.TryCreate allows it; otherwise
    /// it records the rejection reason as a warning and falls back to the default stackup, so the
    /// caller always receives a stackup.
    /// </summary>
    static CopperStackup ResolveStackup(int copperLayerCount, List<string> warnings)
    {
        if (CopperStackup.TryCreate(copperLayerCount, out var stackup, out var rejection))
            return stackup;
        warnings.Add($"Layer stack: {rejection}; built {CopperStackup.Default.LayerCount} copper layers instead.");
        return CopperStackup.Default;
    }

    internal static void SetupLayersFor(Board board, CopperStackup stackup) => SetupLayers(board, stackup);
    static void SetupLayers(Board board, CopperStackup stackup)
    {
        // Copper layers come first, in stackup order; a layer whose role is Signal is typed
        // "signal" and every other role "power", and a layer with no mapped name falls back to the
        // enum's text.
        var copper = stackup.Layers.Select(id => (
            id,
            name: LayerNameMap.GetLayerName(id) ?? id.ToString(),
            type: stackup.RoleOf(id) == LayerRole.Signal ? "signal" : "power"))
            .ToArray();
        // These sixteen technical layers are added to every board, whatever the copper count.
        var technical = new[]
        {
            (LayerId.FAdhes, "F.Adhes", "user"), (LayerId.BAdhes, "B.Adhes", "user"),
            (LayerId.FPaste, "F.Paste", "user"), (LayerId.BPaste, "B.Paste", "user"),
            (LayerId.FSilkS, "F.Silkscreen", "user"), (LayerId.BSilkS, "B.Silkscreen", "user"),
            (LayerId.FMask, "F.Mask", "user"), (LayerId.BMask, "B.Mask", "user"),
            (LayerId.DwgsUser, "User.Drawings", "user"), (LayerId.CmtsUser, "User.Comments", "user"),
            (LayerId.EdgeCuts, "Edge.Cuts", "user"), (LayerId.Margin, "Margin", "user"),
            (LayerId.FCrtYd, "F.Courtyard", "user"), (LayerId.BCrtYd, "B.Courtyard", "user"),
            (LayerId.FFab, "F.Fab", "user"), (LayerId.BFab, "B.Fab", "user")
        };
        foreach (var item in copper.Concat<(LayerId id, string name, string type)>(technical))
        {
            board.LayerOrder.Add(item.id);
            // Ordinal is the LayerId's numeric value, not its position in LayerOrder, and every
            // layer starts enabled and visible.
            board.LayerDescriptors[item.id] = new LayerDescriptor(item.id, item.name)
            {
                Ordinal = (int)item.id,
                LayerType = item.type,
                IsEnabled = true,
                IsVisible = true
            };
        }
    }

    // Rule floor for audited generated artifacts. Synthesized boards use tighter
    // 150 um / 200 um / 100 um escape rules than ordinary consumer-PCB defaults: at the
    // conservative profile every fanout shape's minimum clear pitch is a small gap between
    // adjacent pads, and the broader floor would -- correctly -- flag every connection.
    internal static void SetupDesignRules(Board board, bool synthesized)
    {
        // All values are nanometres: synthesized boards get 0.15 mm clearance, 0.2 mm minimum
        // track and a 0.25 mm drill; others get 0.2 mm, 0.25 mm, a 0.8 mm via and a 0.4 mm drill.
        // Zone clearance follows copper clearance.
        var clearance = synthesized ? 150_000L : 200_000L;
        var trackWidth = synthesized ? 200_000L : 250_000L;
        var viaDiameter = synthesized ? SynthEscapeViaDiameterNm : 800_000L;
        var viaDrill = synthesized ? 250_000L : 400_000L;
        board.Setup.MinCopperClearance = clearance;
        board.Setup.DefaultZoneClearance = clearance;
        board.Setup.MinTrackWidth = trackWidth;
        board.Setup.MinViaDiameter = viaDiameter;
        board.Setup.MinViaDrill = viaDrill;
        // The annulus minimum is written only for synthesized boards; otherwise the existing setup
        // value is left as it is.
        if (synthesized)
            board.Setup.MinViaAnnulus = 100_000;
        // An existing Default net class is kept unchanged; a new one takes the chosen clearance
        // and track width but fixed 0.8 mm and 0.4 mm via sizes in both modes.
        if (!board.NetClasses.ContainsKey("Default"))
            board.NetClasses["Default"] = new TorlaVo.Core.Model.Connectivity.NetClass
            {
                Clearance = clearance,
                TrackWidth = trackWidth,
                ViaDiameter = 800_000L,
                ViaDrill = 400_000L
            };
    }

    static void AddOutline(Board board, BoardLayout layout)
    {
        // Exact outline shapes take precedence over the point polygon; each is cloned and then
        // forced onto Edge.Cuts, so the layer change lands on the copy.
        if (layout.ExactOutlineShapes is not null)
        {
            foreach (var source in layout.ExactOutlineShapes)
            {
                var edge = source.Clone();
                edge.Layer = LayerId.EdgeCuts;
                board.Shapes.Add(edge);
                board.FileOrderedItems.Add(edge);
            }
            return;
        }
        var pts = layout.Points;
        // Draws one 0.1 mm line per point and closes the loop with the modulo, so with four
        // corners the last edge runs from pts[3] back to pts[0].
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            Shape edge = new()
            {
                ShapeType = ShapeType.Line,
                Layer = LayerId.EdgeCuts,
                StrokeWidth = 100_000,
                AbsoluteStart = new Vector2L(a.X, a.Y),
                AbsoluteEnd = new Vector2L(b.X, b.Y)
            };
            board.Shapes.Add(edge);
            board.FileOrderedItems.Add(edge);
        }
    }
    /// <summary>
    /// Expects footprints to be placed already. Returns the input unchanged when there are no
    /// keepouts; otherwise it moves footprints, replaces the outline and returns the new
    /// rectangular layout.
    /// </summary>
    static BoardLayout ShrinkSynthesizedOutlineToFit(Board board, BoardLayout working)
    {
        var keepouts = BuildFootprintKeepouts(board);
        if (keepouts.Count == 0)
            return working;
        // The footprints keep their relative placement; the outline shrinks to hug them
        // instead. Each side keeps a uniform 2 mm rim, but only where that rim is actually
        // needed: a connector whose mating direction points at a board edge stays flush
        // against it rather than being fenced off by the rim. The MLCC edge bias is still
        // topped up on every side.
        var minX = keepouts.Min(b => b.MinX);
        var minY = keepouts.Min(b => b.MinY);
        var maxX = keepouts.Max(b => b.MaxX);
        var maxY = keepouts.Max(b => b.MaxY);
        const long margin = 2_000_000;
        var mating = InferMatingConnectors(board);
        var left = ConnectorsOwnEdgeBand(board, mating, new Vector2L(-1, 0), minX, margin) ? 0L : margin;
        var right = ConnectorsOwnEdgeBand(board, mating, new Vector2L(1, 0), maxX, margin) ? 0L : margin;
        var bottom = ConnectorsOwnEdgeBand(board, mating, new Vector2L(0, -1), minY, margin) ? 0L : margin;
        var top = ConnectorsOwnEdgeBand(board, mating, new Vector2L(0, 1), maxY, margin) ? 0L : margin;
        const long bias = SeparationBiasNm;
        // Each MLCC raises the rim on a side until it sits at least SeparationBiasNm from that
        // edge. An MLCC 0.5 mm in from minX makes left at least the bias minus 0.5 mm, while one
        // already far enough in leaves the margin in place.
        foreach (var p in board.Footprints.Where(MlccNearBoardEdgeRule.IsMlcc).Select(fp => fp.Position))
        {
            left = Math.Max(left, bias - (p.X - minX));
            right = Math.Max(right, bias - (maxX - p.X));
            bottom = Math.Max(bottom, bias - (p.Y - minY));
            top = Math.Max(top, bias - (maxY - p.Y));
        }
        // Translates every footprint so the keepout box starts at (left, bottom) and the new
        // outline can start at the origin; with minX at 10 mm and a 2 mm rim, dx is -8 mm.
        var dx = left - minX;
        var dy = bottom - minY;
        if (dx != 0 || dy != 0)
        {
            foreach (var fp in board.Footprints)
            {
                var previous = fp.Position;
                fp.Position = new Vector2L(fp.Position.X + dx, fp.Position.Y + dy);
                FootprintPlacement.SyncChildGeometry(fp, previous, fp.Orientation);
            }
        }
        // SynthBoardMinDimNm is a sanity floor, not a target: a board whose
        // keepout span is already wider than the floor keeps its exact box.
        var width = Math.Max(maxX - minX + left + right, SynthBoardMinDimNm);
        var height = Math.Max(maxY - minY + bottom + top, SynthBoardMinDimNm);
        // When the minimum dimension wins, the extra room lands on the right and top, because the
        // shift above already fixed the left and bottom rims.
        var shrunk = new BoardLayout(new[] { (0L, 0L), (width, 0L), (width, height), (0L, height) }, false);
        ReplaceOutline(board, shrunk);
        // Connectors slide only after the new outline exists, since the slide measures against the
        // final width and height.
        SlideMatingConnectorsFlush(board,
            mating.Select(m => m.Footprint).ToList(), width, height);
        return shrunk;
    }

/// <summary>
/// Pairs each footprint for which ConnectorMatingGeometry infers a mating direction with that
/// direction; all other footprints are left out.
/// </summary>
static List<(Footprint Footprint, Vector2L Direction)> InferMatingConnectors(Board board)
    {
        var result = new List<(Footprint, Vector2L)>();
        foreach (var footprint in board.Footprints)
        {
            var inference = ConnectorMatingGeometry.TryInfer(footprint, out _);
            if (inference is not null)
                result.Add((footprint, inference.Direction));
        }
        return result;
    }

/// <summary>
/// Returns true only when at least one footprint reaches within margin of the extreme on that side
/// and every footprint that does is a mating connector facing exactly outward; a single other
/// footprint in that band keeps the rim.
/// </summary>
static bool ConnectorsOwnEdgeBand(Board board,
        List<(Footprint Footprint, Vector2L Direction)> mating,
        Vector2L outward, long extreme, long margin)
    {
        var directions = mating.ToDictionary(m => m.Footprint, m => m.Direction);
        // Multiplying by the outward sign lets one comparison serve both ends of an axis: on the
        // left, with extreme 10 mm and a 2 mm margin, a body whose left edge is at 13 mm is
        // skipped and one at 11 mm counts.
        var axis = outward.X != 0 ? outward.X : outward.Y;
        var any = false;
        foreach (var fp in board.Footprints)
        {
            var e = LocalExtent(fp, fp.Orientation.Degrees);
            // A non-positive width and height from LocalExtent
            // means no measurable body.
            if (e.Width <= 0 && e.Height <= 0) // footprints without any extent are skipped
                continue;
            var minX = fp.Position.X + e.MinX;
            var minY = fp.Position.Y + e.MinY;
            // The front is the body edge facing the outward direction, with +Y treated as the top
            // side.
            var front = outward.X == -1 ? minX
                : outward.X == 1 ? minX + e.Width
                : outward.Y == 1 ? minY + e.Height
                : minY;
            if (front * axis < extreme * axis - margin)
                continue;
            if (!directions.TryGetValue(fp, out var claimed) || claimed != outward)
                return false;
            any = true;
        }
        return any;
    }

/// <summary>
/// For each connector, measures the gap between its body and the board edge it mates toward and
/// moves it across that gap when the strip is free.
/// </summary>
static void SlideMatingConnectorsFlush(Board board,
        List<Footprint> connectors, long width, long height)
    {
        foreach (var fp in connectors)
        {
            if (ConnectorMatingGeometry.TryInfer(fp, out _) is not { Direction: var dir })
                continue;
            var e = LocalExtent(fp, fp.Orientation.Degrees);
            var minX = fp.Position.X + e.MinX;
            var minY = fp.Position.Y + e.MinY;
            var maxX = minX + e.Width;
            var maxY = minY + e.Height;
            (long Shift, (long Left, long Bottom, long Right, long Top) Band) = dir switch
            {
                { X: -1 } => (minX, (0L, minY, minX, maxY)),
                { X: 1 } => (width - maxX, (maxX, minY, width, maxY)),
                { Y: 1 } => (height - maxY, (minX, maxY, maxX, height)),
                _ => (minY, (minX, 0L, maxX, minY)),
            };
            // Shift is the gap to the edge and Band is the strip the body would cross; a
            // left-mating connector whose body starts at 1.5 mm moves 1.5 mm toward X = 0. A zero
            // or negative gap means the body is already flush or past the edge, so it stays. Any
            // direction not matching the -X, +X or +Y cases uses the bottom case.
            if (Shift <= 0)
                continue;
            // The overlap test uses strict inequalities, so another footprint's keepout that only
            // touches the strip does not block the slide.
            var occupied = BuildFootprintKeepouts(board.Footprints.Where(other => other != fp))
                .Any(box => box.MinX < Band.Right && box.MaxX > Band.Left
                    && box.MinY < Band.Top && box.MaxY > Band.Bottom);
            if (occupied)
                continue; // a neighbour already occupies the perimeter slice
            var previous = fp.Position;
            // SyncChildGeometry is given the previous position so the footprint's child geometry
            // follows the move.
            fp.Position = new Vector2L(fp.Position.X + dir.X * Shift, fp.Position.Y + dir.Y * Shift);
            FootprintPlacement.SyncChildGeometry(fp, previous, fp.Orientation);
        }
    }
    /// <summary>
    /// Removes every Edge.Cuts shape from both Shapes and FileOrderedItems, including shapes
    /// AddOutline did not draw, before drawing the new outline.
    /// </summary>
    static void ReplaceOutline(Board board, BoardLayout layout)
    {
        board.Shapes.RemoveAll(s => s.Layer == LayerId.EdgeCuts);
        board.FileOrderedItems.RemoveAll(item => item is Shape { Layer: LayerId.EdgeCuts });
        AddOutline(board, layout);
    }
    /// <summary>
    /// Adds net 0 with an empty name first, then sorts named nets ordinally and numbers them from
    /// 1, skipping empty names and duplicates so codes stay contiguous: {"VCC", "GND", "GND", ""}
    /// yields GND = 1 and VCC = 2.
    /// </summary>
    static Dictionary<string, int> BuildNets(Board board, BoardDesign design)
    {
        board.Nets.Add(new NetInfo(0, ""));
        var netCodes = new Dictionary<string, int>(StringComparer.Ordinal);
        var next = 1;
        foreach (var name in design.Nets.OrderBy(n => n, StringComparer.Ordinal))
        {
            if (string.IsNullOrEmpty(name) || netCodes.ContainsKey(name))
                continue;
            board.Nets.Add(new NetInfo(next, name));
            netCodes[name] = next;
            next++;
        }
        return netCodes;
    }
}

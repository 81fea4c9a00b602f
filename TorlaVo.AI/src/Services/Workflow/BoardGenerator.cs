/*
 * Turns a BoardDesign into a KiCad board file, optionally routed, and reports the outcome. Each
 * entry point checks its arguments and harvests footprints into the LibraryService first. It then
 * picks an outline from a mechanical contract, a frozen specification, a family template or a
 * requested size. BuildBoardInMemoryAsync then fixes the pipeline order: layers, design rules,
 * outline, nets, placement, fiducials, pad trimming, ground zones, stitching vias and grid
 * snapping. The routed entry points pass that board through RouteAndFinishBoardAsync before
 * serialising it, and synthesized designs get extra clean-up passes and a project rules file.
 */
using Serilog;
using System.Runtime.InteropServices;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Intent.Routing;
using TorlaVo.AI.Ir.Intent.Stackup;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Ir.Synthesis.Layout;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Placement;
using TorlaVo.AI.Ir.Synthesis.ViaPolicy;
using TorlaVo.Core.Arduino;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Layout;
using TorlaVo.Core.Placement;
using TorlaVo.Core.Routing;
using TorlaVo.Core.Model.DesignIntent;
using TorlaVo.Core.DfmDrc;
using TorlaVo.Core.Dfa;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Builds a real, loadable <c>.kicad_pcb</c> from an un-refined <see cref="BoardDesign"/>.
/// Footprints come from <see cref="LibraryService"/> (whose JIT harvest fills in every part <c>RefDes</c>
/// resolves to); the tracks and zones are emitted directly against the final, now re-netted pad set.
/// </summary>
public static partial class BoardGenerator
{
    /// <summary>
    /// Lengths below are in nanometre internal units (NmPerMm is 1_000_000), so 2_000_000 is 2 mm.
    /// </summary>
    private const string BoardFamily = "Arduino Uno R3";
    private const string NetGnd = "GND";
    private const string FiducialNickname = "Fiducial";
    private const string FiducialFootprintName = "Fiducial_1mm_Mask2mm";
    /// <summary>
    /// Boards for designs at or below this part count are not auto-sized; AutoSizeModuleBoard
    /// returns (0, 0) for them.
    /// </summary>
    private const int ModuleAutoSizePartFloor = 24;
    private const double ModuleAutoSizePerPartMm2 = 100.0;
    private const long CopperClearanceNm = 200_000;
    private const long TrackWidthNm = 250_000;
    private const long ViaDiameterNm = 800_000;
    private const long ViaDrillNm = 400_000;
    internal const long SynthCopperClearanceNm = 150_000;
    internal const long SynthTrackWidthNm = 200_000;
    internal const long SynthEscapeViaDiameterNm = 450_000;
    internal const long SynthEscapeViaDrillNm = 250_000;
    private const long ThermalSpokeWidthNm = 250_000;
    private const long ThermalGapNm = 250_000;
    private const long ZoneMinThicknessNm = 130_000;
    internal const long SynthBoardMarginNm = 2_000_000;
    private const long SynthBoardMinDimNm = 12_000_000;
    private const long StitchViaDiameterNm = 800_000;
    private const long StitchViaDrillNm = 400_000;
    private const long StitchEdgeMarginNm = 2_000_000;
    private const long PadStitchRingNm = 1_000_000;
    private const long PadStitchFallbackRingNm = 2_000_000;
    private const int PadStitchCandidateCount = 8;
    private const long PadStitchSnapNm = 500_000;
    private const long PadStitchShareRadiusNm = 2_000_000;
    private const long PerimeterStitchPitchNm = 5_000_000;
    private const long InsuranceGridPitchNm = 10_000_000;
    private const long SynthPerimeterStitchPitchNm = 9_000_000;
    private const long SynthInsuranceGridPitchNm = 14_000_000;
    private const long StitchMinSpacingNm = 1_000_000;
    private const long StitchRedundancyRadiusNm = 2_500_000;
    private const long BoardEdgeClearanceNm = 500_000;
    private const long NmPerMm = 1_000_000;
    private const long UserAreaLeftNm = 9_000_000;
    private const long UserAreaTopNm = 8_000_000;
    private const long UserMarginNm = 1_200_000;
    private const int ConnectorEdgeDistributionMinCount = 4;
    internal const long SeparationBiasNm = 3_000_000;
    private const long DecouplingMaxDistanceNm = 5_000_000;
    private const long SynthDecouplingMaxDistanceNm = 1_000_000;
    private const long SynthConnectorPullMaxDistanceNm = 3_500_000;
    private const long SilkCopperClearanceNm = 150_000;
    private const long SilkSearchStepIu = 250_000;
    private const long SilkSearchReachIu = 6_000_000;
    private const long SilkObstacleClearanceIu = 1;
    private const long PreferredOwnerSilkGapIu = 150_000;
    private const int SilkCriticalAxisCandidateLimit = 48;
    private const long MatingEdgeToleranceNm = 500_000;
    private const long FiducialCornerInsetNm = 4_000_000;
    private const long FiducialSlideStepNm = 2_000_000;
    private const int FiducialTargetCount = 3;
    private const int MaxSolidGroundConnectionRounds = 4;
    private const long NpthPadTrimMarginNm = 20_000;
    private const long NpthPadTrimStepNm = 10_000;
    private const int NpthPadTrimMaxPercent = 25;
    private const long NpthPadTrimMinRetainedLandNm = 300_000;
    internal const string NpthTrimProvenancePrefix = "NPTH-LAND-ADAPTED:";

    /// <summary>
    /// Sizes a board from the part count: area is partCount × 100 mm² at a 1.25 width-to-height
    /// ratio. For 40 parts the area is 4000 mm², height = sqrt(4000 / 1.25) ≈ 56.6 mm and width ≈
    /// 70.7 mm; 24 or fewer parts give (0, 0).
    /// </summary>
    private static (double WidthMm, double HeightMm) AutoSizeModuleBoard(int partCount)
    {
        if (partCount <= ModuleAutoSizePartFloor) return (0.0, 0.0);
        const double aspectWidthOverHeight = 1.25;
        double heightMm = Math.Sqrt(partCount * ModuleAutoSizePerPartMm2 / aspectWidthOverHeight);
        return (heightMm * aspectWidthOverHeight, heightMm);
    }

    /// <summary>
    /// Outline of the fixed BoardFamily template, flagged as an Arduino template so
    /// BuildBoardInMemoryAsync places the template footprints.
    /// </summary>
    private static BoardLayout ArduinoUnoLayout()
        => new(BoardTemplateService.GetOutlinePoints(BoardFamily), isArduinoTemplate: true);

    /// <summary>
    /// Chooses the outline in priority order: a mechanical contract wins, then a template outline
    /// for the family if one exists, then an outline built from the requested width and height.
    /// </summary>
    private static BoardLayout ResolveLayout(
        string boardFamily,
        double widthMm,
        double heightMm,
        ResolvedMechanicalContract? mechanicalContract = null)
    {
        if (mechanicalContract is not null)
        {
            // The contract's outer contour, flattened to points, becomes the board outline.
            var points = mechanicalContract.OuterContour.FlattenedPoints
                .Select(point => (point.X, point.Y))
                .ToArray();
            // Shapes are gathered from every contour, whatever its role, while only Cutout-role
            // contours become cutout polygons below.
            var shapes = mechanicalContract.Contours.SelectMany(contour => contour.Shapes).ToArray();
            var cutouts = mechanicalContract.Contours
                .Where(contour => contour.Role == MechanicalContourRole.Cutout)
                .Select(contour => contour.FlattenedPoints.Select(point => (point.X, point.Y)).ToArray())
                .ToArray();
            return new BoardLayout(points, IsArduinoTemplate: false, shapes, cutouts);
        }

        IReadOnlyList<(long X, long Y)> templatePoints = BoardTemplateService.GetOutlinePoints(boardFamily);
        // A non-empty template list means the family has a fixed outline, so the requested width
        // and height are ignored.
        if (templatePoints.Count > 0) return new BoardLayout(templatePoints, isArduinoTemplate: true);

        return new BoardLayout(
            BoardTemplateService.GetOutlineForDesign(boardFamily, widthMm, heightMm),
            isArduinoTemplate: false);
    }

    /// <summary>
    /// Builds the demo shield without routing it and writes it as <c>projectName.kicad_pcb</c>
    /// inside <paramref name="projectDir"/>. Returns the written path.
    /// </summary>
    /// <param name="projectDir">Project root; must already exist.</param>
    /// <param name="projectName">File name stem of the written board.</param>
    /// <param name="library">Symbol/footprint index the demo shield's footprints are harvested into.</param>
    public static async Task<string> GenerateDemoShieldBoardAsync(string projectDir, string projectName, LibraryService library)
    {
        // Rejects null or blank paths and a null library before any work, so nothing is harvested
        // or written on bad input.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(library);

        var design = BoardDesignAssembler.AssembleDemoShield();
        // Harvesting must come first: BuildBoardAsync places footprints from the library and
        // expects every part's footprint to be there.
        await EnsureFootprintsHarvestedAsync(projectDir, design, library).ConfigureAwait(false);
        // The stem is given the .kicad_pcb extension here, because BuildBoardAsync takes a full
        // file name.
        var result = await BuildBoardAsync(design, projectDir, projectName + ".kicad_pcb", library).ConfigureAwait(false);
        return result.BoardPath;
    }

    /// <summary>Builds, routes and writes the demo shield board, returning the routing statistics alongside the board path.</summary>
    public static async Task<(string BoardPath, BoardRouteOutcome Routing)> GenerateAndRouteDemoShieldBoardAsync(
        string projectDir,
        string projectName,
        LibraryService library,
        EditHistory history,
        CancellationToken cancellationToken = default)
    {
        var design = BoardDesignAssembler.AssembleDemoShield();
        // The routed Board returned by the general routine is discarded; only the path and routing
        // statistics go back.
        var (boardPath, routing, _) = await GenerateAndRouteShieldBoardAsync(
            design, projectDir, projectName, library, history, BoardFamily,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return (boardPath, routing);
    }

    /// <summary>
    /// Builds a placed board for the assembled shield <paramref name="design"/>, routes it
    /// through the batch engine and the zone-filler, serialises it to
    /// <paramref name="boardFileStem"/> inside <paramref name="projectDir"/>, and returns the
    /// routing statistics alongside the written path. Unlike <see cref="BuildBoardAsync"/> this
    /// also routes and zone-fills the board, so it is the entry point for a complete,
    /// demo-shield-shaped generation pass.
    /// </summary>
    public static async Task<(string BoardPath, BoardRouteOutcome Routing, Board Board)> GenerateAndRouteShieldBoardAsync(
        BoardDesign design,
        string projectDir,
        string boardFileStem,
        LibraryService library,
        EditHistory history,
        string boardFamily = BoardFamily,
        double boardWidthMm = 0, double boardHeightMm = 0,
        DesignIntent? designIntent = null,
        int copperLayerCount = 2,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements = null,
        DateTime? routeSessionDeadlineUtc = default,
        ResolvedMechanicalContract? mechanicalContract = null,
        ResolvedPhysicalStackupContract? physicalStackupContract = null,
        SpecificationBoardSetup? specificationMechanics = null,
        CancellationToken cancellationToken = default)
    {
        // All argument checks happen before harvesting, so a bad call leaves the library and
        // project folder untouched.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardFileStem);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(history);

        // When frozen specification mechanics are supplied, they drive the outline and the
        // copper-layer count, and they must not be combined with a separate mechanical contract.
        if (specificationMechanics is not null)
        {
            specificationMechanics.Validate();
            if (mechanicalContract is not null)
                throw new InvalidOperationException(
                    "Reconcile the frozen specification mechanics with the separate physical contracts before generation.");
            // A missing or single copper-layer count, or a missing finished thickness, stops
            // generation because routing here needs at least two copper layers.
            if (specificationMechanics.Stackup.CopperLayerCount is null or 1
                || specificationMechanics.Stackup.ThicknessMm is null)
            {
                throw new NotSupportedException(
                    "The routed specification generator needs a resolved stackup with at least two copper layers.");
            }
            // The specification's layer count overrides the copperLayerCount argument.
            copperLayerCount = specificationMechanics.Stackup.CopperLayerCount.Value;
            // Any physical-stackup contract must match the specification exactly: same number of
            // copper rows, and thickness equal to the specification millimetres × 1_000_000
            // truncated to nanometres (1.6 mm gives 1_600_000).
            if (physicalStackupContract is not null &&
                (physicalStackupContract.CopperRows.Count != copperLayerCount ||
                 physicalStackupContract.BoardThickness != (long)(specificationMechanics.Stackup.ThicknessMm.Value * 1_000_000m)))
            {
                throw new InvalidOperationException(
                    "The physical-stackup contract disagrees with the frozen specification's copper-layer count or finished thickness.");
            }
        }

        await EnsureFootprintsHarvestedAsync(projectDir, design, library).ConfigureAwait(false);

        var warnings = new List<string>();
        // If either dimension is positive both are used as given, even if the other is zero; only
        // when both are zero or negative is the board auto-sized from the part count.
        var (boardWidth, boardHeight) = (boardWidthMm > 0 || boardHeightMm > 0)
            ? (boardWidthMm, boardHeightMm)
            : AutoSizeModuleBoard(design.Parts.Count);

        var layout = ResolveLayout(boardFamily, boardWidth, boardHeight, mechanicalContract);
        // The specification layout replaces whatever ResolveLayout chose; a mechanical contract
        // cannot be present here because that case threw above.
        if (specificationMechanics is not null)
            layout = SpecificationLayout(specificationMechanics);
        var board = await BuildBoardInMemoryAsync(
            design, library, warnings, layout, ResolveStackup(copperLayerCount, warnings), fixedPlacements,
            mechanicalContract, physicalStackupContract, history).ConfigureAwait(false);
        // No routing strategy is passed, so the router is called with its strategy set to null.
        var outcome = await RouteAndFinishBoardAsync(board, design, history, designIntent, null, routeSessionDeadlineUtc, cancellationToken).ConfigureAwait(false);
        // The stackup check runs after routing and throws before serialisation, so a board
        // breaking its contract is never written to disk.
        if (physicalStackupContract is not null)
        {
            var stackupErrors = PhysicalStackupContractBoardService.Check(board, physicalStackupContract);
            if (stackupErrors.Count > 0)
                throw new InvalidOperationException(
                    "Routed board violates its exact physical-stackup contract: " + string.Join("; ", stackupErrors));
        }

        string outPath = Path.GetFullPath(Path.Combine(projectDir, boardFileStem + ".kicad_pcb"));
        KicadPcbSerializer.SerializeToFile(board, outPath);
        // Synthesized designs also get a project rules file written next to the board under the
        // same stem.
        if (IsSynthesizedDesign(design))
            await WriteSynthesizedProjectRulesAsync(projectDir, boardFileStem).ConfigureAwait(false);
        return (outPath, outcome, board);
    }

    /// <summary>
    /// Unpacks a resolved mechanical context into the general routed generator, taking family,
    /// size, layer count, fixed placements and both contracts from it.
    /// </summary>
    internal static Task<(string BoardPath, BoardRouteOutcome Routing, Board Board)>
        GenerateAndRouteWithMechanicalContextAsync(
            BoardDesign design,
            string projectDir,
            string boardFileStem,
            LibraryService library,
            EditHistory history,
            ResolvedBoardMechanicalContext mechanical,
            DesignIntent? designIntent = null,
            DateTime? routeSessionDeadlineUtc = default,
            SpecificationBoardSetup? specificationMechanics = null,
            CancellationToken cancellationToken = default)
        => GenerateAndRouteShieldBoardAsync(
            design, projectDir, boardFileStem, library, history,
            mechanical.BoardFamily, mechanical.BoardWidthMm, mechanical.BoardHeightMm, designIntent,
            mechanical.CopperLayerCount, mechanical.FixedPlacements, routeSessionDeadlineUtc,
            mechanical.Contract, mechanical.PhysicalStackupContract, specificationMechanics, cancellationToken);

    /// <summary>
    /// Public routed entry point driven by specification mechanics; it leaves the mechanical
    /// contract null, which the general generator requires when specification mechanics are given.
    /// </summary>
    public static Task<(string BoardPath, BoardRouteOutcome Routing, Board Board)>
        GenerateAndRouteBoardWithMechanicsAsync(
            BoardDesign design,
            string projectDir,
            string boardFileStem,
            LibraryService library,
            EditHistory history,
            SpecificationBoardSetup mechanicalIntent,
            string boardFamily = BoardFamily,
            double boardWidthMm = 0,
            double boardHeightMm = 0,
            DesignIntent? designIntent = null,
            CancellationToken cancellationToken = default)
        => GenerateAndRouteShieldBoardAsync(
            design, projectDir, boardFileStem, library, history,
            boardFamily, boardWidthMm, boardHeightMm, designIntent,
            specificationMechanics: mechanicalIntent, cancellationToken: cancellationToken);

    /// <summary>
    /// Routes and zone-fills a placed board, then runs the post-routing passes in a fixed order.
    /// Copper-changing passes come before the final zone-fill clear, so the external refill sees
    /// the finished copper.
    /// </summary>
    internal static async Task<BoardRouteOutcome> RouteAndFinishBoardAsync(
        Board board,
        BoardDesign design,
        EditHistory history,
        DesignIntent? designIntent,
        AppliedRoutingStrategy? routingStrategy,
        DateTime? routeSessionDeadlineUtc,
        CancellationToken cancellationToken)
    {
        // Synthesized boards route with the smaller escape vias and keep their placement as is.
        bool synthesized = IsSynthesizedDesign(design);
        // Non-synthesized boards pass 0 for both escape-via sizes; only synthesized ones pass the
        // smaller synthesis sizes and ask the router to normalise residuals.
        var routing = await SpecDrivenBoardRouter.RouteAndFillGeneratedAsync(
            board,
            history,
            designIntent,
            escapeViaDiameterNm: synthesized ? SynthEscapeViaDiameterNm : 0,
            escapeViaDrillNm: synthesized ? SynthEscapeViaDrillNm : 0,
            routingStrategy: routingStrategy,
            sessionDeadlineUtc: routeSessionDeadlineUtc,
            normalizeSynthesizedResiduals: synthesized,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Pads whose thermal spokes cannot form on the routed copper get a solid GND pour
        // connection; the returned references are only logged.
        var unspokeablePadHolders = ApplySolidGroundConnectionForUnspokeablePads(board);
        if (unspokeablePadHolders.Count > 0)
            Log.Debug("Solid GND pour connection applied to {Count} footprint(s) whose thermal relief could not resolve on the routed board: {References}",
                unspokeablePadHolders.Count, string.Join(", ", unspokeablePadHolders));
        // Synthesized boards run extra silkscreen and track passes after routing, since they act
        // on the routed copper: connector markings are added, reference designators over copper
        // are cleared, tracks are normalised and acute corners are rewritten.
        if (IsSynthesizedDesign(design))
        {
            AddConnectorSilkMarkings(board, design);
            ClearReferenceSilkOverCopper(board);
            SynthesizedTrackNormalizer.Normalize(board);
            // The empty set passed to the corner rewriter excludes no tracks from rewriting.
            int cornersRewritten = AcuteCornerRewriter.Apply(board, history, new HashSet<Track>(), 3);
            if (cornersRewritten > 0)
                Log.Debug("Acute-corner rewriter removed {Count} acute corner(s).", cornersRewritten);
        }
        // Pour regions holding no via of their own get an anchoring via, so each region can be
        // tied to ground.
        int anchoredRegions = AnchorStrandedGroundPourRegions(board);
        if (anchoredRegions > 0)
            Log.Debug("Anchored {Count} ground pour region(s) that held no via of their own.", anchoredRegions);
        // Zone fills are cleared last so an external filler recomputes them; the routing outcome
        // returned was captured before these post-passes.
        BoardRouter.ClearZoneFillsForExternalRefill(board);
        return routing;
    }

    /// <summary>
    /// Builds the placed board on the Arduino Uno outline, writes it to <paramref name="boardFileName"/>
    /// and re-parses the written file to report the placement and net counts.
    /// </summary>
    /// <param name="design">A resolved <see cref="BoardDesign"/>.</param>
    /// <param name="projectDir">Project root; must exist (the caller creates it).</param>
    /// <param name="boardFileName">File name to write, e.g. <c>arduino-clone.kicad_pcb</c> - resolved against <paramref name="projectDir"/>.</param>
    /// <param name="library">The same <see cref="LibraryService"/> the whole AI flow uses; must already contain (or be able to harvest) every part's footprint.</param>
    public static async Task<BoardGenerateResult> BuildBoardAsync(BoardDesign design, string projectDir, string boardFileName, LibraryService library)
    {
        // Argument checks; unlike the other entry points this one does not harvest footprints
        // itself.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardFileName);
        ArgumentNullException.ThrowIfNull(library);

        var warnings = new List<string>();
        // Always uses the Arduino Uno outline and the default copper stackup, with no fixed
        // placements, contracts or edit history.
        var board = await BuildBoardInMemoryAsync(design, library, warnings, ArduinoUnoLayout(), CopperStackup.Default, null, null).ConfigureAwait(false);
        int placed = board.Footprints.Count;
        // Only pads with a net code above 0 count as netted, and net code 0 is likewise left out
        // of the net count below.
        int padsNetted = board.Footprints.Sum(fp => fp.Pads.Count(p => p.NetCode > 0));
        int netsCreated = board.Nets.All.Count(n => n.NetCode > 0);

        string outPath = Path.GetFullPath(Path.Combine(projectDir, boardFileName));
        KicadPcbSerializer.SerializeToFile(board, outPath);

        int reparsedCount;
        try
        {
            // The written file is read back and parsed to confirm it loads; the parsed footprint
            // count can be compared with the placed count.
            string onDisk = await File.ReadAllTextAsync(outPath).ConfigureAwait(false);
            reparsedCount = KicadPcbParser.Parse(onDisk).Footprints.Count;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or IOException)
        {
            warnings.Add($"Round-trip re-parse failed: {ex.Message}");
            reparsedCount = 0;
        }

        var result = new BoardGenerateResult
        {
            BoardPath = outPath,
            FootprintsPlaced = placed,
            PadsNetted = padsNetted,
            NetsCreated = netsCreated,
            ReparsedFootprintCount = reparsedCount,
            Board = board
        };
        // Warnings gathered during the in-memory build and the round trip are copied into the
        // result.
        result.Warnings.AddRange(warnings);
        return result;
    }
    /// <summary>
    /// Shared build pipeline for every entry point. The order matters: layers before rules, nets
    /// before placement, and outline fixing before fiducials, zones and stitching vias.
    /// </summary>
    private static async Task<Board> BuildBoardInMemoryAsync(
        BoardDesign design,
        LibraryService library,
        List<string> warnings,
        BoardLayout layout,
        CopperStackup stackup,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements,
        ResolvedMechanicalContract? mechanicalContract,
        ResolvedPhysicalStackupContract? physicalStackupContract = null,
        EditHistory? history = null)
    {
        // Fixed placements are checked against the design before any board object is built.
        ValidateFixedPlacementReferences(design, fixedPlacements);
        var board = new Board
        {
            FormatVersion = 20240108,
            Generator = "TorlaVo.AI",
            GeneratorVersion = "1.0",
            PageSettings = CreateGeneratedPageSettings(design),
        };
        bool synthesized = IsSynthesizedDesign(design);

        // Layers are set up from the stackup first so the physical contract and design rules can
        // act on existing layers.
        SetupLayers(board, stackup);
        if (physicalStackupContract is not null)
            PhysicalStackupContractBoardService.Apply(board, physicalStackupContract);
        SetupDesignRules(board, synthesized);
        var mechanicalIntent = layout.MechanicalIntent;
        // Specification mechanics are applied as an edit command, run on the caller's history or
        // on a throwaway one when none is given; otherwise the layout outline is drawn directly.
        if (mechanicalIntent is not null)
        {
            (history ?? new EditHistory()).Execute(
                new SpecificationMechanicalBoardCommand(board, mechanicalIntent));
        }
        else
        {
            AddOutline(board, layout);
        }

        // Nets must exist before placement, because placement assigns pads to these net codes.
        var netCodes = BuildNets(board, design);
        if (mechanicalContract is not null)
        {
            // The mechanical contract is applied before any footprint is placed, and receives
            // every part's reference.
            MechanicalContractBoardService.ApplyBeforePlacement(
                board, mechanicalContract, netCodes, design.Parts.Select(part => part.RefDes));
        }

        // Fixed Arduino-Uno module geometry - Arduino part families only (never a Module).
        if (layout.IsArduinoTemplate)
        {
            await PlaceTemplateFootprintsAsync(board, design, library, netCodes, warnings).ConfigureAwait(false);
        }

        // Placement fills this list with mating connectors so they can be checked against their
        // board edge once the outline is final.
        var matingCandidates = new List<MatingFlushCandidate>();
        await PlaceUserFootprintsAsync(board, design, library, netCodes, warnings, layout, fixedPlacements, matingCandidates).ConfigureAwait(false);
        bool outlineShrunkToFit = false;
        // The outline shrinks to fit the placed parts only for synthesized designs with no
        // mechanical contract, no specification mechanics and no fixed placements.
        if (synthesized && mechanicalContract is null && layout.MechanicalIntent is null)
        {
            if (fixedPlacements is null or { Count: 0 })
            {
                // The shrunk layout replaces the old one, so fiducials, zones and stitching vias
                // below use the final outline.
                layout = ShrinkSynthesizedOutlineToFit(board, layout);
                outlineShrunkToFit = true;
            }
        }
        // Whether the outline shrank is passed along, since a shrink changes where the mating
        // edges lie.
        ReportMatingConnectorsHeldInsideTheirEdge(matingCandidates, layout, outlineShrunkToFit, warnings);
        await AddFiducials(board, library, warnings, layout).ConfigureAwait(false);
        // SMD pads are trimmed clear of footprint NPTH holes before the ground zones are added.
        TrimSmdPadsClearOfFootprintNpthHoles(board, provenance: null);
        // Ground zones take the stackup contract, so the pours can follow its layer set.
        AddGroundZones(board, netCodes, layout, design, physicalStackupContract);
        // The synthesized flag is passed on, so stitching-via placement can differ for synthesized
        // boards.
        AddGroundStitchingVias(board, netCodes, layout, synthesized);
        // Actionable feedback only - no programmatic relocation is attempted here.
        WarnOnFootprintsInsidePlacementKeepouts(board, warnings);
        // Synthesized boards get a final pass onto the 0.001 mm placement grid before routing.
        if (synthesized)
        {
            // The number of footprints moved by the snap is reported as a warning.
            int driftedToSnapped = SynthesizedPlacementGrid.Snap(board);
            if (driftedToSnapped > 0)
                warnings.Add($"{driftedToSnapped} footprint(s) moved onto the 0.001 mm grid before routing.");
            // Snapped footprints can carry their designators onto copper; clear them again.
            ClearReferenceSilkOverCopper(board);
        }
        return board;
    }

    /// <summary>
    /// Takes the page title from the design and delegates to the string overload.
    /// </summary>
    internal static PageSettings CreateGeneratedPageSettings(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        return CreateGeneratedPageSettings(design.Title);
    }

    /// <summary>
    /// The title falls back in order: title, then legacyTitle, then the fixed default; a blank
    /// title with no legacy title yields the default.
    /// </summary>
    internal static PageSettings CreateGeneratedPageSettings(string title, string? legacyTitle = null)
    {
        string? boardTitle = !string.IsNullOrWhiteSpace(title) ? title : legacyTitle;
        return new PageSettings
        {
            PaperSize = "A4",
            Title = string.IsNullOrWhiteSpace(boardTitle) ? "AI Demo Shield" : boardTitle,
            Revision =  "1",
            Company = "TorlaVo",
        };
    }

    /// <summary>
    /// Builds a placed, outlined, net-assigned in-memory <see cref="Board"/> without serialising
    /// or routing it.
    /// </summary>
    internal static async Task<Board> BuildPlacedBoardAsync(
        BoardDesign design,
        string projectDir,
        LibraryService library,
        List<string> warnings,
        string boardFamily = "Module",
        double boardWidthMm = 0,
        double boardHeightMm = 0,
        int copperLayerCount = 2,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements = null,
        ResolvedMechanicalContract? mechanicalContract = null,
        ResolvedPhysicalStackupContract? physicalStackupContract = null,
        SpecificationBoardSetup? specificationMechanics = null)
    {
        // Builds the placed board without routing or writing it; the family defaults to "Module",
        // so with no template outline the size-based outline is used.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(warnings);

        await EnsureFootprintsHarvestedAsync(projectDir, design, library).ConfigureAwait(false);

        // Same sizing rule as the routed path: explicit dimensions if either is positive,
        // otherwise auto-size from the part count.
        var (boardWidth, boardHeight) = (boardWidthMm > 0 || boardHeightMm > 0)
            ? (boardWidthMm, boardHeightMm)
            : AutoSizeModuleBoard(design.Parts.Count);

        var layout = ResolveLayout(boardFamily, boardWidth, boardHeight, mechanicalContract);
        // Here the specification only replaces the layout and, when it has one, the copper-layer
        // count; none of the routed path's contract or stackup consistency checks run.
        if (specificationMechanics is not null)
        {
            specificationMechanics.Validate();
            layout = SpecificationLayout(specificationMechanics);
            copperLayerCount = specificationMechanics.Stackup.CopperLayerCount ?? copperLayerCount;
        }

        var stackup = ResolveStackup(copperLayerCount, warnings);
        // No edit history is passed, so any specification mechanical command runs on a throwaway
        // history.
        return await BuildBoardInMemoryAsync(design, library, warnings, layout, stackup, fixedPlacements, mechanicalContract, physicalStackupContract).ConfigureAwait(false);
    }
}

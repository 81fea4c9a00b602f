/*
 * Publishes a fabrication package for the Divider board and reads it back with the census,
 * drill-program, population and documentation evaluators. Board turns the stored Divider.kicad_pcb
 * into a richer board in the serializer's canonical form. Settings fixes every export option and
 * the generation instant, so the output repeats from run to run. The first test expects every
 * evaluator to match and then shows an edited note failing the documentation census. The second
 * expects a board without a physical stackup to be refused with no folder left behind. The third
 * moves a single via in the drill file and checks which drill issues follow.
 */
using System.Text;
using TorlaVo.AI.Ir.Production;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using Xunit;

namespace TorlaVo.Tests.AI;

public sealed class ProductionExportTests
{
    /// <summary>
    /// The Divider board with a two-layer physical stackup, a drill/place origin, a through-hole
    /// header (one round and one slotted hole), a non-plated mounting hole, a via and a DNP part,
    /// in the writer's own canonical form.
    /// </summary>
    private static byte[] Board()
    {
        string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_pcb"));
        // Each part's value text gets an identity of its own (the hand-written file repeats one).
        int values = 0;
        // Every match after the first is rewritten with a c and its match number. The second match
        // becomes 0000000000c2 and the third 0000000000c3, while the counter's first match keeps
        // its text.
        text = System.Text.RegularExpressions.Regex.Replace(text, "0000000000a2", match => ++values == 1 ? match.Value : $"0000000000c{values}");
        // The stackup and aux_axis_origin go in by replacing the pad_to_mask_clearance line, which
        // is restored at the end of the inserted text. If the fixture lacked that exact line,
        // nothing would be inserted, and export would refuse the board as the raw file is refused
        // in the second test. The origin at (104, 112) is the drill/place origin the settings ask
        // for.
        text = text.Replace("(pad_to_mask_clearance 0)", """
            (stackup
            	(layer "F.Cu" (type "copper") (thickness 0.035))
            	(layer "dielectric 1" (type "core") (thickness 1.53) (material "FR4") (epsilon_r 4.5) (loss_tangent 0.02))
            	(layer "B.Cu" (type "copper") (thickness 0.035))
            	(copper_finish "None")
            	(dielectric_constraints no)
            )
            (pad_to_mask_clearance 0)
            (aux_axis_origin 104 112)
            """);
        // The extra items are spliced in before the last closing parenthesis, the one that closes
        // the kicad_pcb list, and the appended text supplies that parenthesis again at its end.
        int end = text.LastIndexOf(')');
        text = text[..end] + """
            (footprint "Connector_PinHeader_2.54mm:PinHeader_1x02_P2.54mm_Vertical"
            	(layer "F.Cu")
            	(uuid "9a000000-0000-4000-8000-000000000001")
            	(at 124 104)
            	(property "Reference" "J2" (at 0 -2.5 0) (layer "F.SilkS") (uuid "9a000000-0000-4000-8000-000000000002"))
            	(property "Value" "Sense" (at 0 2.5 0) (layer "F.Fab") (uuid "9a000000-0000-4000-8000-000000000003"))
            	(attr through_hole)
            	(pad "1" thru_hole rect (at 0 0) (size 1.7 1.7) (drill 1) (layers "*.Cu" "*.Mask") (net 2 "OUT") (uuid "9a000000-0000-4000-8000-000000000004"))
            	(pad "2" thru_hole oval (at 0 2.54) (size 1.7 2.6) (drill oval 1 1.8) (layers "*.Cu" "*.Mask") (net 3 "GND") (uuid "9a000000-0000-4000-8000-000000000005"))
            )
            (footprint "MountingHole:MountingHole_3.2mm_M3"
            	(layer "F.Cu")
            	(uuid "9b000000-0000-4000-8000-000000000001")
            	(at 107 108)
            	(property "Reference" "H1" (at 0 -4 0) (layer "F.SilkS") (uuid "9b000000-0000-4000-8000-000000000002"))
            	(property "Value" "MountingHole" (at 0 4 0) (layer "F.Fab") (uuid "9b000000-0000-4000-8000-000000000003"))
            	(attr exclude_from_pos_files exclude_from_bom)
            	(pad "" np_thru_hole circle (at 0 0) (size 3.2 3.2) (drill 3.2) (layers "*.Cu" "*.Mask") (uuid "9b000000-0000-4000-8000-000000000004"))
            )
            (footprint "Capacitor_SMD:C_0805_2012Metric"
            	(layer "F.Cu")
            	(uuid "9c000000-0000-4000-8000-000000000001")
            	(at 116 104 90)
            	(property "Reference" "C1" (at 0 -1.65 90) (layer "F.SilkS") (uuid "9c000000-0000-4000-8000-000000000002"))
            	(property "Value" "100n" (at 0 1.65 0) (layer "F.Fab") (uuid "9c000000-0000-4000-8000-000000000003"))
            	(attr smd dnp)
            	(pad "1" smd rect (at -0.95 0 90) (size 1 1.45) (layers "F.Cu" "F.Paste" "F.Mask") (net 2 "OUT") (uuid "9c000000-0000-4000-8000-000000000004"))
            	(pad "2" smd rect (at 0.95 0 90) (size 1 1.45) (layers "F.Cu" "F.Paste" "F.Mask") (net 3 "GND") (uuid "9c000000-0000-4000-8000-000000000005"))
            )
            (via (at 112 100) (size 0.8) (drill 0.4) (layers "F.Cu" "B.Cu") (net 3) (uuid "9d000000-0000-4000-8000-000000000001"))
            (gr_text "FR4 1.6 mm, HASL" (at 106 92 0) (layer "F.Fab") (uuid "9e000000-0000-4000-8000-000000000001")
            	(effects (font (size 1 1) (thickness 0.15)) (justify left))
            )
            (dimension (type aligned) (layer "F.Fab") (uuid "9e000000-0000-4000-8000-000000000002")
            	(pts (xy 104 112) (xy 128 112)) (height 4)
            	(gr_text "24 mm" (at 116 117.15 0) (layer "F.Fab") (uuid "9e000000-0000-4000-8000-000000000003")
            		(effects (font (size 1 1) (thickness 0.15)))
            	)
            	(format (prefix "") (suffix "") (units 2) (units_format 1) (precision 4) suppress_zeroes)
            	(style (thickness 0.1) (arrow_length 1.27) (text_position_mode 0) (extension_height 0.58642) (extension_offset 0.5) keep_text_aligned)
            )
            )

            """;
        // Parsing and serializing once gives the writer's canonical text. The assert checks that a
        // second round trip changes nothing, so the source bytes the evaluators read and hash are
        // stable.
        string canonical = KicadPcbSerializer.Serialize(KicadPcbParser.Parse(text));
        Assert.Equal(canonical, KicadPcbSerializer.Serialize(KicadPcbParser.Parse(canonical)));
        return Encoding.UTF8.GetBytes(canonical);
    }

    /// <summary>
    /// Turns on every optional layer, drawing and job-file export. Parts whose reference starts
    /// with FID, in any case, are excluded from placement, and DNP parts are indicated. Coordinates
    /// are taken from the drill/place origin. The fixed instant keeps the outputs identical between
    /// runs.
    /// </summary>
    private static FabricationExportSettings Settings() => new()
    {
        GenerationInstantUtc = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero),
        GerberProjectIdentity = new GerberProjectIdentity("Divider", "divider-1", "A", "divider-1-A"),
        ExportFrontMask = true, ExportBackMask = true, ExportFrontPaste = true, ExportBackPaste = true,
        ExportFrontSilk = true, ExportBackSilk = true, ExportEdgeCuts = true,
        ExportGerberPlacement = true, ExportFrontAssemblyDrawing = true, ExportBackAssemblyDrawing = true,
        ExportDrillMapDrawing = true, ExportFabricationDocumentationDrawing = true, GenerateGerberJobFile = true,
        PnpExcludedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FID" },
        UseDrillPlaceFileOrigin = true,
        DnpIndication = DnpIndicationMode.IndicateDnp,
        CoordinateFormat = GerberCoordinateFormat.Format4K,
    };

    [Fact]
    public void PublishedFabricationPackageIsReadBackByItsCensusDrillAndPopulationReaders()
    {
        var parent = Directory.CreateTempSubdirectory("torlavo-production-").FullName;
        try
        {
            byte[] source = Board();
            // The board published is parsed from the canonical bytes, and those same bytes are
            // what each evaluator compares the outputs against.
            var board = KicadPcbParser.Parse(Encoding.UTF8.GetString(source));

            // Publish writes into parent/fab and returns a census result for what it wrote. The
            // issue diagnostics are joined into the assertion message so a failure shows them.
            var census = DetachedFabricationFileCensusPublisher.Publish(board, parent, "fab", "divider", Settings());

            Assert.True(census.IsExact, string.Join("; ", census.Issues.Select(issue => issue.Diagnostic)));
            string folder = Path.Combine(parent, "fab");
            // Observe captures the folder's files and their bytes once, and that one observation
            // feeds all three evaluators below.
            var observation = DetachedFabricationFileCensusReader.Observe(folder);
            Assert.Contains(observation.Files, file => file.RelativePath == "divider-PTH.drl");
            // C1 is turned a quarter: its 1 x 1.45 mm pads are flashed 1.45 wide and 1 high.
            Assert.Contains("R,1.45X1*%", File.ReadAllText(Path.Combine(folder, "divider-F_Cu.gbr")));

            // The drill profile demands strict named file roles and metric millimetres with three
            // decimals. The evaluator compares the observed drill program with the holes in the
            // source bytes.
            var drill = DetachedFabricationDrillProgramEvaluator.Evaluate(source,
                new DetachedFabricationDrillProgramProfile(DetachedFabricationDrillProgramV1.ProfileId, 1, "divider", true,
                    DetachedFabricationDrillNumericFormat.MetricMillimetersThreeDecimals, DetachedFabricationDrillFilePolicy.StrictNamedRoles),
                observation);
            Assert.True(drill.Issues.Count == 0, string.Join("; ", drill.Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}")));
            Assert.All(drill.Checks, check => Assert.Equal(DetachedFabricationDrillProgramCheckOutcome.Matched, check.Outcome));

            // The population profile mirrors the export settings: FID excluded, Format4K
            // coordinates and DNP indication. It uses MPN and Manufacturer as field names.
            var profile = new DetachedFabricationPopulationProfile(DetachedFabricationPopulationV1.ProfileId, 1, "divider",
                new AssemblyExportFixturePolicy(AssemblyExportFixtureV1.ProfileId, 1, null, ["FID"], "MPN", "Manufacturer"), GerberCoordinateFormat.Format4K, false, DnpIndicationMode.IndicateDnp);
            var population = DetachedFabricationPopulationEvaluator.Evaluate(source, ArtifactHash.Compute(source), profile, observation);
            Assert.True(population.Issues.Count == 0, string.Join("; ", population.Issues.Select(issue => $"{issue.Code} {issue.Subject}: {issue.Diagnostic}")));
            Assert.All(population.Checks, check => Assert.Equal(DetachedFabricationPopulationCheckOutcome.Matched, check.Outcome));

            // The documentation profile checks the drawing against the source's note layers and
            // all of its board-level dimensions, which include the aligned dimension that Board
            // adds.
            var notes = new DetachedFabricationDocumentationProfile(DetachedFabricationDocumentationV1.ProfileId, 1, "divider",
                DetachedFabricationDocumentationV1.SourceNoteLayers, DetachedFabricationDocumentationDimensionInclusionPolicy.AllBoardLevelDimensions,
                1, DetachedFabricationDocumentationNormalization.PathOnlyPanelizedNewstroke, null);
            var documentation = DetachedFabricationDocumentationEvaluator.Evaluate(source, notes, observation);
            Assert.True(documentation.Issues.Count == 0, string.Join("; ", documentation.Issues.Select(issue => $"{issue.Code} {issue.Subject}: {issue.Diagnostic}")));
            Assert.All(documentation.Checks, check => Assert.Equal(DetachedFabricationDocumentationCheckOutcome.Matched, check.Outcome));

            // The same drawing no longer stands for a board whose note was edited after the export.
            byte[] edited = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(source).Replace("FR4 1.6 mm, HASL", "FR4 1.6 mm, ENIG"));
            // observation still holds the drawing made from the unedited board, so only the note
            // content differs from what was exported.
            var stale = DetachedFabricationDocumentationEvaluator.Evaluate(edited, notes, observation);
            Assert.Equal(DetachedFabricationDocumentationCheckOutcome.Matched, stale.Checks.Single(check => check.CheckId == "source-and-policy").Outcome);
            Assert.Equal(DetachedFabricationDocumentationCheckOutcome.Mismatch, stale.Checks.Single(check => check.CheckId == "source-note-census").Outcome);
            Assert.Contains(stale.Issues, issue => issue.Code == DetachedFabricationDocumentationIssueCode.CanonicalPayloadMismatch);
        }
        finally
        {
            Directory.Delete(parent, recursive: true);
        }
    }

    [Fact]
    public void BoardWithoutAPhysicalStackupIsRefusedAndLeavesNoFolderBehind()
    {
        var parent = Directory.CreateTempSubdirectory("torlavo-production-").FullName;
        try
        {
            // The fixture file as stored has no stackup block, so Publish refuses it. The empty
            // parent asserted below shows that no fab folder is left after the refusal.
            var board = KicadPcbParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_pcb")));

            var refusal = Assert.Throws<FabricationExportPreflightException>(() =>
                DetachedFabricationFileCensusPublisher.Publish(board, parent, "fab", "divider", Settings()));

            Assert.Contains("StackupMissing", refusal.Message);
            Assert.Empty(Directory.EnumerateFileSystemEntries(parent));
        }
        finally
        {
            Directory.Delete(parent, recursive: true);
        }
    }

    [Fact]
    public void DrillProgramWithAMovedHoleIsReportedAgainstTheSourceAndTheDrillMap()
    {
        var parent = Directory.CreateTempSubdirectory("torlavo-production-").FullName;
        try
        {
            byte[] source = Board();
            DetachedFabricationFileCensusPublisher.Publish(KicadPcbParser.Parse(Encoding.UTF8.GetString(source)), parent, "fab", "divider", Settings());
            // The with-expression below copies the observation and swaps only the bytes of
            // divider-PTH.drl. The via at board (112, 100) lies 8 mm right of and 12 mm above the
            // origin (104, 112), and the drill file writes it as X8.0Y12.0 because its y axis
            // points up. If the hit were written differently, the Replace would change nothing.
            var observation = DetachedFabricationFileCensusReader.Observe(Path.Combine(parent, "fab"));
            // The via at (8, 12) mm from the origin is drilled 0.1 mm to the right: still a valid program.
            var moved = observation with
            {
                Files = [.. observation.Files.Select(file => file.RelativePath != "divider-PTH.drl" ? file : file with
                {
                    ExactBytes = [.. Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(file.ExactBytes.AsSpan()).Replace("X8.0Y12.0", "X8.1Y12.0"))],
                })],
            };

            // Uses the same profile as the published-package test, so every reported issue comes
            // from the one edited hit.
            var drill = DetachedFabricationDrillProgramEvaluator.Evaluate(source,
                new DetachedFabricationDrillProgramProfile(DetachedFabricationDrillProgramV1.ProfileId, 1, "divider", true,
                    DetachedFabricationDrillNumericFormat.MetricMillimetersThreeDecimals, DetachedFabricationDrillFilePolicy.StrictNamedRoles),
                moved);

            // The single moved hit is expected to produce five issues: file set, hit geometry,
            // plating or layer span, coordinate origin and drill-map agreement, asserted in that
            // order. The tool census still matches because only the coordinate text changed, not
            // the tool.
            Assert.Equal(
                [DetachedFabricationDrillProgramIssueCode.ProgramFileSetMismatch, DetachedFabricationDrillProgramIssueCode.HitOrSlotGeometryMismatch,
                    DetachedFabricationDrillProgramIssueCode.PlatingProcessOrLayerSpanMismatch, DetachedFabricationDrillProgramIssueCode.CoordinateOriginMismatch,
                    DetachedFabricationDrillProgramIssueCode.MachineMapCrossOutputMismatch],
                drill.Issues.Select(issue => issue.Code));
            Assert.Equal(DetachedFabricationDrillProgramCheckOutcome.Matched, drill.Checks.Single(check => check.CheckId == "tool-census").Outcome);
        }
        finally
        {
            Directory.Delete(parent, recursive: true);
        }
    }
}

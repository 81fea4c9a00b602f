/*
 * Checks an authored block spec end to end and returns a pass/fail report. First,
 * BuildFixtureDesign wraps the block in a fixture design with an anchor header and PWR_FLAG parts.
 * RunAsync then materializes symbols and libraries in workDir, rescans the injected LibraryService
 * and validates the spec. It compiles and re-parses the schematic, and checks it with ERC, a
 * netlist round trip, semantic connectivity and the quality engine. Failures collect into one list
 * that decides Passed, while a DQA score below the threshold is only recorded as advisory. Any
 * non-cancellation exception becomes a failed report instead of escaping.
 */
using System.Globalization;
using Clipper2Lib;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.AI.Ir.Routing;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.AI.Acceptance.Schematic;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// Acceptance gate for authored blocks (<c>ai-ir-blocks-patterns-and-plugin-v2.md</c> §11.4): build
/// the block into a fixture IR design, compile its schematic, run the schematic ERC, semantic
/// connectivity and schematic quality battery, and report pass/fail with the on-disk schematic
/// kept for inspection.
/// </summary>
public sealed class BlockAcceptanceGate
{
    private const string FixtureInstanceLabel = "BLK1";
    private const string Rail5V = "+5V";
    private const string RailGnd = "GND";
    private readonly LibraryService _library;
    /// <summary>
    /// Floor compared against the overall DQA score; falling below it adds an advisory finding but
    /// never fails the gate.
    /// </summary>
    private readonly double _dqaThreshold;

    /// <summary>
    /// Fixture anchor connector ceiling: stock KiCad ships 2.54 mm headers at most 1×40 (<c>Connector_PinHeader_2.54mm</c> resync-on-open is strict).
    /// </summary>
    private const int MaxAnchorPins = 40;

    /// <summary>
    /// The threshold is stored as given, with no range check; 85 is used when none is passed.
    /// </summary>
    public BlockAcceptanceGate(LibraryService library, double dqaThreshold = 85d)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _dqaThreshold = dqaThreshold;
    }

    /// <summary>
    /// Runs the acceptance gate for <paramref name="spec"/>, writing the fixture schematic and its libraries into <paramref name="workDir"/>.
    /// </summary>
    public async Task<BlockGateReport> RunAsync(
        BlockSpec spec,
        string workDir,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentException.ThrowIfNullOrWhiteSpace(workDir);

        // Shared by every stage and by the catch block, so a fault report still keeps any failures
        // recorded before the exception.
        List<string> failures = [];
        try
        {
            // Built before anything touches disk, so an oversized block (the anchor header limit)
            // throws here and is reported as a gate fault with no files written.
            BoardDesign design = BuildFixtureDesign(spec);
            Directory.CreateDirectory(workDir);

            // The spec's private lib_symbols travel with the fixture exactly as in a real run: the gate proves prebuilt schematic assets, not expansion-time symbol creation.
            CreatedSymbolFactory.MaterializeCreatedSymbols(workDir, design);

            // Only ids that split into exactly two parts are kept, e.g. "power:+5V" becomes
            // library "power", symbol "+5V"; an id with no colon or with extra colons is dropped.
            IReadOnlyList<RequiredSymbol> requiredSymbols = design.RequiredSymbolLibIds
                .Select(id => id.Split(':'))
                .Where(parts => parts.Length == 2)
                .Select(parts => new RequiredSymbol(parts[0], parts[1]))
                .ToList();
            IReadOnlyList<RequiredFootprint> requiredFootprints = design.RequiredFootprintNicknames
                .Select(nickname => new RequiredFootprint(nickname))
                .ToList();
            // Must follow MaterializeCreatedSymbols so the built project libraries sit beside the
            // spec's own symbols in workDir.
            await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(workDir, requiredSymbols, requiredFootprints)
                .ConfigureAwait(false);
            // Repoints the injected service at this run's workDir and rescans it, so validation
            // and compilation resolve against the fixture libraries just written.
            _library.Configure(workDir);
            await _library.ScanLibrariesAsync().ConfigureAwait(false);

            BlockSpecValidationReport validation = await BlockSpecValidator
                .ValidateAsync(spec, new LibraryBlockSymbolLookup(_library), ct)
                .ConfigureAwait(false);
            if (!validation.IsValid)
            {
                failures.AddRange(validation.Rejected.Select(r => $"validation[{r.ItemKey}]: {r.Reason}"));
                // Early exit before any compile: no schematic path, zeroed counts, and
                // ConnectivityConsistent left true because connectivity was never checked.
                return new BlockGateReport(
                    spec.Id,
                    Passed: false,
                    ErcErrorCount: 0,
                    ErcWarningCount: 0,
                    DqaOverallScore: 0,
                    DqaThreshold: _dqaThreshold,
                    SchematicPath: null,
                    Failures: failures,
                    ConnectivityConsistent: true);
            }

            // Example: id "amp/v1" gives "amp_v1_fixture.kicad_sch" on platforms where '/' is an
            // invalid file name character.
            string schematicFileName = SanitizeFileName(spec.Id) + "_fixture.kicad_sch";
            CompileResult compileResult;
            // The scope returned by Suppress is held only for the compile call and disposed right
            // after it, even if the compile throws.
            using (ArrangeTransports.Suppress())
                compileResult = await SchematicCompiler
                    .CompileAsync(design, workDir, schematicFileName, _library)
                    .ConfigureAwait(false);
            // The checks below run on the schematic as re-read from disk, not on the in-memory
            // design.
            TorlaVo.Core.Model.Schematic.Schematic schematic = KicadSchParser.ParseFile(compileResult.SchematicPath);

            ErcResult erc = ErcEngine.CreateDefault().Run(schematic, new ErcSettings());
            // Only errors fail the gate; warnings are counted in the report but add no failure.
            if (erc.ErrorCount > 0)
                failures.Add($"ERC: {erc.ErrorCount} error(s) — {SummarizeErc(erc)}");

            NetlistRoundTripResult? roundTrip = await SchematicNetlistRoundTrip
                .RunAsync(
                    design,
                    schematic,
                    compileResult.SchematicPath,
                    ct)
                .ConfigureAwait(false);
            // A null result adds no failure; otherwise only the first mismatch is quoted alongside
            // the count.
            if (roundTrip is not null && !roundTrip.Passed)
                failures.Add($"Netlist: {roundTrip.Mismatches.Count} mismatch(es) — {roundTrip.Mismatches[0]}");

            SemanticConnectivityReport connectivity = SemanticConnectivityChecker.Check(
                SemanticConnectivityExpectation.FromDesign(design),
                SchematicNetGraph.Build(schematic));
            if (!connectivity.IsConsistent)
                failures.Add($"connectivity: {connectivity.Mismatches.Count} mismatch(es) — {SummarizeConnectivity(connectivity)}");

            // Annotations recorded from the spec and fixture design are reattached to the parsed
            // schematic so both quality evaluations see the block context.
            SchematicQualityAnnotations annotations = SchematicAnnotationBuilder.Reattach(
                SchematicAnnotationBuilder.RecordBlockFixture(spec, design),
                schematic);
            QualitySettings qualitySettings = new() { Profile = QualityProfile.Generated };
            SchematicQualityScore score = SchematicQualityEngine.CreateDefault()
                .Run(schematic, qualitySettings, annotations, netGraph: null, sheetName: "root");
            SchematicProtectedReadabilityEvaluation protectedReadability = SchematicProtectedReadabilityPolicy
                .EvaluateAuthority(schematic, qualitySettings, annotations);
            AddProtectedReadabilityFailures(protectedReadability, failures);
            List<string> advisoryFindings = [];
            // Example: score 82.4 with threshold 85 yields "DQA 82.4 < advisory floor 85.0 — …"
            // without changing Passed.
            if (score.Overall < _dqaThreshold)
            {
                advisoryFindings.Add(
                    $"DQA {score.Overall.ToString("F1", CultureInfo.InvariantCulture)} < advisory floor {_dqaThreshold.ToString("F1", CultureInfo.InvariantCulture)} — {SummarizeDqa(score)}");
            }

            // Passed is true only when failures holds no ERC, netlist, connectivity or
            // protected-readability entries. Advisory DQA findings do not affect it.
            return new BlockGateReport(
                spec.Id,
                Passed: failures.Count == 0,
                ErcErrorCount: erc.ErrorCount,
                ErcWarningCount: erc.WarningCount,
                DqaOverallScore: score.Overall,
                DqaThreshold: _dqaThreshold,
                SchematicPath: compileResult.SchematicPath,
                Failures: failures,
                ConnectivityConsistent: connectivity.IsConsistent,
                ProtectedReadability: protectedReadability.IsClean
                    ? BlockProtectedReadabilityState.Clean
                    : BlockProtectedReadabilityState.Failed,
                ProtectedReadabilityRuleSet: SchematicProtectedReadabilityPolicy.RuleSetId,
                ProtectedReadabilityOracleVersion: SchematicProtectedReadabilityPolicy.OracleVersion,
                ProtectedReadabilityViolationCount: protectedReadability.Results.Count(
                    result => result.Status != SchematicQualityRuleExecutionStatus.Passed),
                AdvisoryFindings: advisoryFindings);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being folded into a failed report.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type and message are kept; the report carries no schematic path
            // even if compilation had already succeeded.
            failures.Add($"gate fault: {ex.GetType().Name}: {ex.Message}");
            return new BlockGateReport(
                spec.Id,
                Passed: false,
                ErcErrorCount: 0,
                ErcWarningCount: 0,
                DqaOverallScore: 0,
                DqaThreshold: _dqaThreshold,
                SchematicPath: null,
                Failures: failures,
                ConnectivityConsistent: true);
        }
    }

    /// <summary>
    /// Builds the two-layer fixture IR §11.4 asks for: the block as a module instance inside a parent design (instance label <c>BLK1</c>, nets stay local at instantiation), flattened to a <see cref="BoardDesign" />, plus an anchor connector exposing the block's power and signal nets on a header and a <c>power:PWR_FLAG</c> per power net.
    /// </summary>
    internal static BoardDesign BuildFixtureDesign(BlockSpec spec)
    {
        // The same authored supply voltage feeds both the module build and the anchor power-net
        // choice, so the $vcc rail matches on both sides.
        double supplyVoltageV = DeclarativeCircuitBlock.AuthoredSupplyVoltageV(spec);
        IrModule module = new DeclarativeCircuitBlock(spec).Build(new BlockInputs
        {
            InstanceLabel = FixtureInstanceLabel,
            SupplyVoltageV = supplyVoltageV,
            GroundNet = RailGnd
        });

        BoardDesign design = new()
        {
            Title = string.IsNullOrWhiteSpace(spec.Title) ? spec.Id : spec.Title,
            SupplyUndrivenPowerInputs = true
        };
        // Flattening must come first: the anchor and flag steps read the nets the flattened block
        // has added to the design.
        BoardDesignAssembler.FlattenModule(design, module, FixtureInstanceLabel);

        List<string> powerNets = ComputeAnchorPowerNets(spec, supplyVoltageV);
        // Order matters: the anchor adds its nets before AddPowerFlags scans them, and both add
        // parts before PopulateRequiredAssets collects their symbols and footprints.
        AddAnchorConnector(design, module, powerNets);
        AddPowerFlags(design);
        PopulateRequiredAssets(design);
        return design;
    }

    /// <summary>
    /// Supply rails the fixture wires through its anchor header: the power nets of ports that declare a voltage, else +5 V. Either way each rail is handed a PWR_FLAG by <see cref="AddPowerFlags" />.
    /// </summary>
    private static List<string> ComputeAnchorPowerNets(BlockSpec spec, double supplyVoltageV)
    {
        // Ports without a voltage contribute nothing; duplicate rail names from several ports
        // collapse to one entry.
        List<string> powerNets = spec.Ports
            .Where(p => p.VoltageV is double)
            .Select(p => BlockNets.PowerNetName(p.VoltageV!.Value))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // With no voltage-declaring port the fixture falls back to +5V alone, even if parts use
        // $vcc.
        if (powerNets.Count == 0)
            return [Rail5V];
        // A part wired to the abstract supply role net puts the parametric supply rail first.
        if (spec.Parts.Any(part => part.PinNets.Values.Contains("$vcc", StringComparer.Ordinal)))
        {
            // The supply rail is moved or inserted at the front without duplication: if the port
            // rails are [A, S] and S is the supply rail, the result is [S, A].
            return [BlockNets.PowerNetName(supplyVoltageV), .. powerNets.Where(n => n != BlockNets.PowerNetName(supplyVoltageV))];
        }

        return powerNets;
    }

    /// <summary>
    /// 1×N anchor header exercising every block power rail plus ground and each signal port: a real connector every net attaches to, so dangling-pin warnings (unconnected-block-pin) measure the block's own banks. Signal ports are capped so the header stays within the largest stock 2.54 mm header (<see cref="MaxAnchorPins" />).
    /// </summary>
    private static void AddAnchorConnector(BoardDesign design, IrModule module, List<string> powerNets)
    {
        // Interfaces with no mapped net are dropped by OfType, and only nets LayoutNets classes as
        // signal become pins.
        List<string> signalNets = module.Interfaces
            .Select(i => module.InterfaceNets.GetValueOrDefault(i.Name))
            .OfType<string>()
            .Where(LayoutNets.IsSignal)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Ground always takes exactly one pin. Example: 2 power nets and 5 signals give 8 pins; 2
        // power nets and 38 signals give 41 and throw.
        int pinCount = powerNets.Count + 1 + signalNets.Count;
        if (pinCount > MaxAnchorPins)
        {
            throw new InvalidOperationException(
                $"Block exposes {signalNets.Count} signal ports and {powerNets.Count} power net(s); the fixture " +
                $"anchor header supports at most 1x{MaxAnchorPins} (stock KiCad 2.54 mm headers stop there).");
        }

        // Pin order is power rails, then GND, then signals, so Pin_1 is always the first power
        // rail.
        List<string> pinNets = new(pinCount);
        pinNets.AddRange(powerNets);
        pinNets.Add(RailGnd);
        pinNets.AddRange(signalNets);

        Dictionary<string, string> pins = new(StringComparer.Ordinal);
        for (int i = 0; i < pinNets.Count; i++)
        {
            pins[$"Pin_{i + 1}"] = pinNets[i];
            // This can add a net the block already put in design.Nets; AddPowerFlags applies
            // Distinct to such repeats.
            design.Nets.Add(pinNets[i]);
        }

        // Two-digit padding builds the library names, e.g. 8 pins gives Conn_01x08 and
        // PinHeader_1x08_P2.54mm_Vertical.
        string pinCountText = pinCount.ToString("D2", CultureInfo.InvariantCulture);
        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(design, "J"),
            Value = "FixtureAnchor",
            SymbolLibId = "Connector_Generic:Conn_01x" + pinCountText,
            FootprintLibId = "Connector_PinHeader_2.54mm:PinHeader_1x" + pinCountText + "_P2.54mm_Vertical",
            BlockInstance = "ANCHOR",
            IsAnchorConnector = true,
            PinNets = pins
        });
    }

    /// <summary>KiCad's ERC recognizes <c>power:PWR_FLAG</c> as the driver of a supplied net; without one supply-driven logic inputs raise <c>power_pin_not_driven</c>.</summary>
    private static void AddPowerFlags(BoardDesign design)
    {
        // Sorted ordinally so flag numbering is stable across runs: the first net in order gets
        // #FLG1, the next #FLG2, and so on.
        List<string> supplyNets = design.Nets
            .Where(n => LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        int ordinal = 1;
        foreach (string net in supplyNets)
        {
            design.Parts.Add(new DesignPart
            {
                RefDes = $"#FLG{ordinal++}",
                Value = "PWR_FLAG",
                SymbolLibId = "power:PWR_FLAG",
                FootprintLibId = "",
                BlockInstance = "POWER",
                PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = net }
            });
            // Registering the net in PowerNets is what later makes PopulateRequiredAssets require
            // a "power:<net>" symbol for it.
            design.PowerNets.Add(net);
        }
    }

    /// <summary>The workflow pipelines normally populate these from the lib index; the gate scans its fixture libs directly, so it resolves the assets the fixture itself references.</summary>
    private static void PopulateRequiredAssets(BoardDesign design)
    {
        // Sorted sets remove duplicates and give a deterministic order for the required-asset
        // lists.
        SortedSet<string> symbols = new(StringComparer.Ordinal);
        SortedSet<string> footprints = new(StringComparer.Ordinal);
        foreach (DesignPart part in design.Parts)
        {
            symbols.Add(part.SymbolLibId);
            if (!string.IsNullOrEmpty(part.FootprintLibId))
            {
                // The nickname is the text before the first colon, e.g.
                // "Connector_PinHeader_2.54mm:PinHeader_1x08…" gives "Connector_PinHeader_2.54mm";
                // no colon, or a leading colon, adds nothing.
                int colon = part.FootprintLibId.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0)
                    footprints.Add(part.FootprintLibId[..colon]);
            }
        }
        // Each power net also needs its own power-library symbol, e.g. "+5V" requires "power:+5V".
        foreach (string net in design.PowerNets)
            symbols.Add("power:" + net);
        design.RequiredSymbolLibIds.AddRange(symbols);
        design.RequiredFootprintNicknames.AddRange(footprints);
    }

    /// <summary>Next free reference designator for <paramref name="prefix"/>: one past the highest number already in use.</summary>
    private static string NextRefDes(BoardDesign design, string prefix)
    {
        int highest = 0;
        foreach (string refDes in design.Parts.Select(part => part.RefDes))
        {
            // A suffix that is not an integer is ignored: with prefix "J", a "JP2" fails to parse.
            // Example: J1 and J3 in use give J4, and no J parts give J1.
            if (refDes.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(refDes.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                highest = Math.Max(highest, number);
            }
        }
        return prefix + (highest + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns three kinds of protected-readability outcome into gate failures: rule findings,
    /// suppressions, and rule executions that failed, degraded or had no panel.
    /// </summary>
    private static void AddProtectedReadabilityFailures(
        SchematicProtectedReadabilityEvaluation evaluation,
        List<string> failures)
    {
        foreach (SchematicProtectedReadabilityFinding finding in evaluation.Findings)
        {
            failures.Add(
                $"DQA protected ({SchematicProtectedReadabilityPolicy.RuleSetId}/{SchematicProtectedReadabilityPolicy.OracleVersion}): {finding.SheetName}: {finding.Violation.RuleId}/{finding.Violation.ViolationId}: {finding.Violation.Description}");
        }

        foreach (SchematicProtectedReadabilitySuppression suppression in evaluation.Suppressions)
        {
            failures.Add(
                $"DQA protected suppression unauthorized ({SchematicProtectedReadabilityPolicy.RuleSetId}/{SchematicProtectedReadabilityPolicy.OracleVersion}): {suppression.SheetName}: {suppression.Suppression.RuleId}/{suppression.Suppression.Kind} via {suppression.Suppression.Source}");
        }

        foreach (SchematicQualityRuleResult result in evaluation.Results.Where(result =>
                     result.Status is
                         SchematicQualityRuleExecutionStatus.Failed
                         or SchematicQualityRuleExecutionStatus.DegradedInvalidation
                         or SchematicQualityRuleExecutionStatus.PanelUnavailable))
        {
            // Falls back to the lowercased status name when the rule gave no diagnostic text.
            string diagnostic = result.Diagnostic ?? result.Status.ToString().ToLowerInvariant();
            failures.Add(
                $"DQA protected execution {result.Status.ToString().ToLowerInvariant()} ({SchematicProtectedReadabilityPolicy.RuleSetId}/{SchematicProtectedReadabilityPolicy.OracleVersion}): {result.SheetName}: {result.RuleId}: {result.DiagnosticCode}/{diagnostic}");
        }
    }

    /// <summary>
    /// Lists non-excluded error violations as "RuleId×count", ordered by rule id, e.g. "ruleA×2,
    /// ruleB×1".
    /// </summary>
    private static string SummarizeErc(ErcResult erc) =>
        string.Join(", ", erc.Violations
            .Where(v => !v.IsExcluded && v.Severity == TorlaVo.Core.Erc.ErcSeverity.Error)
            .GroupBy(v => v.RuleId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}×{g.Count()}"));

    /// <summary>
    /// Same format as the ERC summary, but over every non-excluded quality violation, whatever its
    /// severity.
    /// </summary>
    private static string SummarizeDqa(SchematicQualityScore score) =>
        string.Join(", ", score.Violations
            .Where(v => !v.IsExcluded)
            .GroupBy(v => v.RuleId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}×{g.Count()}"));

    /// <summary>
    /// Called only after IsConsistent is false, so at least one mismatch is expected when it reads
    /// Mismatches[0].
    /// </summary>
    private static string SummarizeConnectivity(SemanticConnectivityReport report) =>
        string.Join(", ", report.Mismatches
            .GroupBy(m => m.Kind)
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Key}×{g.Count()}")) + "; first: " + report.Mismatches[0].Message;

    private static string SanitizeFileName(string blockId)
    {
        // The invalid set depends on the platform, so one id can sanitize differently on Windows
        // and Unix.
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = blockId.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Each invalid character is replaced one for one, so the name keeps its length.
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }
}

/*
 * Verify checks the spec's mechanical intent and physical-stackup contract first, and if either is
 * invalid it returns only error findings without touching any board file. It then takes the last
 * existing .kicad_pcb artifact of the Board Placement stage and parses it lazily, at most once.
 * The parsed board is shared by the fixed-placement, mechanical-contract, stackup and outline
 * checks. A gate report for the same path is then turned into findings, with a severity that
 * depends on the lane and on the KiCad oracle setting. A read or parse failure in any phase ends
 * the run with the findings gathered so far plus one error that explains it.
 */
using System.Globalization;
using Serilog;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Deterministic Board Placement verification over the SHIPPED artifact: exact mechanical and
/// physical-stackup requirements, the board outline, and the gate report (our own DRC,
/// connectivity, DQA and kicad-cli DRC / schematic parity).
///
/// Every signal here is computed from the file on disk, so a placement bug or a
/// DRC/connectivity/DQA regression emits a <see cref="ReviewFinding"/> that keeps
/// the stage disposition off the approval path.
///
/// Findings are lane-dependent: a violation on a board the Synthesized lane produced is an
/// error; on the fixed round-trip corpus the same evidence is reported as a warning.
/// </summary>
public sealed class BoardDeterministicVerifier : IStageVerifier
{
    /// <summary>
    /// Used only to log the exception when the shipped board cannot be parsed or checked, or when
    /// its gate report cannot be computed.
    /// </summary>
    private static readonly ILogger s_log = Log.ForContext<BoardDeterministicVerifier>();

    public WorkflowStage Stage => WorkflowStage.BoardPlacement;

    /// <summary>
    /// These floors only ever yield Warnings. A DQA overall of 82.4 is below 90 and is reported on
    /// the Synthesized lane, but it is not reported on the round-trip lane, whose floor is 75.
    /// </summary>
    public const double SynthesizedAdvisoryDqaFloor = 90d;
    public const double RoundtripAdvisoryDqaFloor = 75d;

    /// <summary>
    /// Invoked only in the kicad-cli timed-out and not-run branches, so the setting is read at that
    /// moment rather than at construction.
    /// </summary>
    private readonly Func<bool> _requireKicadOracle;

    /// <summary>
    /// Each invocation of this delegate builds a new AiSettingsStore and loads it, so a change to
    /// the stored RequireKicadOracle setting takes effect on the next verification.
    /// </summary>
    public BoardDeterministicVerifier()
        : this(() => new AiSettingsStore().Load().RequireKicadOracle)
    {
    }

    public BoardDeterministicVerifier(Func<bool> requireKicadOracle)
    {
        _requireKicadOracle = requireKicadOracle ?? throw new ArgumentNullException(nameof(requireKicadOracle));
    }

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        MechanicalIntentAnalysis mechanicalIntent;
        try
        {
            mechanicalIntent = SpecMechanicalIntentResolver.Resolve(workflow.Spec);
        }
        catch (MechanicalIntentException ex)
        {
            // Each resolver error becomes its own Error finding. The wording depends on whether
            // the spec carries a mechanical contract or only PLACE directives.
            return ex.Errors.Select(error =>
                Finding("Error", workflow.Spec.MechanicalContract is null
                    ? "Mechanical placement intent is invalid: " + error
                        + ". Correct the PLACE directive before board approval."
                    : "Mechanical contract is invalid: " + error
                        + ". Correct and re-qualify the exact mechanical specification before board approval.")).ToArray();
        }
        // The contract is analysed against the spec's layer count. An invalid result stops
        // verification before the board is located or parsed.
        PhysicalStackupContractResolution stackupResolution =
            PhysicalStackupContractResolver.Analyze(workflow.Spec.PhysicalStackupContract, workflow.Spec.LayerCount);
        if (!stackupResolution.IsValid)
        {
            return stackupResolution.Errors.Select(error =>
                Finding("Error", "Physical-stackup contract is invalid: " + error
                    + ". Correct and re-qualify the exact fabrication specification before board approval.")).ToArray();
        }
        // With no existing board artifact there is nothing to measure, so an empty list is
        // returned.
        string? boardPath = FindBoardArtifact(workflow);
        if (boardPath is null)
        {
            return Array.Empty<ReviewFinding>();
        }

        var findings = new List<ReviewFinding>();
        Board? shippedBoard = null;
        // The null-coalescing assignment caches the parsed board. The exact checks and the outline
        // analysis therefore share one parse, and a board that needs neither is never parsed here.
        Board LoadShippedBoard() => shippedBoard ??= KicadPcbParser.ParseFile(boardPath);

        // Parsing happens in this block only when at least one explicit requirement exists.
        // Findings from all three checks accumulate before any return.
        if (mechanicalIntent.HasFixedPlacements || mechanicalIntent.HasMechanicalContract
            || stackupResolution.Contract is not null)
        {
            try
            {
                Board shipped = LoadShippedBoard();
                if (mechanicalIntent.HasFixedPlacements)
                {
                    foreach (BoardQualityViolation violation in FixedPlacementHonouredRule.Check(
                        shipped, mechanicalIntent.FixedPlacements))
                    {
                        findings.Add(Finding("Error",
                            "Fixed mechanical placement failed on the shipped board: "
                            + violation.Description));
                    }
                }
                ResolvedMechanicalContract? mechanicalContract = mechanicalIntent.MechanicalContract;
                if (mechanicalContract is not null)
                {
                    foreach (string failure in MechanicalContractBoardService.Check(shipped, mechanicalContract))
                    {
                        findings.Add(Finding("Error",
                            "Mechanical contract failed on the shipped board: " + failure + "."));
                    }
                }
                ResolvedPhysicalStackupContract? stackupContract = stackupResolution.Contract;
                if (stackupContract is not null)
                {
                    foreach (string failure in PhysicalStackupContractBoardService.Check(shipped, stackupContract))
                    {
                        findings.Add(Finding("Error",
                            "Physical-stackup contract failed on the shipped board: " + failure + "."));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ParseException or FormatException
                or InvalidOperationException or OverflowException)
            {
                // A failure part-way keeps the findings already added and returns at once,
                // skipping the outline analysis and the gate report.
                s_log.Error(ex, "Exact board requirements could not be verified for {Board}.", boardPath);
                findings.Add(Finding("Error",
                    $"Exact board requirements could not be verified on the shipped board "
                    + $"'{Path.GetFileName(boardPath)}' ({ex.Message}). A board with explicit "
                    + "mechanical or physical-stackup intent cannot be approved without exact verification."));
                return findings;
            }
        }

        // Without a mechanical contract the shipped outline itself must be a valid closed contour.
        if (!mechanicalIntent.HasMechanicalContract)
        {
            try
        {
            // With no mechanical contract in the spec, this analysis reuses the board cached
            // above, or triggers the first parse if no exact check ran. Non-blocking diagnostics
            // are not reported.
            BoardOutlineAnalysis outlineAnalysis = BoardOutlineService.AnalyzeBoardOutline(
                LoadShippedBoard());
            foreach (BoardOutlineDiagnostic blocking in outlineAnalysis.Diagnostics.Where(item => item.IsBlocking))
            {
                findings.Add(Finding("Error",
                    $"Shipped board outline is invalid ({blocking.Code}): {blocking.Message}"));
            }
            // This covers an outline that is invalid but produced no blocking diagnostic, so it
            // still yields an error instead of passing with no finding.
            if (!outlineAnalysis.IsValid && !outlineAnalysis.Diagnostics.Any(item => item.IsBlocking))
            {
                findings.Add(Finding("Error",
                    "Shipped board outline is invalid: no manufacturable closed contour was found."));
            }
        }
        catch (Exception ex) when (ex is IOException or ParseException or FormatException
            or InvalidOperationException or OverflowException)
        {
            s_log.Error(ex, "Board outline could not be verified for {Board}.", boardPath);
            findings.Add(Finding("Error",
                $"Board outline could not be verified on '{Path.GetFileName(boardPath)}' ({ex.Message})."));
            return findings;
        }
        }

        BoardGateReport report;
        try
        {
            // The async computation is awaited synchronously. Only IO, format and
            // invalid-operation exceptions are caught here; ParseException and OverflowException
            // are not in this filter and propagate to the caller.
            report = BoardGateReportBuilder
                .GetOrComputeAsync(boardPath).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
        {
            s_log.Error(ex, "Board gate report could not be computed for {Board}.", boardPath);
            findings.Add(Finding("Error",
                $"The board gate report could not be computed for '{Path.GetFileName(boardPath)}' "
                + $"({ex.Message}). A board that cannot be measured cannot be approved."));
            return findings;
        }

        // On the Synthesized lane DRC errors and unconnected items are errors; on the fixed
        // round-trip lane the same evidence is reported as a warning. A DQA score below the
        // lane's floor is always advisory.
        bool synthesizedLane = workflow.Spec.Archetype == DesignArchetype.Synthesized;
        string laneSeverity = synthesizedLane ? "Error" : "Warning";

        if (report.OurDrc.ErrorCount > 0)
        {
            // Rule keys are sorted ordinally so the text is stable, for example "clearance=2,
            // track_width=1" for three errors.
            string breakdown = string.Join(", ", report.OurDrc.ErrorsByRule
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}={kv.Value}"));
            findings.Add(Finding(laneSeverity,
                $"Board DRC reports {report.OurDrc.ErrorCount} error-severity violation(s) ({breakdown}). "
                + "An approved board must be DRC-clean."));
        }

        if (report.Connectivity.UnconnectedCount > 0)
        {
            // Every unclosed connection is listed, with no cap like the ten-entry limit used for
            // kicad-cli details below.
            string detail = string.Join("; ", report.Connectivity.UnclosedConnections);
            findings.Add(Finding(laneSeverity,
                $"Board has {report.Connectivity.UnconnectedCount} unconnected item(s) after zone refill: "
                + $"{detail}. An approved board must be fully connected."));
        }

        double dqaFloor = synthesizedLane ? SynthesizedAdvisoryDqaFloor : RoundtripAdvisoryDqaFloor;
        // The comparison is strict, so a score exactly equal to the floor produces no finding.
        if (report.Quality.Overall < dqaFloor)
        {
            findings.Add(Finding("Warning",
                $"Board DQA is {report.Quality.Overall.ToString("F1", CultureInfo.InvariantCulture)}, "
                + $"below the advisory floor {dqaFloor.ToString("F1", CultureInfo.InvariantCulture)} "
                + $"for the {workflow.Spec.Archetype} class (P0b Wave-2 sweep derivation on the "
                + "floor constants). Aggregate score disposition: advisory evidence only; this score does not approve, reject, or authorize production release."));
        }

        // Only quality findings whose disposition is exactly "profile-score-exempt" are surfaced.
        // They are always Warnings, whatever their own Severity. All other quality findings are
        // not reported individually.
        foreach (BoardGateReport.QualityFindingEntry finding in report.Quality.AllFindings
            .Where(finding => string.Equals(
                finding.ScoreDisposition,
                "profile-score-exempt",
                StringComparison.Ordinal)))
        {
            findings.Add(Finding("Warning",
                $"Board DQA profile advisory [{finding.RuleId}] ({finding.Severity}/"
                + $"{finding.Confidence.ToLowerInvariant()}, "
                + $"{finding.Occurrences.ToString(CultureInfo.InvariantCulture)} occurrence(s)): "
                + $"{finding.Description} Score disposition: {finding.ScoreDisposition}; raw "
                    + $"penalty {finding.RawPenalty.ToString("F1", CultureInfo.InvariantCulture)} was not applied "
                + $"to the {report.Quality.Overall.ToString("F1", CultureInfo.InvariantCulture)} aggregate. "
                + $"Authority disposition: {finding.AuthorityDisposition}; this finding does not approve, "
                + "reject, or authorize production release."));
        }

        // Exactly one branch applies: the oracle ran, it timed out, or it did not run at all. Ran
        // is checked first, so TimedOut is consulted only when Ran is false.
        if (report.KicadCli.Ran)
        {
            if (report.KicadCli.TotalErrorViolations > 0)
            {
                // Only the first ten detail strings are joined, while the message still states the
                // full TotalErrorViolations count.
                string detail = string.Join("; ", report.KicadCli.ErrorViolationDetails.Take(10));
                findings.Add(Finding(
                    laneSeverity,
                    $"kicad-cli DRC reports {report.KicadCli.TotalErrorViolations} error-severity "
                    + $"violation(s): {detail}. Zero is required for approval when the oracle ran."));
            }
            // A hierarchy hash other than the literal "none" is treated as a sibling schematic
            // being present. If parity did not run in that case, the result counts as unverified
            // rather than clean.
            if (!string.Equals(
                    report.SchematicHierarchySha256,
                    "none",
                    StringComparison.Ordinal)
                && !report.KicadCli.SchematicParityRan)
            {
                findings.Add(Finding(laneSeverity,
                    "kicad-cli DRC ran, but schematic/PCB parity did not run for the "
                    + "sibling schematic hierarchy. Boundary parity is unverified and "
                    + "cannot be treated as a clean zero."));
            }
            else if (report.KicadCli.SchematicParityRan
                && report.KicadCli.SchematicParityUnexplainedCount > 0)
            {
                // This branch is reached only when parity ran. It is not reached when the hash
                // check above has already reported parity as missing.
                string detail = string.Join("; ",
                    report.KicadCli.SchematicParityUnexplainedDetails.Take(10));
                findings.Add(Finding(laneSeverity,
                    $"kicad-cli schematic parity reports {report.KicadCli.SchematicParityUnexplainedCount} "
                    + $"unexplained occurrence(s) out of {report.KicadCli.SchematicParityRawCount} raw "
                    + $"({report.KicadCli.SchematicParityAcceptedCount} accepted): {detail}. "
                    + "Zero unexplained parity findings are required for approval."));
            }
        }
        else if (report.KicadCli.TimedOut)
        {
            // A hung oracle is unverified, not zero: it is an error when the oracle is required.
            findings.Add(Finding(
                _requireKicadOracle.Invoke() ? "Error" : "Warning",
                "KiCad DRC oracle TIMED OUT on this board: kicad-cli hung past the oracle's "
                + "wall-clock bound and its process tree was killed, so boundary "
                + $"conformance is UNVERIFIED ({report.KicadCli.TimeoutDetail ?? "no timeout detail recorded"}). "
                + "Production export fails closed on a timed-out oracle; delete the board's "
                + ".gate-report.json or regenerate the board to retry."));
        }
        else
        {
            // RequireKicadOracle promotes this Warning to an Error.
            findings.Add(Finding(
                _requireKicadOracle.Invoke() ? "Error" : "Warning",
                "Board not verified by the KiCad DRC oracle: no kicad-cli install "
                + "was found by the locator probe. Our own DRC deliberately leaves some "
                + "KiCad checks unimplemented (the asserted coverage gaps: invalid_outline, lib_footprint_mismatch, malformed_courtyard, padstack), "
                + "so this board's boundary conformance is UNVERIFIED. Production export fails closed without the oracle."));
        }

        return findings;
    }

    /// <summary>
    /// Every finding carries the Board Placement stage name. Callers pass only "Error" or "Warning"
    /// as severity.
    /// </summary>
    private static ReviewFinding Finding(string severity, string description) =>
        new()
        {
            Stage = nameof(WorkflowStage.BoardPlacement),
            Severity = severity,
            Description = description
        };

    /// <summary>Newest existing .kicad_pcb artifact of the Board Placement stage; null when
    /// there is none.</summary>
    internal static string? FindBoardArtifact(DesignWorkflow workflow)
    {
        // A stage with no artifact list returns null, the same as a list with no usable board.
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.BoardPlacement, out List<string>? paths))
        {
            return null;
        }

        // "Newest" means last in list order that ends in .kicad_pcb (case-insensitive) and exists
        // on disk. For ["a.kicad_pcb", "b.KICAD_PCB"], this picks b, and picks a if b is missing.
        return paths.LastOrDefault(a => a.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase)
            && File.Exists(a));
    }
}

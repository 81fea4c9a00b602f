/*
 * Produces a board's acceptance-gate report by running TorlaVo's own checks over a parsed
 * `.kicad_pcb`: design-rule check (DRC) errors, ratsnest connectivity, the quality score,
 * oscillator-loop analysis, an optional routing outcome and a kicad-cli oracle section.
 * ComputeAsync parses the board, fills zones, runs each engine on that same board object and maps
 * the results into sorted report sections. GetOrComputeAsync loads a persisted report and reuses
 * it only if its schema, fingerprint, payload checks and input hashes all still match. Otherwise
 * it calls ComputeAsync and saves the result. Every report is stamped with a gate fingerprint that
 * is computed once per process.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Services.Workflow;
using Serilog;
using TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.Drc;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Units;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// Builds a <see cref="BoardGateReport"/> from a <c>.kicad_pcb</c> on disk using TorlaVo's own
/// engines: the deterministic DRC (ErrorCount + per-rule breakdown), the connectivity
/// census (ratsnest + unclosed-connection evidence), and the board quality score. The optional
/// <see cref="KicadCliBoardOracle"/> section is the independent kicad-cli oracle.
///
/// This deliberately recomputes the same numbers the acceptance gates compare for a board, so the gate decision
/// (<see cref="TorlaVo.Core.Model.BoardGates"/>) stays reproducible; the kicad-cli oracle section is recorded via
/// <see cref="KicadCliBoardOracle.TryRunSerializedCachedAsync"/>.
/// </summary>
public static class BoardGateReportBuilder
{
    /// <summary>Bumped whenever the gate semantics change; part of the gate fingerprint.</summary>
    public const int BoardGateSemanticVersion = 8;

    /// <summary>
    /// Logger tagged with this class, used for the recompute notice and for oracle timeouts.
    /// </summary>
    private static readonly Serilog.ILogger s_log = Serilog.Log.ForContext(typeof(BoardGateReportBuilder));

    /// <summary>
    /// Lazy's default thread-safe mode runs ComputeGateFingerprint at most once, even under
    /// concurrent first access, so the default engines are built only once for hashing.
    /// </summary>
    private static readonly Lazy<string> s_gateFingerprint = new(ComputeGateFingerprint);

    /// <summary>
    /// The identity of the current gate rule set + profile — changes whenever the built-in DRC or DQA rule catalogue
    /// changes, or the profile/oracle identity changes. Stamped onto every report so a cached report built under a
    /// different rule set is never trusted.
    /// </summary>
    public static string CurrentGateFingerprint => s_gateFingerprint.Value;

    /// <summary>Semantic fingerprint (semver + DRC IDs + DQA IDs + profile + oracle identity + schematic parity policy).</summary>
    private static string ComputeGateFingerprint()
    {
        // Rule IDs are sorted ordinally before joining, so the order in which the engine registers
        // rules never changes the hash; only adding, removing or renaming a rule does.
        var drcIds = string.Join(",", DrcEngine.CreateDefault().Rules.Select(r => r.Id).Order(StringComparer.Ordinal));
        var dqaIds = string.Join(",", BoardQualityEngine.CreateDefault().Rules.Select(r => r.Id).Order(StringComparer.Ordinal));
        // The profile is turned into canonical text so that changing exemptions, severity
        // overrides, ceilings or the pinned grid also changes the fingerprint.
        var profile = DescribeProfile(QualityProfile.BoardGenerated);
        // Each part carries a label and a `|` separator, so values from different parts cannot run
        // together into the same string. The schematic-parity-policy term is a fixed value inside
        // the hashed text.
        var raw = $"semver:{BoardGateSemanticVersion}|drc:{drcIds}|dqa:{dqaIds}|profile:{profile}|oracle:{KicadCliBoardOracle.ToolIdentity}|schematic-parity-policy:{1}";
        // The SHA-256 of the UTF-8 text is written as 64 lowercase hex characters. Reports compare
        // this value ordinally, so its casing must stay stable.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>Canonical, ordinally sorted text form of a quality profile.</summary>
    private static string DescribeProfile(QualityProfile profile)
    {
        // Exempt IDs are ordinally sorted so that the hash does not depend on the profile's list
        // order.
        var exempt = string.Join(",", profile.ScoreExemptRuleIds.Order(StringComparer.Ordinal));
        // Severity overrides are emitted as `key=value` pairs in ordinal key order, for example
        // `b=Error,c=Warning`, whatever order the dictionary enumerates in.
        var sev = string.Join(",", profile.SeverityOverrides
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}"));
        // Ceilings are ordered by key with the default comparer for the key type, not the ordinal
        // string comparer used above.
        var ceil = string.Join(",", profile.ConfidenceCeilings
            .OrderBy(kv => kv.Key)
            .Select(kv => $"{kv.Key}={kv.Value}"));
        // The grid value is formatted with the invariant culture, so neither the text nor the hash
        // depends on the machine's locale. A missing grid is written as `none`.
        return $"{profile.Name};exempt[{exempt}];sev[{sev}];ceil[{ceil}];" +
               "grid=" + (profile.PinnedGridIu?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none");
    }

    /// <summary>
    /// Parses the board, runs the real gate metrics over it (filling zones first, exactly like the gates do), and
    /// returns a report that also tries the cached kicad-cli truth-oracle section.
    /// </summary>
    /// <param name="routing">
    /// Optional routing section (unconnected counts before/after + whether the escalation pass
    /// ran) — recorded only when supplied.
    /// </param>
    public static async Task<BoardGateReport> ComputeAsync(string boardPath, BoardRouteOutcome? routing = null, CancellationToken cancellationToken = default)
    {
        // Rejects a null, empty or whitespace path before any file access.
        ArgumentException.ThrowIfNullOrWhiteSpace(boardPath);
        // Both hashes are taken from the files on disk. GetOrComputeAsync later recomputes them to
        // decide whether a saved report is still current.
        var hash = KicadCliBoardOracle.ComputeFileSha256(boardPath);
        var schematicHierarchyHash = KicadCliBoardOracle.ComputeSiblingSchematicHierarchySha256(boardPath);
        // The file is read and parsed separately from hashing, so an edit made between the two
        // steps would leave the recorded hash out of step with the parsed content.
        var board = KicadPcbParser.Parse(await File.ReadAllTextAsync(boardPath, cancellationToken).ConfigureAwait(false));
        // Zones are filled in place before any engine runs. DRC, connectivity and quality all read
        // this mutated board, so zone copper counts toward clearance and connectivity.
        ZoneFiller.FillAllZones(board);

        // Uses default DRC settings, matching the rule set that the fingerprint hashes.
        var drc = DrcEngine.CreateDefault().Run(board, new DrcSettings());
        // The per-rule breakdown keeps only non-excluded Error-severity violations. For example,
        // errors with rule IDs b, a and b give `{a:1, b:2}`, in ordinal key order. ErrorCount is
        // taken from the engine's own count, not from this dictionary.
        var errorsByRule = drc.Violations
            .Where(v => !v.IsExcluded && v.Severity == DrcSeverity.Error)
            .GroupBy(v => v.RuleId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // The ratsnest lines of this graph become UnconnectedCount, and the census below describes
        // each open connection as evidence.
        var graph = ConnectivityBuilder.Build(board, 1000L, true);
        var rawCensus = BoardConnectivityCensus.DescribeRatsnest(board, graph);
        // The quality engine runs under the same BoardGenerated profile that the fingerprint
        // describes.
        var quality = TorlaVo.Core.DesignQuality.BoardQualityEngine.CreateDefault().Run(
            board,
            new TorlaVo.Core.DesignQuality.QualitySettings { Profile = QualityProfile.BoardGenerated });
        var oscillatorLoopAnalysis = OscillatorLoopAnalyzer.Analyze(board);
        // Passed to GetScoreDisposition so that excluded findings can be split into profile-exempt
        // and other exclusions.
        var scoreExemptRuleIds = QualityProfile.BoardGenerated.ScoreExemptRuleIds;

        // Collections are sorted ordinally throughout (findings by rule then violation ID,
        // coverage by rule, exclusions by scope, code and detail), so the same board yields
        // byte-stable report content, apart from GeneratedAtUtc.
        var report = new BoardGateReport
        {
            BoardPath = Path.GetFullPath(boardPath),
            BoardSha256 = hash,
            SchematicHierarchySha256 = schematicHierarchyHash,
            GateFingerprint = CurrentGateFingerprint,
            GeneratedAtUtc = DateTime.UtcNow,
            OurDrc = new BoardGateReport.OurDrcSection { ErrorCount = drc.ErrorCount, ErrorsByRule = errorsByRule },
            Connectivity = new BoardGateReport.ConnectivitySection
            {
                UnconnectedCount = graph.RatsnestLines.Count,
                UnclosedConnections = [.. rawCensus],
            },
            Quality = new BoardGateReport.QualitySection
            {
                Overall = quality.Overall,
                ErrorCount = quality.ErrorCount,
                WarningCount = quality.WarningCount,
                Profile = QualityProfile.BoardGenerated.Name,
                AdvisoryCount = quality.Violations.Count(violation => violation.IsExcluded),
                AllFindings = [.. quality.Violations
                    .OrderBy(violation => violation.RuleId, StringComparer.Ordinal)
                    .ThenBy(violation => violation.ViolationId, StringComparer.Ordinal)
                    .Select(violation => new BoardGateReport.QualityFindingEntry
                    {
                        ViolationId = violation.ViolationId,
                        RuleId = violation.RuleId,
                        Description = violation.Description,
                        Severity = violation.Severity.ToString(),
                        Category = violation.Category.ToString(),
                        Confidence = violation.Confidence.ToString(),
                        LocationMmX = KiCadUnits.IuToMm(violation.Location.X),
                        LocationMmY = KiCadUnits.IuToMm(violation.Location.Y),
                        ItemIds = [.. violation.Items.Select(item => item.Id).Distinct().Order()],
                        RawPenalty = violation.Penalty,
                        Occurrences = violation.Occurrences,
                        IsExcluded = violation.IsExcluded,
                        // AffectsDeterministicScore mirrors !IsExcluded.
                        AffectsDeterministicScore = !violation.IsExcluded,
                        ScoreDisposition = GetScoreDisposition(violation, scoreExemptRuleIds),
                        AuthorityDisposition = "evidence-only",
                    })],
                RuleCoverage = [.. quality.RuleCoverage
                    .OrderBy(coverage => coverage.RuleId, StringComparer.Ordinal)
                    .Select(coverage => new BoardGateReport.QualityRuleCoverageEntry
                    {
                        RuleId = coverage.RuleId,
                        EligibleInputCount = coverage.EligibleInputCount,
                        MeasuredInputCount = coverage.MeasuredInputCount,
                        Exclusions = [.. coverage.Exclusions
                            .OrderBy(exclusion => exclusion.Scope, StringComparer.Ordinal)
                            .ThenBy(exclusion => exclusion.Code, StringComparer.Ordinal)
                            .ThenBy(exclusion => exclusion.Detail, StringComparer.Ordinal)
                            .Select(exclusion => new BoardGateReport.QualityCoverageExclusionEntry
                            {
                                Scope = exclusion.Scope,
                                Code = exclusion.Code,
                                Detail = exclusion.Detail,
                                ItemIds = [.. exclusion.Items.Select(item => item.Id).Order()],
                            })],
                    })],
            },
            OscillatorLoopObservation = MapOscillatorLoopObservation(oscillatorLoopAnalysis),
        };
        // Routing is recorded only when the caller supplies it. A null section therefore means
        // "not supplied", not "zero unconnected".
        report.Routing = routing is null ? null : new BoardGateReport.RoutingSection
        {
            UnconnectedBefore = routing.UnconnectedBefore,
            UnconnectedAfter = routing.UnconnectedAfter,
            EscalationRan = routing.EscalationRan,
            Summary = routing.Summary,
        };
        // The independent kicad-cli oracle section — served from the cache when this exact board was checked before.
        report.KicadCli = await ComputeOracleSectionAsync(boardPath, cancellationToken).ConfigureAwait(false);
        return report;
    }

    /// <summary>
    /// Decides how a finding affects the score. Non-excluded findings are `scored`, even when their
    /// rule is in the exempt list. An excluded finding whose rule is exempt becomes
    /// `profile-score-exempt`; any other excluded finding becomes `excluded-from-static-score`.
    /// </summary>
    private static string GetScoreDisposition(
        BoardQualityViolation violation,
        IReadOnlyList<string> scoreExemptRuleIds)
        => violation.IsExcluded
            ? scoreExemptRuleIds.Contains(violation.RuleId, StringComparer.Ordinal)
                ? "profile-score-exempt"
                : "excluded-from-static-score"
            : "scored";

    /// <summary>
    /// Copies the analyzer's counts and completeness flag as they are. Observations keep the
    /// analyzer's order and are not re-sorted.
    /// </summary>
    private static BoardGateReport.OscillatorLoopObservationSection MapOscillatorLoopObservation(
        OscillatorLoopAnalysis analysis) => new()
        {
            AnalyzerId = analysis.AnalyzerId,
            AnalyzerVersion = analysis.AnalyzerVersion,
            EligibleInputCount = analysis.EligibleInputCount,
            MeasuredInputCount = analysis.MeasuredInputCount,
            AbstainedInputCount = analysis.AbstainedInputCount,
            IsComplete = analysis.IsComplete,
            Observations = [.. analysis.Observations.Select(MapOscillatorLoopObservationEntry)],
        };

    /// <summary>
    /// A crystal with no measurement keeps a null Measurement, so the disposition, issue code and
    /// detail explain why. Item IDs stay in analyzer order and may repeat, unlike the de-duplicated
    /// quality finding IDs.
    /// </summary>
    private static BoardGateReport.OscillatorLoopObservationEntry MapOscillatorLoopObservationEntry(
        OscillatorLoopObservation observation) => new()
        {
            CrystalId = observation.Crystal.Id,
            CrystalReference = observation.Crystal.Reference,
            Disposition = observation.Disposition,
            Measurement = observation.Measurement is null ? null : MapOscillatorLoopMeasurement(observation.Measurement),
            IssueCode = observation.IssueCode,
            Detail = observation.Detail,
            ItemIds = [.. observation.Items.Select(item => item.Id)],
        };

    /// <summary>
    /// Distances and areas stay in nanometres (square nanometres for area) and are not converted to
    /// millimetres as the quality locations are.
    /// </summary>
    private static BoardGateReport.OscillatorLoopMeasurementEntry MapOscillatorLoopMeasurement(
        OscillatorLoopMeasurement measurement) => new()
        {
            DriverId = measurement.Driver.Id,
            DriverReference = measurement.Driver.Reference,
            CrystalId = measurement.Crystal.Id,
            CrystalReference = measurement.Crystal.Reference,
            Legs = [.. measurement.Legs.Select(MapOscillatorLoopLeg)],
            Metrics = new BoardGateReport.OscillatorLoopMetricsEntry
            {
                FootprintOriginDistanceNm = measurement.Metrics.FootprintOriginDistanceNm,
                OwnerPadDistanceNm = measurement.Metrics.OwnerPadDistanceNm,
                LoopPerimeterNm = measurement.Metrics.LoopPerimeterNm,
                LoopAreaSquareNm = measurement.Metrics.LoopAreaSquareNm,
                RatsnestLengthNm = measurement.Metrics.RatsnestLengthNm,
            },
            ItemIds = [.. measurement.Items.Select(item => item.Id)],
        };

    /// <summary>
    /// Each leg maps its four pads and three routed branches through the helpers below, giving one
    /// pad entry and one branch entry per role.
    /// </summary>
    private static BoardGateReport.OscillatorLoopLegEntry MapOscillatorLoopLeg(
        OscillatorLoopLegObservation leg) => new()
        {
            NetCode = leg.NetCode,
            NetName = leg.NetName,
            DriverPad = MapOscillatorLoopPad(leg.DriverPad),
            CrystalPad = MapOscillatorLoopPad(leg.CrystalPad),
            LoadPad = MapOscillatorLoopPad(leg.LoadPad),
            LoadReturnPad = MapOscillatorLoopPad(leg.LoadReturnPad),
            DriverCrystalDistanceNm = leg.DriverCrystalDistanceNm,
            DriverLoadDistanceNm = leg.DriverLoadDistanceNm,
            CrystalLoadDistanceNm = leg.CrystalLoadDistanceNm,
            NetViaCount = leg.NetViaCount,
            DriverCrystalRoute = MapOscillatorRoutedBranch(leg.DriverCrystalRoute),
            DriverLoadRoute = MapOscillatorRoutedBranch(leg.DriverLoadRoute),
            CrystalLoadRoute = MapOscillatorRoutedBranch(leg.CrystalLoadRoute),
        };

    /// <summary>
    /// Pad positions are copied as raw X/Y values. PhysicalPadIds lists every physical pad behind
    /// the logical pad key.
    /// </summary>
    private static BoardGateReport.OscillatorLoopPadEntry MapOscillatorLoopPad(
        OscillatorLoopPadObservation pad) => new()
        {
            FootprintId = pad.Footprint.Id,
            FootprintReference = pad.Footprint.Reference,
            PadKey = pad.PadKey,
            NetCode = pad.NetCode,
            NetName = pad.NetName,
            PositionXNm = pad.Position.X,
            PositionYNm = pad.Position.Y,
            PhysicalPadIds = [.. pad.PhysicalPads.Select(physicalPad => physicalPad.Id)],
        };

    /// <summary>
    /// Copies one branch's disposition, length, via count and issue fields as they are.
    /// </summary>
    private static BoardGateReport.OscillatorRoutedBranchEntry MapOscillatorRoutedBranch(
        OscillatorRoutedBranchObservation branch) => new()
        {
            Disposition = branch.Disposition,
            LengthNm = branch.LengthNm,
            ViaCount = branch.ViaCount,
            IssueCode = branch.IssueCode,
            Detail = branch.Detail,
        };

    /// <summary>
    /// Returns the board's persisted gate report when present AND its schema, gate fingerprint, payloads and input
    /// hashes still match the board (a stale report is recomputed); otherwise computes, saves, and returns it.
    /// </summary>
    public static async Task<BoardGateReport> GetOrComputeAsync(string boardPath, CancellationToken cancellationToken = default)
    {
        // Returns null when no persisted report is found, which leads straight to recomputation.
        var existing = BoardGateReport.TryLoad(boardPath);
        // The `&&` chain short-circuits, so both file hashes are computed only after the schema,
        // fingerprint and payload checks pass. The schema version must equal the single accepted
        // number.
        if (existing is not null
            && existing.SchemaVersion == 11
            && !string.IsNullOrEmpty(existing.GateFingerprint)
            && string.Equals(existing.GateFingerprint, CurrentGateFingerprint, StringComparison.Ordinal)
            && existing.HasValidQualityRuleCoveragePayload()
            && existing.HasValidQualityFindingsPayload()
            && existing.HasValidOscillatorLoopObservationPayload()
            && existing.HasValidSchematicParityPayload()
            && string.Equals(existing.BoardSha256, KicadCliBoardOracle.ComputeFileSha256(boardPath), StringComparison.Ordinal)
            && string.Equals(existing.SchematicHierarchySha256,
                KicadCliBoardOracle.ComputeSiblingSchematicHierarchySha256(boardPath), StringComparison.Ordinal))
        {
            // The cached report is returned as it was saved, including any routing section and
            // oracle result it already holds.
            return existing;
        }

        // A single message covers every failed check, so the log does not say which condition
        // triggered the recompute.
        s_log.Information("Board gate report missing, stale, malformed, or from a different schema/rule set for {Board}; recomputing.",
            Path.GetFileName(boardPath));

        // No routing outcome is passed, so a report rebuilt here has a null Routing section.
        var report = await ComputeAsync(boardPath, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Saving replaces the stale or missing report, so the next call can reuse it if the inputs
        // are unchanged.
        report.Save();
        return report;
    }

    /// <summary>
    /// Runs the kicad-cli oracle through <see cref="KicadCliBoardOracle.TryRunSerializedCachedAsync"/>. When no summary
    /// is available the section records <c>Ran = false</c>; a timed-out run records <c>Ran = false</c> plus
    /// <c>TimedOut = true</c> with the timeout detail, so a timeout is distinguishable from a missing result on the
    /// persisted report.
    /// </summary>
    private static async Task<BoardGateReport.KicadCliSection> ComputeOracleSectionAsync(string boardPath, CancellationToken cancellationToken)
    {
        // A nullable struct: null means the oracle produced no summary; otherwise `.Value` holds
        // the results.
        KicadCliBoardOracle.DrcSummary? summary;
        try
        {
            // Only TimeoutException is caught below. Cancellation and any other exception
            // propagate out of ComputeAsync, and no report is returned.
            summary = await KicadCliBoardOracle.TryRunSerializedCachedAsync(boardPath, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException timeout)
        {
            // The timeout is logged at error level but does not fail the report; it is recorded in
            // the section instead.
            s_log.Error(timeout, "kicad-cli oracle timed out for {Board}; recording the timeout in the gate report.", Path.GetFileName(boardPath));
            return new BoardGateReport.KicadCliSection
            {
                Ran = false,
                TimedOut = true,
                CliPath = KicadCliBoardOracle.LocateKicadCli(),
                TimeoutDetail = timeout.Message,
            };
        }
        if (summary is null)
        {
            // With no summary, the section holds only `Ran = false`; CliPath is not looked up and
            // TimedOut keeps its default.
            return new BoardGateReport.KicadCliSection { Ran = false };
        }

        // Lists and dictionaries are copied into new collections with ordinal comparers, so the
        // report owns its data and lookups by violation type or reason are case-sensitive.
        return new BoardGateReport.KicadCliSection
        {
            Ran = true,
            CliPath = KicadCliBoardOracle.LocateKicadCli(),
            TotalErrorViolations = summary.Value.TotalErrorViolations,
            ErrorViolationDetails = [.. summary.Value.ErrorViolationDetails],
            WarningCountsByType = new Dictionary<string, int>(summary.Value.WarningCountsByType, StringComparer.Ordinal),
            SchematicParityRan = summary.Value.SchematicParityRan,
            SchematicParityRawCount = summary.Value.SchematicParityRawCount,
            SchematicParityAcceptedCount = summary.Value.SchematicParityAcceptedCount,
            SchematicParityUnexplainedCount = summary.Value.SchematicParityUnexplainedCount,
            SchematicParityAcceptedCountsByReason = new Dictionary<string, int>(
                summary.Value.SchematicParityAcceptedCountsByReason, StringComparer.Ordinal),
            SchematicParityAcceptedDetails = [.. summary.Value.SchematicParityAcceptedDetails],
            SchematicParityUnexplainedDetails = [.. summary.Value.SchematicParityUnexplainedDetails],
        };
    }
}

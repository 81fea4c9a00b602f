/*
 * Stores the gate evidence for one board as indented JSON in a file beside the board, and reads it
 * back. A report is built in memory, filled section by section, and written with Save, which needs
 * BoardPath to be set because the target file is derived from it. TryLoad turns a missing,
 * unreadable or malformed file into null instead of an exception. The HasValid… predicates each
 * check that the counts inside one section agree with its lists. They do not look at the schema
 * version, the hashes or the fingerprint. The nested section classes are mutable shapes whose
 * collection defaults keep a new report free of null lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The persisted gate evidence of one board: our DRC, the connectivity census, the board quality
/// score with its findings and rule coverage, the oscillator loop observation, the optional routing
/// outcome, the kicad-cli oracle (with schematic parity), the spec censuses and the advisory render
/// review. It is stored beside the board as <c>&lt;board&gt;.gate-report.json</c>; the input hashes and
/// the gate fingerprint tell whether a stored report still describes the board on disk.
/// </summary>
public sealed class BoardGateReport
{
    /// <summary>The schema this class writes; a stored report of another schema is recomputed.</summary>
    public const int CurrentSchemaVersion = 11;

    /// <summary>
    /// One options instance serves both loading and saving, so what Save writes is what TryLoad
    /// expects. The enum converter writes enum values such as InterfaceRequirementKind by name
    /// rather than by number, and reads names back.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A stored file that omits this field keeps the initializer's value after deserialization, so
    /// it reads as the current schema.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// Save and GetReportPath derive the report file from this path. If it is left empty, Save
    /// throws an ArgumentException before anything is written.
    /// </summary>
    public string BoardPath { get; set; } = string.Empty;
    public string BoardSha256 { get; set; } = string.Empty;
    public string SchematicHierarchySha256 { get; set; } = string.Empty;
    public string GateFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// This stays at DateTime.MinValue unless the producer sets it; nothing in this class stamps
    /// it.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
    public OurDrcSection OurDrc { get; set; } = new();
    public ConnectivitySection Connectivity { get; set; } = new();
    public QualitySection Quality { get; set; } = new();
    /// <summary>
    /// The nullable sections below are written as JSON null when absent.
    /// HasValidOscillatorLoopObservationPayload returns false when this one is null.
    /// </summary>
    public OscillatorLoopObservationSection? OscillatorLoopObservation { get; set; }
    public RoutingSection? Routing { get; set; }
    public KicadCliSection KicadCli { get; set; } = new();
    public SpecFidelitySection? SpecFidelity { get; set; }
    public InterfaceCoverageSection? InterfaceCoverage { get; set; }
    public ElectricalTopologySection? ElectricalTopology { get; set; }
    public RenderReviewSection? RenderReview { get; set; }

    /// <summary>The report file beside a board: <c>x.kicad_pcb</c> gives <c>x.gate-report.json</c>.</summary>
    public static string GetReportPath(string boardPath)
    {
        // Null throws ArgumentNullException; empty or whitespace throws ArgumentException. TryLoad
        // screens these cases out first.
        ArgumentException.ThrowIfNullOrWhiteSpace(boardPath);
        // GetFullPath resolves a relative path against the current directory. ChangeExtension
        // replaces only the last extension, so "boards/x.v2.kicad_pcb" becomes
        // "<cwd>/boards/x.v2.gate-report.json", and a name with no extension just gains the
        // suffix.
        return Path.ChangeExtension(Path.GetFullPath(boardPath), ".gate-report.json");
    }

    /// <summary>The stored report of a board, or null when none is stored or it cannot be read.</summary>
    public static BoardGateReport? TryLoad(string boardPath)
    {
        // A blank path means "no report" here instead of the exception GetReportPath would throw.
        if (string.IsNullOrWhiteSpace(boardPath))
        {
            return null;
        }

        string path = GetReportPath(boardPath);
        // File.Exists also reports false when the path cannot be checked, so that case returns
        // null too.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Property names must match case-sensitively and unknown properties are ignored. A
            // file holding the JSON literal null also yields null.
            return JsonSerializer.Deserialize<BoardGateReport>(File.ReadAllText(path), s_json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these four exception types are absorbed; any other exception from reading or
            // deserializing reaches the caller.
            return null;
        }
    }

    /// <summary>Writes the report beside its board (through a temporary file, so a reader never sees half a report).</summary>
    public void Save()
    {
        // The path comes from BoardPath, not from wherever the report was loaded, so changing
        // BoardPath moves where the report is written.
        string path = GetReportPath(BoardPath);
        // The temporary file sits in the same directory, for example "x.gate-report.json.tmp", so
        // the final step is a rename rather than a copy.
        string temp = path + ".tmp";
        // If serializing or writing fails, the exception propagates before the move and the
        // existing report keeps its old content.
        File.WriteAllText(temp, JsonSerializer.Serialize(this, s_json));
        // With overwrite enabled, the new report replaces any earlier one in a single rename.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Every coverage row names its rule, measures no more inputs than it had, and lists its exclusions.</summary>
    public bool HasValidQualityRuleCoveragePayload()
        => Quality?.RuleCoverage is { } coverage
           && coverage.All(entry => entry is not null
               && !string.IsNullOrEmpty(entry.RuleId)
               && entry.EligibleInputCount >= 0
               && entry.MeasuredInputCount >= 0
               && entry.MeasuredInputCount <= entry.EligibleInputCount
               && entry.Exclusions is not null
               && entry.Exclusions.All(exclusion => exclusion is not null && exclusion.ItemIds is not null));

    /// <summary>Every finding names its rule and carries one of the known score dispositions, consistent with its exclusion.</summary>
    public bool HasValidQualityFindingsPayload()
        => Quality?.AllFindings is { } findings
           && findings.All(finding => finding is not null
               && !string.IsNullOrEmpty(finding.RuleId)
               && finding.ItemIds is not null
               && finding.AffectsDeterministicScore == !finding.IsExcluded
               && (finding.IsExcluded
                   ? finding.ScoreDisposition is "profile-score-exempt" or "excluded-from-static-score"
                   : finding.ScoreDisposition == "scored"))
           && findings.Count(finding => finding.IsExcluded) == Quality.AdvisoryCount;

    /// <summary>The oscillator section is present and its counts add up to its observations.</summary>
    public bool HasValidOscillatorLoopObservationPayload()
        => OscillatorLoopObservation is { } section
           && !string.IsNullOrEmpty(section.AnalyzerId)
           && section.Observations is not null
           && section.Observations.Count == section.EligibleInputCount
           && section.MeasuredInputCount + section.AbstainedInputCount == section.EligibleInputCount
           && section.IsComplete == (section.AbstainedInputCount == 0)
           && section.Observations.All(observation => observation is not null && observation.ItemIds is not null
               && (observation.Measurement is null || observation.Measurement.Legs is not null));

    /// <summary>A parity run's raw count splits into accepted and unexplained, each with its details.</summary>
    public bool HasValidSchematicParityPayload()
    {
        // KicadCli can be null after loading a file that stores it as null, and the payload then
        // counts as invalid.
        if (KicadCli is not { } cli)
        {
            return false;
        }

        // When no parity run happened, raw and unexplained counts must both be zero. Accepted
        // counts and the detail lists are not checked in this case.
        if (!cli.SchematicParityRan)
        {
            return cli.SchematicParityRawCount == 0 && cli.SchematicParityUnexplainedCount == 0;
        }

        // For example, raw 5 must equal accepted 3 plus unexplained 2. The reasons {"a":2,"b":1}
        // must sum to 3, the accepted details must hold 3 entries and the unexplained details 2.
        return cli.SchematicParityAcceptedCountsByReason is not null
               && cli.SchematicParityAcceptedDetails is not null
               && cli.SchematicParityUnexplainedDetails is not null
               && cli.SchematicParityRawCount == cli.SchematicParityAcceptedCount + cli.SchematicParityUnexplainedCount
               && cli.SchematicParityAcceptedCountsByReason.Values.Sum() == cli.SchematicParityAcceptedCount
               && cli.SchematicParityAcceptedDetails.Count == cli.SchematicParityAcceptedCount
               && cli.SchematicParityUnexplainedDetails.Count == cli.SchematicParityUnexplainedCount;
    }

    public sealed class OurDrcSection
    {
        public int ErrorCount { get; set; }
        /// <summary>
        /// Counts per rule name. The keys are compared ordinally, so names that differ only in case
        /// are separate entries.
        /// </summary>
        public Dictionary<string, int> ErrorsByRule { get; set; } = new(StringComparer.Ordinal);
    }

    public sealed class ConnectivitySection
    {
        public int UnconnectedCount { get; set; }
        public List<string> UnclosedConnections { get; set; } = [];
    }

    public sealed class QualitySection
    {
        /// <summary>
        /// Unlike RuleCoverage and AllFindings, nothing in this class validates this score.
        /// </summary>
        public double Overall { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public string Profile { get; set; } = string.Empty;
        /// <summary>
        /// HasValidQualityFindingsPayload requires this to equal the number of findings with
        /// IsExcluded set. For example, 4 findings with 1 excluded need AdvisoryCount 1.
        /// </summary>
        public int AdvisoryCount { get; set; }
        public List<QualityFindingEntry> AllFindings { get; set; } = [];
        public List<QualityRuleCoverageEntry> RuleCoverage { get; set; } = [];
    }

    public sealed class QualityFindingEntry
    {
        public string ViolationId { get; set; } = string.Empty;
        public string RuleId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Confidence { get; set; } = string.Empty;
        public double LocationMmX { get; set; }
        public double LocationMmY { get; set; }
        public List<Guid> ItemIds { get; set; } = [];
        public double RawPenalty { get; set; }
        public int Occurrences { get; set; }
        /// <summary>
        /// Excluded findings must have AffectsDeterministicScore false and a ScoreDisposition of
        /// "profile-score-exempt" or "excluded-from-static-score". Included findings must have it
        /// true and "scored".
        /// </summary>
        public bool IsExcluded { get; set; }
        public bool AffectsDeterministicScore { get; set; }
        public string ScoreDisposition { get; set; } = string.Empty;
        public string AuthorityDisposition { get; set; } = string.Empty;
    }

    public sealed class QualityRuleCoverageEntry
    {
        public string RuleId { get; set; } = string.Empty;
        /// <summary>
        /// Both counts must be non-negative, and the measured count may not exceed the eligible
        /// count. For example, 5 eligible with 5 measured is valid, but 6 measured is not.
        /// </summary>
        public int EligibleInputCount { get; set; }
        public int MeasuredInputCount { get; set; }
        /// <summary>
        /// Each exclusion must be non-null and carry a non-null ItemIds list.
        /// </summary>
        public List<QualityCoverageExclusionEntry> Exclusions { get; set; } = [];
    }

    public sealed class QualityCoverageExclusionEntry
    {
        public string Scope { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public List<Guid> ItemIds { get; set; } = [];
    }

    public sealed class OscillatorLoopObservationSection
    {
        /// <summary>
        /// AnalyzerId must be non-empty for the section to pass validation.
        /// </summary>
        public string AnalyzerId { get; set; } = string.Empty;
        public int AnalyzerVersion { get; set; }
        /// <summary>
        /// The counts must satisfy Observations.Count == Eligible == Measured + Abstained, and
        /// IsComplete must be true exactly when Abstained is zero. For example, 3 crystals with 2
        /// measured and 1 abstained must set IsComplete to false.
        /// </summary>
        public int EligibleInputCount { get; set; }
        public int MeasuredInputCount { get; set; }
        public int AbstainedInputCount { get; set; }
        public bool IsComplete { get; set; }
        public List<OscillatorLoopObservationEntry> Observations { get; set; } = [];
    }

    public sealed class OscillatorLoopObservationEntry
    {
        public Guid CrystalId { get; set; }
        public string CrystalReference { get; set; } = string.Empty;
        public string Disposition { get; set; } = string.Empty;
        /// <summary>
        /// Null is allowed here. When a measurement is present, its Legs list must be non-null for
        /// the oscillator payload to be valid.
        /// </summary>
        public OscillatorLoopMeasurementEntry? Measurement { get; set; }
        public string? IssueCode { get; set; }
        public string? Detail { get; set; }
        public List<Guid> ItemIds { get; set; } = [];
    }

    public sealed class OscillatorLoopMeasurementEntry
    {
        public Guid DriverId { get; set; }
        public string DriverReference { get; set; } = string.Empty;
        public Guid CrystalId { get; set; }
        public string CrystalReference { get; set; } = string.Empty;
        public List<OscillatorLoopLegEntry> Legs { get; set; } = [];
        public OscillatorLoopMetricsEntry Metrics { get; set; } = new();
        public List<Guid> ItemIds { get; set; } = [];
    }

    public sealed class OscillatorLoopMetricsEntry
    {
        public long FootprintOriginDistanceNm { get; set; }
        public long OwnerPadDistanceNm { get; set; }
        /// <summary>
        /// Perimeter and area are stored apart from the per-leg distances, and the area is the only
        /// non-integer metric.
        /// </summary>
        public long LoopPerimeterNm { get; set; }
        public double LoopAreaSquareNm { get; set; }
        public long RatsnestLengthNm { get; set; }
    }

    public sealed class OscillatorLoopLegEntry
    {
        public int NetCode { get; set; }
        public string NetName { get; set; } = string.Empty;
        public OscillatorLoopPadEntry DriverPad { get; set; } = new();
        public OscillatorLoopPadEntry CrystalPad { get; set; } = new();
        public OscillatorLoopPadEntry LoadPad { get; set; } = new();
        public OscillatorLoopPadEntry LoadReturnPad { get; set; } = new();
        public long DriverCrystalDistanceNm { get; set; }
        public long DriverLoadDistanceNm { get; set; }
        public long CrystalLoadDistanceNm { get; set; }
        public int NetViaCount { get; set; }
        /// <summary>
        /// The three branch records below are always present, and each one's Disposition string
        /// describes its outcome.
        /// </summary>
        public OscillatorRoutedBranchEntry DriverCrystalRoute { get; set; } = new();
        public OscillatorRoutedBranchEntry DriverLoadRoute { get; set; } = new();
        public OscillatorRoutedBranchEntry CrystalLoadRoute { get; set; } = new();
    }

    public sealed class OscillatorLoopPadEntry
    {
        public Guid FootprintId { get; set; }
        public string FootprintReference { get; set; } = string.Empty;
        public string PadKey { get; set; } = string.Empty;
        public int NetCode { get; set; }
        public string NetName { get; set; } = string.Empty;
        public long PositionXNm { get; set; }
        public long PositionYNm { get; set; }
        public List<Guid> PhysicalPadIds { get; set; } = [];
    }

    public sealed class OscillatorRoutedBranchEntry
    {
        public string Disposition { get; set; } = string.Empty;
        /// <summary>
        /// Length and via count are nullable, so an unmeasured branch can leave them out rather
        /// than report zero.
        /// </summary>
        public long? LengthNm { get; set; }
        public int? ViaCount { get; set; }
        public string? IssueCode { get; set; }
        public string? Detail { get; set; }
    }

    public sealed class RoutingSection
    {
        public int UnconnectedBefore { get; set; }
        public int UnconnectedAfter { get; set; }
        public bool EscalationRan { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    public sealed class KicadCliSection
    {
        /// <summary>
        /// Ran and TimedOut are stored independently; no code here relates them or checks the error
        /// and warning totals.
        /// </summary>
        public bool Ran { get; set; }
        public bool TimedOut { get; set; }
        public string? CliPath { get; set; }
        public string? TimeoutDetail { get; set; }
        public int TotalErrorViolations { get; set; }
        public List<string> ErrorViolationDetails { get; set; } = [];
        public Dictionary<string, int> WarningCountsByType { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The parity fields below are checked only by HasValidSchematicParityPayload, which reads
        /// SchematicParityRan first.
        /// </summary>
        public bool SchematicParityRan { get; set; }
        public int SchematicParityRawCount { get; set; }
        public int SchematicParityAcceptedCount { get; set; }
        public int SchematicParityUnexplainedCount { get; set; }
        /// <summary>
        /// Accepted counts keyed by reason; the values must add up to SchematicParityAcceptedCount
        /// when parity ran.
        /// </summary>
        public Dictionary<string, int> SchematicParityAcceptedCountsByReason { get; set; } = new(StringComparer.Ordinal);
        public List<string> SchematicParityAcceptedDetails { get; set; } = [];
        public List<string> SchematicParityUnexplainedDetails { get; set; } = [];
    }

    public sealed class SpecFidelitySection
    {
        public List<SpecCenterpieceEntry> Centerpieces { get; set; } = [];
        /// <summary>
        /// This count is stored separately and is not compared against the Centerpieces entries in
        /// this class.
        /// </summary>
        public int MissingCount { get; set; }
    }

    public sealed class SpecCenterpieceEntry
    {
        public string PartNumber { get; set; } = string.Empty;
        public bool Present { get; set; }
        public string? MatchedByReference { get; set; }
    }

    public sealed class InterfaceCoverageSection
    {
        public List<InterfaceCoverageEntry> Rows { get; set; } = [];
        public List<string> Notes { get; set; } = [];
        public int MissingConnectorCount { get; set; }
        public int MissingEsdCount { get; set; }
    }

    public sealed class InterfaceCoverageEntry
    {
        public string Phrase { get; set; } = string.Empty;
        /// <summary>
        /// Thanks to the shared converter, this is written as the enum member's name.
        /// </summary>
        public InterfaceRequirementKind Kind { get; set; }
        /// <summary>
        /// A null count means no number was required, which keeps it apart from an explicit zero.
        /// </summary>
        public int? RequiredCount { get; set; }
        public int MatchedCount { get; set; }
        public int Missing { get; set; }
        public int? RequiredPinCount { get; set; }
        public bool DualColorRequired { get; set; }
        public bool DualColorSatisfied { get; set; }
    }

    public sealed class ElectricalTopologySection
    {
        public int LedRequirementNetCount { get; set; }
        public int UndrivenLedNetCount { get; set; }
        public List<string> UndrivenLedFindings { get; set; } = [];
        public int PortCount { get; set; }
        public int RailProtectedPortCount { get; set; }
        public List<string> UnprotectedRailPortFindings { get; set; } = [];
        public List<RequiredNetworkEntry> RequiredNetworks { get; set; } = [];
        /// <summary>
        /// These totals sit beside their lists and findings and are not cross-checked by any
        /// predicate here.
        /// </summary>
        public int RequiredNetworkCount { get; set; }
        public int MissingRequiredNetworkCount { get; set; }
        public int SingleEndpointInterfaceNetCount { get; set; }
        public List<string> SingleEndpointInterfaceNetFindings { get; set; } = [];
    }

    public sealed class RequiredNetworkEntry
    {
        public string ClassName { get; set; } = string.Empty;
        public bool Present { get; set; }
        public string? MatchedByReference { get; set; }
    }

    public sealed class RenderReviewSection
    {
        public DateTime ReviewedAtUtc { get; set; }
        public string ModelId { get; set; } = string.Empty;
        public string RubricVersion { get; set; } = string.Empty;
        public List<string> Views { get; set; } = [];
        /// <summary>
        /// TryGetPromotedOverall requires at least 2 runs before it will release OverallMedian.
        /// </summary>
        public int RunCount { get; set; }
        public double OverallMedian { get; set; }
        /// <summary>
        /// The scores are keyed by dimension name and compared ordinally; an empty map blocks
        /// promotion of the overall score.
        /// </summary>
        public Dictionary<string, double> DimensionScores { get; set; } = new(StringComparer.Ordinal);
        public List<RenderReviewFinding> Findings { get; set; } = [];

        /// <summary>
        /// The overall median is promoted only from a full median-of-2 review with scored
        /// dimensions and a finite value.
        /// </summary>
        public bool TryGetPromotedOverall(out double overall)
        {
            // The out value is set even when the method returns false, so callers must check the
            // result before using it.
            overall = OverallMedian;
            // For example, RunCount 1 gives false; RunCount 2 with one dimension and a median of
            // 7.5 gives true; a median of NaN or infinity gives false.
            return RunCount >= 2 && DimensionScores.Count > 0 && double.IsFinite(OverallMedian);
        }
    }

    public sealed class RenderReviewFinding
    {
        public string Dimension { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string View { get; set; } = string.Empty;
        public string RefDes { get; set; } = string.Empty;
        public string Net { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Issue { get; set; } = string.Empty;
        public string SuggestedRepair { get; set; } = string.Empty;
    }
}

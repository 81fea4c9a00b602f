using System.Collections.Immutable;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// What a readability probe proved, by hash: the policy, the scene, the raw report and the
/// evaluation, whether the evidence covers the scene, and whether a positive margin was asked.
/// </summary>
internal sealed record SchematicReadabilityCandidateEvidence(
    string PolicyIdentitySha256,
    string? SceneSha256,
    string? MetricReportSha256,
    string EvaluationSha256,
    SchematicReadabilityOpenCalibrationDisposition Disposition,
    bool PositiveMarginCalibrated);

/// <summary>
/// One full-scene probe: the built scene, the open-calibration evaluation of it, and the three
/// text clearance rules the deconfliction passes read.
/// </summary>
internal sealed record SchematicReadabilityCandidateProbeResult(
    SchematicReadabilitySceneBuildResult Build,
    SchematicReadabilityOpenCalibrationEvaluation Evaluation,
    SchematicReadabilityRuleDefinition WireRuleDefinition,
    SchematicReadabilityOpenCalibrationRuleResult TextWireRule,
    SchematicReadabilityOpenCalibrationRuleResult TextTextRule,
    SchematicReadabilityOpenCalibrationRuleResult TextBodyRule)
{
    /// <summary>The scene built completely and every rule compared every one of its rows.</summary>
    internal bool IsComplete => Build.IsComplete
        && Evaluation.Rules.All(rule => rule.Status == SchematicReadabilityOpenCalibrationStatus.Complete);

    internal SchematicReadabilityCandidateEvidence Evidence => new(
        Evaluation.PolicyIdentitySha256,
        Evaluation.SceneSha256,
        Evaluation.MetricReportSha256,
        Evaluation.EvaluationSha256,
        Evaluation.Disposition,
        Evaluation.PositiveMarginCalibrated);
}

/// <summary>One rule's count of occurrences, failures and exempt (blocking) rows.</summary>
internal sealed record SchematicReadabilityRuleCensus(
    string RuleId,
    SchematicReadabilityOpenCalibrationDisposition Disposition,
    SchematicReadabilityOpenCalibrationStatus Status,
    int OccurrenceCount,
    int FailureCount,
    int ExemptCount);

/// <summary>
/// A Reference/Value pair (or a single field) moved together onto one candidate pose: the owner,
/// the candidate's kind and canonical name, whether it cleared a hard overlap, and the candidates
/// tried.
/// </summary>
internal sealed record SchematicFieldPairRepair(
    SchematicReadabilityObjectKey Owner,
    string CandidateKind,
    string CandidateCanonical,
    bool RepairedHardOverlap,
    int EvaluatedCandidateCount);

/// <summary>The field-pair pass's evidence before and after, its repairs and its cost.</summary>
internal sealed record SchematicFieldPairDeconflictionResult(
    SchematicReadabilityCandidateEvidence BaselineEvidence,
    SchematicReadabilityCandidateEvidence FinalEvidence,
    ImmutableArray<SchematicFieldPairRepair> Repairs,
    int EvaluatedCandidateCount,
    int FullSceneProbeCount);

/// <summary>
/// A label or text moved by text deconfliction: the subject, the candidate taken, its smallest
/// signed clearance as measured (when measured), and the candidates tried.
/// </summary>
internal sealed record SchematicTextDeconflictionRepair(
    SchematicReadabilityObjectKey Subject,
    string CandidateKind,
    string CandidateCanonical,
    long? RawMinimumSignedClearanceIu,
    int EvaluatedCandidateCount);

/// <summary>One bounded text deconfliction of a sheet: its outcome, evidence, repairs and cost.</summary>
internal sealed record SchematicTextDeconflictionResult(
    SchematicTextDeconflictionOutcome Outcome,
    SchematicReadabilityCandidateEvidence BaselineEvidence,
    SchematicReadabilityCandidateEvidence FinalEvidence,
    ImmutableArray<SchematicTextDeconflictionRepair> Repairs,
    ImmutableArray<SchematicFieldPairRepair> FieldPairRepairs,
    int EvaluatedCandidateCount,
    int FullSceneProbeCount);

/// <summary>
/// One physical screen of a hierarchy text finalization: its UUID and occurrence paths, the hash
/// of its serialized payload before and after, and the bounded repair run on it, if any.
/// </summary>
internal sealed record SchematicHierarchyTextTargetResult(
    Guid SchematicUuid,
    ImmutableArray<string> OccurrencePaths,
    string BeforePayloadSha256,
    string AfterPayloadSha256,
    SchematicTextDeconflictionResult? BoundedRepair)
{
    internal SchematicTextDeconflictionOutcome Outcome =>
        string.Equals(BeforePayloadSha256, AfterPayloadSha256, StringComparison.Ordinal)
            ? SchematicTextDeconflictionOutcome.CleanUnchanged
            : SchematicTextDeconflictionOutcome.Repaired;
}

/// <summary>
/// What text deconfliction may change on a sheet, captured before it runs so a failed pass can put
/// it all back: the items of every list it adds to or removes from (symbols, wires, labels, texts,
/// junctions, no-connects), each symbol's fields, each label's and text's pose, each wire's ends,
/// and the number of warnings.
/// </summary>
internal sealed class SchematicTextDeconflictionTransactionSnapshot
{
    private readonly List<SchSymbol> _symbols;
    private readonly List<SchWire> _wires;
    private readonly List<SchLabel> _labels;
    private readonly List<SchGlobalLabel> _globalLabels;
    private readonly List<SchHierarchicalLabel> _hierarchicalLabels;
    private readonly List<SchText> _texts;
    private readonly List<SchJunction> _junctions;
    private readonly List<SchNoConnect> _noConnects;
    private readonly Dictionary<SchSymbol, List<SchField>> _fields;
    private readonly Dictionary<SchLabelBase, (Vector2L Position, double Orientation, TextJustifyH H, TextJustifyV V)> _labelPoses;
    private readonly Dictionary<SchText, (Vector2L Position, double Orientation, TextJustifyH H)> _textPoses;
    private readonly Dictionary<SchWire, (Vector2L Start, Vector2L End)> _wireEnds;
    private readonly int _warningCount;

    private SchematicTextDeconflictionTransactionSnapshot(Schematic schematic, List<string> warnings)
    {
        _symbols = [.. schematic.Symbols];
        _wires = [.. schematic.Wires];
        _labels = [.. schematic.Labels];
        _globalLabels = [.. schematic.GlobalLabels];
        _hierarchicalLabels = [.. schematic.HierarchicalLabels];
        _texts = [.. schematic.Texts];
        _junctions = [.. schematic.Junctions];
        _noConnects = [.. schematic.NoConnects];
        _fields = schematic.Symbols.ToDictionary(
            symbol => symbol, symbol => symbol.Fields.Select(field => field.Clone()).ToList(),
            ReferenceEqualityComparer<SchSymbol>());
        _labelPoses = schematic.Labels.Cast<SchLabelBase>().Concat(schematic.GlobalLabels)
            .Concat(schematic.HierarchicalLabels)
            .ToDictionary(label => label, label => (label.Position, label.Orientation, label.JustifyH, label.JustifyV),
                ReferenceEqualityComparer<SchLabelBase>());
        _textPoses = schematic.Texts.ToDictionary(text => text, text => (text.Position, text.Orientation, text.JustifyH),
            ReferenceEqualityComparer<SchText>());
        _wireEnds = schematic.Wires.ToDictionary(wire => wire, wire => (wire.Start, wire.End),
            ReferenceEqualityComparer<SchWire>());
        _warningCount = warnings.Count;
    }

    internal static SchematicTextDeconflictionTransactionSnapshot Capture(Schematic schematic, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        return new(schematic, warnings);
    }

    /// <summary>Puts the captured items, fields, poses and warnings back on <paramref name="schematic"/>.</summary>
    internal void Restore(Schematic schematic, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(warnings);
        Reset(schematic.Symbols, _symbols);
        Reset(schematic.Wires, _wires);
        Reset(schematic.Labels, _labels);
        Reset(schematic.GlobalLabels, _globalLabels);
        Reset(schematic.HierarchicalLabels, _hierarchicalLabels);
        Reset(schematic.Texts, _texts);
        Reset(schematic.Junctions, _junctions);
        Reset(schematic.NoConnects, _noConnects);
        foreach (var (symbol, fields) in _fields)
            symbol.Fields = fields.Select(field => field.Clone()).ToList();
        foreach (var (label, pose) in _labelPoses)
        {
            label.Position = pose.Position;
            label.Orientation = pose.Orientation;
            label.JustifyH = pose.H;
            label.JustifyV = pose.V;
        }
        foreach (var (text, pose) in _textPoses)
        {
            text.Position = pose.Position;
            text.Orientation = pose.Orientation;
            text.JustifyH = pose.H;
        }
        foreach (var (wire, ends) in _wireEnds)
        {
            wire.Start = ends.Start;
            wire.End = ends.End;
        }
        if (warnings.Count > _warningCount)
            warnings.RemoveRange(_warningCount, warnings.Count - _warningCount);
    }

    private static IEqualityComparer<T> ReferenceEqualityComparer<T>() where T : class
        => System.Collections.Generic.ReferenceEqualityComparer.Instance;

    private static void Reset<T>(List<T> list, List<T> captured)
    {
        list.Clear();
        list.AddRange(captured);
    }
}

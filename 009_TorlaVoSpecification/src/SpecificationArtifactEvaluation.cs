using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A screen-level assessment of one saved CAD artifact of an execution against the frozen
/// specification it was planned from (or an explicit reference): specification checks, static
/// quality, requirement rows and measured criteria, with the evaluator builds that produced it.
/// </summary>
public sealed record SpecificationArtifactEvaluation(
    string Schema,
    SpecificationExecutionIdentity Execution,
    SpecificationRunPlanIdentity Plan,
    SpecificationBaselineIdentity Baseline,
    DesignRevisionHash SourceRevision,
    string Path,
    string BlobId,
    ArtifactHash ContentHash,
    string EvaluatorVersion,
    string QualityEngineVersion,
    IReadOnlyList<SpecificationArtifactCheck> Checks,
    SpecificationArtifactQuality Quality,
    IReadOnlyList<SpecificationArtifactCheck> Requirements,
    IReadOnlyList<string> Limits,
    IReadOnlyList<SpecificationMeasuredRequirement>? Measurements,
    SpecificationEvaluationGenerationSource? GenerationSource)
{
    private static readonly string[] Schemas =
    [
        "torlavo.specification.artifact-evaluation.v1",
        "torlavo.specification.artifact-evaluation.v2",
        "torlavo.specification.artifact-evaluation.v3"
    ];

    /// <summary>Reads canonical evaluation bytes and checks the schema and that every part is present.</summary>
    public static SpecificationArtifactEvaluation Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var value = CanonicalDesignJson.Deserialize<SpecificationArtifactEvaluation>(new UTF8Encoding(false, true).GetString(bytes));
        if (!Schemas.Contains(value.Schema) || value.Execution is null || value.Plan is null || value.Baseline is null ||
            string.IsNullOrEmpty(value.Path) || string.IsNullOrEmpty(value.BlobId) || value.Checks is null || value.Quality is null ||
            value.Requirements is null || value.Limits is null ||
            value.Schema == Schemas[0] && value.Measurements is not null || value.Schema == Schemas[1] && value.Measurements is null ||
            value.Schema == Schemas[2] != (value.GenerationSource is not null) ||
            !CanonicalDesignJson.SerializeToUtf8Bytes(value).AsSpan().SequenceEqual(bytes))
            throw new InvalidDataException("The artifact evaluation is invalid or not canonical.");
        return value;
    }

    /// <summary>The canonical bytes of this evaluation; Parse of them gives an equal evaluation.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}

/// <summary>The static quality score of the artifact, or why none was computed.</summary>
public sealed record SpecificationArtifactQuality(
    double? Overall,
    int ErrorCount,
    int WarningCount,
    int ViolationCount,
    IReadOnlyDictionary<string, double> Subscores,
    IReadOnlyList<string> CappedRuleIds,
    IReadOnlyList<SpecificationQualityFinding> Findings)
{
    /// <summary>Why the artifact was not scored; null when it was.</summary>
    public string? UnscoredReason { get; init; }

    /// <summary>A quality record with no score, for an artifact with nothing to assess.</summary>
    public static SpecificationArtifactQuality Unscored(string reason) =>
        new(null, 0, 0, 0, new Dictionary<string, double>(), [], []) { UnscoredReason = reason };
}

/// <summary>One quality finding at its location in millimetres.</summary>
public sealed record SpecificationQualityFinding(
    string RuleId,
    string Severity,
    string Category,
    string Confidence,
    string Description,
    decimal X,
    decimal Y);

/// <summary>
/// A requirement criterion measured from the CAD artifact: the metric, the accepted range in the
/// requirement's unit, the measured value and the resulting status.
/// </summary>
public sealed record SpecificationMeasuredRequirement(
    StableDesignId Requirement,
    string Metric,
    string Rationale,
    ArtifactRef RequirementSource,
    ArtifactRef CheckSource,
    string Unit,
    decimal? Minimum,
    decimal? Maximum,
    decimal? Value,
    string Status,
    string Scope)
{
    /// <summary>"Matches" when the value lies within the inclusive range, otherwise "Differs".</summary>
    public static string Compare(decimal value, decimal minimum, decimal maximum) =>
        value >= minimum && value <= maximum ? "Matches" : "Differs";

    [JsonIgnore]
    public string Label => SpecificationCadMeasurement.Metrics.GetValueOrDefault(Metric) ?? Metric;

    [JsonIgnore]
    public string Expected => (Minimum, Maximum) switch
    {
        ({ } low, { } high) when low == high => $"{Number(low)} {Unit}",
        ({ } low, { } high) => $"{Number(low)} to {Number(high)} {Unit}",
        ({ } low, null) => $"at least {Number(low)} {Unit}",
        (null, { } high) => $"at most {Number(high)} {Unit}",
        _ => "No limit recorded"
    };

    [JsonIgnore]
    public string Actual => Value is { } value ? $"Measured {Number(value)} {Unit}" : "Not measured";

    private static string Number(decimal value) => value.ToString("G29", CultureInfo.InvariantCulture);
}

/// <summary>The baseline a candidate was generated from, when it is evaluated against another reference.</summary>
public sealed record SpecificationEvaluationGenerationSource(SpecificationBaselineIdentity Baseline, DesignRevisionHash Revision);

/*
 * Records that fix the policy for, and carry the results of, judging three kinds of detached
 * fabrication output: a drill program, the population outputs and the fabrication-notes drawing.
 * Each kind has a profile, a check record, an issue record and a result that holds its checks and
 * issues in lists. All three results fold their checks into one outcome by the same rule, in which
 * a mismatch on any check outranks everything else. DetachedFabricationPopulationV1 fixes the
 * population profile's identifier, its version, the payload file names and the order of its
 * checks.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// The frozen policy a detached drill program is judged under: the file-name prefix, whether the
/// drill/place origin is used, the numeric format and the file-role policy.
/// </summary>
internal sealed record DetachedFabricationDrillProgramProfile(
    string ProfileId,
    int ProfileVersion,
    string FilenamePrefix,
    bool UseDrillPlaceFileOrigin,
    DetachedFabricationDrillNumericFormat NumericFormat,
    DetachedFabricationDrillFilePolicy FilePolicy);

/// <summary>
/// The outcome of one named check of a drill program. EvidenceHash is nullable, so a check can be
/// recorded without a hash of the bytes it looked at.
/// </summary>
internal sealed record DetachedFabricationDrillProgramCheck(
    string CheckId,
    DetachedFabricationDrillProgramCheckOutcome Outcome,
    ArtifactHash? EvidenceHash,
    string Diagnostic);

/// <summary>
/// A problem found while judging a drill program, with an optional subject and a diagnostic text.
/// </summary>
internal sealed record DetachedFabricationDrillProgramIssue(
    DetachedFabricationDrillProgramIssueCode Code,
    string? Subject,
    string Diagnostic);

internal sealed record DetachedFabricationDrillProgramEvaluationResult(
    IReadOnlyList<DetachedFabricationDrillProgramCheck> Checks,
    IReadOnlyList<DetachedFabricationDrillProgramIssue> Issues)
{
    /// <summary>
    /// Mismatch is tested first, so one mismatching check decides the result whatever the other
    /// checks say. Otherwise every check must be Matched, and any other outcome leaves the result
    /// Indeterminate. For example, Matched and Indeterminate give Indeterminate, while Matched,
    /// Mismatch and Indeterminate give Mismatch. With an empty Checks list, Any is false and All is
    /// true, so the result is Matched.
    /// </summary>
    internal DetachedFabricationDrillProgramEvaluationOutcome Outcome => Checks.Any(check => check.Outcome == DetachedFabricationDrillProgramCheckOutcome.Mismatch)
        ? DetachedFabricationDrillProgramEvaluationOutcome.Mismatch
        : Checks.All(check => check.Outcome == DetachedFabricationDrillProgramCheckOutcome.Matched)
            ? DetachedFabricationDrillProgramEvaluationOutcome.Matched
            : DetachedFabricationDrillProgramEvaluationOutcome.Indeterminate;
}

/// <summary>
/// The frozen policy a detached population (BOM, PnP, Gerber X3 placement, assembly drawings) is
/// judged under.
/// </summary>
internal sealed record DetachedFabricationPopulationProfile(
    string ProfileId,
    int ProfileVersion,
    string FilenamePrefix,
    AssemblyExportFixturePolicy AssemblyPolicy,
    GerberCoordinateFormat GerberCoordinateFormat,
    bool MirroredPlot,
    DnpIndicationMode DnpIndication);

/// <summary>
/// The population counterpart of the drill check: a check id, its outcome, an optional evidence
/// hash and a diagnostic.
/// </summary>
internal sealed record DetachedFabricationPopulationCheck(
    string CheckId,
    DetachedFabricationPopulationCheckOutcome Outcome,
    ArtifactHash? EvidenceHash,
    string Diagnostic);

internal sealed record DetachedFabricationPopulationIssue(
    DetachedFabricationPopulationIssueCode Code,
    string? Subject,
    string Diagnostic);

internal sealed record DetachedFabricationPopulationEvaluationResult(
    IReadOnlyList<DetachedFabricationPopulationCheck> Checks,
    IReadOnlyList<DetachedFabricationPopulationIssue> Issues)
{
    /// <summary>
    /// Same folding as the drill result: any Mismatch wins, all Matched gives Matched, and anything
    /// else is Indeterminate.
    /// </summary>
    internal DetachedFabricationPopulationEvaluationOutcome Outcome => Checks.Any(check => check.Outcome == DetachedFabricationPopulationCheckOutcome.Mismatch)
        ? DetachedFabricationPopulationEvaluationOutcome.Mismatch
        : Checks.All(check => check.Outcome == DetachedFabricationPopulationCheckOutcome.Matched)
            ? DetachedFabricationPopulationEvaluationOutcome.Matched
            : DetachedFabricationPopulationEvaluationOutcome.Indeterminate;
}

/// <summary>Identifiers, check names and payload paths of the detached population profile, version 1.</summary>
internal static class DetachedFabricationPopulationV1
{
    internal const string ProfileId = "torlavo.ai.detached-fabrication-population";
    internal const int ProfileVersion = 1;

    /// <summary>
    /// Each payload path is the prefix with a fixed suffix appended and no further checks. A prefix
    /// of "board" gives "board-bom.csv" here and "board-F_Placement.gbr" for the front Gerber
    /// placement.
    /// </summary>
    internal static string GetBomPath(string prefix) => prefix + "-bom.csv";
    internal static string GetPickAndPlacePath(string prefix) => prefix + "-pos.csv";
    internal static string GetFrontGerberPlacementPath(string prefix) => prefix + "-F_Placement.gbr";
    internal static string GetBackGerberPlacementPath(string prefix) => prefix + "-B_Placement.gbr";
    internal static string GetFrontAssemblyDrawingPath(string prefix) => prefix + "-F_Assembly.svg";
    internal static string GetBackAssemblyDrawingPath(string prefix) => prefix + "-B_Assembly.svg";

    /// <summary>Source and census first, then the six payload roles, then their coherence.</summary>
    internal static readonly IReadOnlyList<string> CheckIds = Array.AsReadOnly(new[]
    {
        "source-and-policy",
        "file-census",
        "bom-population",
        "pnp-population-pose",
        "x3-front-population-pose",
        "x3-back-population-pose",
        "assembly-front-population",
        "assembly-back-population",
        "cross-output-population-coherence",
    });
}

/// <summary>The frozen policy the detached fabrication-notes drawing is judged under.</summary>
internal sealed record DetachedFabricationDocumentationProfile(
    string ProfileId,
    int ProfileVersion,
    string FilenamePrefix,
    IReadOnlyList<LayerId> SourceNoteLayers,
    DetachedFabricationDocumentationDimensionInclusionPolicy DimensionInclusionPolicy,
    int CanonicalDrawingVersion,
    DetachedFabricationDocumentationNormalization Normalization,
    DimensionUnits? EffectiveAutomaticUnits);

/// <summary>
/// The documentation counterpart of the drill and population checks.
/// </summary>
internal sealed record DetachedFabricationDocumentationCheck(
    string CheckId,
    DetachedFabricationDocumentationCheckOutcome Outcome,
    ArtifactHash? EvidenceHash,
    string Diagnostic);

internal sealed record DetachedFabricationDocumentationIssue(
    DetachedFabricationDocumentationIssueCode Code,
    string? Subject,
    string Diagnostic);

internal sealed record DetachedFabricationDocumentationEvaluationResult(
    IReadOnlyList<DetachedFabricationDocumentationCheck> Checks,
    IReadOnlyList<DetachedFabricationDocumentationIssue> Issues)
{
    /// <summary>
    /// Folds the documentation checks by the same rule as the other two results.
    /// </summary>
    internal DetachedFabricationDocumentationEvaluationOutcome Outcome => Checks.Any(check => check.Outcome == DetachedFabricationDocumentationCheckOutcome.Mismatch)
        ? DetachedFabricationDocumentationEvaluationOutcome.Mismatch
        : Checks.All(check => check.Outcome == DetachedFabricationDocumentationCheckOutcome.Matched)
            ? DetachedFabricationDocumentationEvaluationOutcome.Matched
            : DetachedFabricationDocumentationEvaluationOutcome.Indeterminate;
}

/*
 * Holds the version-1 schema identifiers for routing problems and plans, plus the string
 * vocabularies for input roles and via types. The predicates check a string against those
 * vocabularies by exact, case-sensitive match.
 */
namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Qualified-routing internal contract version 1. All fields remain internal.
/// </summary>
internal static class QualifiedRoutingV1
{
    /// <summary>
    /// Each schema id is paired with its own version number, so the problem and plan schemas can
    /// move independently.
    /// </summary>
    internal const string ProblemSchemaId = "torlavo.ai.qualified-routing-problem";
    internal const int ProblemSchemaVersion = 1;
    internal const string PlanSchemaId = "torlavo.ai.qualified-routing-plan";
    internal const int PlanSchemaVersion = 1;

    internal const string InputSourcePcb = "source-pcb";
    internal const string InputProject = "project";
    internal const string InputDesignRules = "design-rules";
    internal const string InputOutline = "outline";
    internal const string InputStackup = "stackup";
    internal const string InputMaterializationManifest = "materialization-manifest";
    internal const string InputRegionGeometry = "region-geometry";
    internal const string InputConstraintEvidence = "constraint-evidence";

    internal const string ViaThrough = "through";
    internal const string ViaBlindBuried = "blind-buried";
    internal const string ViaMicro = "microvia";

    /// <summary>
    /// Accepts all eight input roles.
    /// </summary>
    internal static bool IsKnownInputRole(string value) => value is
        InputSourcePcb or InputProject or InputOutline or InputStackup or InputDesignRules
        or InputMaterializationManifest or InputRegionGeometry or InputConstraintEvidence;

    /// <summary>
    /// Six of the eight known roles. Region-geometry and constraint-evidence are known roles but
    /// are excluded here.
    /// </summary>
    internal static bool IsSingletonInputRole(string value) => value is
        InputSourcePcb or InputProject or InputDesignRules or InputOutline or InputStackup
        or InputMaterializationManifest;

    internal static bool IsKnownViaType(string value) => value is
        ViaThrough or ViaBlindBuried or ViaMicro;
}

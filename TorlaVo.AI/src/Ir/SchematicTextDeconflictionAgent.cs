/*
 * Builds a readability scene for a schematic and every sub-schematic reachable through its sheets,
 * runs the open calibration policy on it, and returns the scene together with the text-to-wire,
 * text-to-text and text-to-body clearance results. Both public entry points flatten the hierarchy
 * depth-first into one sheet input per occurrence path, build the scene with the pinned
 * readability render settings, and pass it to the shared private Evaluate.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Evidence.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;
using TorlaVo.Core.Rendering.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Exposes an abstention kind next to the message, so callers can branch on Kind rather than parse
/// text.
/// </summary>
public sealed class SchematicTextDeconflictionAbstentionException : Exception
{
    internal SchematicTextDeconflictionAbstentionException(
        SchematicTextDeconflictionAbstentionKind kind,
        string message)
        : base(message)
    {
        Kind = kind;
    }

    public SchematicTextDeconflictionAbstentionKind Kind { get; }
}

internal static class SchematicReadabilityCandidateProbe
{
    internal static SchematicReadabilityCandidateProbeResult Evaluate(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        return Evaluate(BuildScene(schematic));
    }

    internal static SchematicReadabilityCandidateProbeResult EvaluateAtOccurrence(
        Schematic schematic,
        string rootOccurrencePath)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootOccurrencePath);
        return Evaluate(BuildScene(schematic, rootOccurrencePath));
    }

    private static SchematicReadabilityCandidateProbeResult Evaluate(
        SchematicReadabilitySceneBuildResult build)
    {
        var evaluation = SchematicReadabilityOpenCalibrationPolicy.Evaluate(build, null);
        // Single throws InvalidOperationException unless exactly one definition, and below exactly
        // one result, carries the rule id, so each of the three rule ids must appear once in the
        // policy output.
        var wireRuleDefinition = SchematicReadabilityOpenCalibrationPolicy.RuleDefinitions.Single(
            candidate => candidate.RuleId == "text_wire_clearance");
        var wireRuleResult = evaluation.Rules.Single(
            candidate => candidate.RuleId == "text_wire_clearance");
        var textRuleResult = evaluation.Rules.Single(
            candidate => candidate.RuleId == "text_text_clearance");
        var bodyRuleResult = evaluation.Rules.Single(
            candidate => candidate.RuleId == "text_body_clearance");

        return new SchematicReadabilityCandidateProbeResult(
            build,
            evaluation,
            wireRuleDefinition,
            wireRuleResult,
            textRuleResult,
            bodyRuleResult);
    }

    internal static SchematicReadabilitySceneBuildResult BuildScene(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        var inputs = HierarchyInputs(
            schematic,
            $"/{schematic.Uuid:D}");
        return SchematicReadabilitySceneBuilder.Build(
            inputs,
            SchematicRenderSettings.PinnedReadabilityV1,
            null);
    }

    private static SchematicReadabilitySceneBuildResult BuildScene(
        Schematic schematic,
        string rootOccurrencePath)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootOccurrencePath);
        var inputs = HierarchyInputs(
            schematic,
            rootOccurrencePath);
        return SchematicReadabilitySceneBuilder.Build(
            inputs,
            SchematicRenderSettings.PinnedReadabilityV1,
            rootOccurrencePath);
    }

    private static List<SchematicReadabilitySheetInput> HierarchyInputs(
        Schematic root,
        string rootOccurrencePath)
    {
        var inputs = new List<SchematicReadabilitySheetInput>();
        var ancestry = new HashSet<Schematic>();
        CollectHierarchyInputs(
            root,
            rootOccurrencePath,
            inputs,
            ancestry);
        return inputs;
    }

    /// <summary>
    /// Walks depth-first and adds the parent before its children, so inputs come out in pre-order.
    /// The ancestry set holds only the schematics on the current recursion path, so a sheet that
    /// leads back to one of its own ancestors is skipped instead of recursing forever.
    /// </summary>
    private static void CollectHierarchyInputs(
        Schematic schematic,
        string path,
        List<SchematicReadabilitySheetInput> inputs,
        HashSet<Schematic> ancestry)
    {
        if (!ancestry.Add(schematic))
        {
            return;
        }

        inputs.Add(new SchematicReadabilitySheetInput(path, schematic));
        foreach (var sheet in schematic.Sheets)
        {
            if (sheet.SubSchematic is not null)
            {
                CollectHierarchyInputs(
                    sheet.SubSchematic,
                    $"{path}/{sheet.Id:D}",
                    inputs,
                    ancestry);
            }
        }

        // Leaving the path frees the schematic again, so one schematic used by two sibling sheets
        // yields two inputs with different paths.
        ancestry.Remove(schematic);
    }
}

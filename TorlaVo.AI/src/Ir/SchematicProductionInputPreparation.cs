/*
 * Checks the inputs for schematic production and bundles them into a production input root only
 * when every check passes. Prepare gathers problems into one shared issue list instead of stopping
 * at the first, so a single call can report binding, design identity, asset, determinism and
 * planning problems together. Its one early return is when the design snapshot cannot be built.
 */
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

internal static class SchematicProductionInputPreparation
{
    internal static SchematicProductionInputPreparationResult Prepare(
        BoardDesign sourceDesign,
        SchematicPostprocessContextSnapshot context,
        IReadOnlyList<SchematicProductionAssetPayload> assetPayloads,
        DateTimeOffset generationInstantUtc,
        Guid deterministicUuidSeed,
        HumanLikeSchematicPlanProfile? rankingProfile = null,
        IReadOnlyList<string>? functionalBlockOrder = null)
    {
        ArgumentNullException.ThrowIfNull(sourceDesign);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(assetPayloads);

        var issues = new List<SchematicProductionInputIssue>();
        // An unbound context is recorded but does not stop preparation, so later problems are
        // still reported.
        if (context.Binding is not SchematicPostprocessContextBinding.ExplicitlyBound)
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.ContextNotExplicitlyBound,
                null,
                "The postprocess context is incomplete and cannot become a production input root."));

        BoardDesignPostprocessSnapshot? designSnapshot;
        try { designSnapshot = new BoardDesignPostprocessSnapshot(sourceDesign); }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
        {
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.DesignSnapshotMismatch,
                null,
                $"The current design cannot be captured completely: {ex.GetType().Name}."));
            return SchematicProductionInputPreparationResult.Indeterminate(issues);
        }
        // The comparison is ordinal, so identities must match exactly, including case.
        if (!designSnapshot.StableIdentity.Equals(
            context.Design.StableIdentity, StringComparison.Ordinal))
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.DesignSnapshotMismatch,
                null,
                "The current design does not match the design frozen in the postprocess context."));

        // The asset set receives the shared issue list; a null result is also caught by the final
        // check.
        var assets = SchematicProductionAssetSet.TryCreate(context.Assets, assetPayloads, issues);
        if (!SchematicProductionDeterminism.TryCreate(
            generationInstantUtc, deterministicUuidSeed, out var determinism))
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.DeterminismInvalid,
                null,
                "Production generation requires a UTC instant and a non-empty deterministic UUID seed."));

        SchematicProductionPlanningSnapshot? planning = null;
        // Only ArgumentException is caught, which leaves planning null for the final check.
        try { planning = new SchematicProductionPlanningSnapshot(context, rankingProfile, functionalBlockOrder); }
        catch (ArgumentException)
        {
            issues.Add(new SchematicProductionInputIssue(
                SchematicProductionInputIssueCode.PlanningInputsInvalid,
                null,
                "Production planning requires a valid deterministic intent census, functional order, and ranking profile."));
        }

        // Both checks are needed. A null part with no recorded issue still gives Indeterminate,
        // and any recorded issue blocks Ready even when every part was built.
        return issues.Count > 0 || assets is null || determinism is null || planning is null
            ? SchematicProductionInputPreparationResult.Indeterminate(issues)
            : SchematicProductionInputPreparationResult.Ready(
                new SchematicProductionInputRoot(sourceDesign, context, assets, determinism, planning));
    }
}

/*
 * Checks that a finalist source candidate was built from the given production input, with the
 * expected document settings, and that its postprocess policy versions are current. If the checks
 * pass, it wraps the input, the candidate and a page-selection profile in a runtime object with a
 * stable identity hash. TryCapture is the only way to construct one, and it reports a mismatch
 * through its out values instead of throwing. UUID sessions come from the input's UUID seed
 * combined with either the input identity or the runtime identity, depending on scope.
 */
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using System.Globalization;

namespace TorlaVo.AI.Ir;

internal sealed class SchematicProductionBuildRuntime
{
    /// <summary>
    /// Prefix given to StableIdentityHash.Create for the runtime identity.
    /// </summary>
    private const string IdentityPrefix = "schematic-production-build-runtime-sha256/v1:";

    /// <summary>
    /// These fixed identity strings are hashed into StableIdentity, so editing any of them changes
    /// the identity and every non-document UUID derived from it.
    /// </summary>
    internal const string PolicyIdentity =
        "schematic-production-build-runtime/v1";

    internal const string ParserIdentity =
        "kicad-sch-parser/pcba-core-v1";

    internal const string SerializerIdentity =
        "kicad-sch-serializer/pcba-core-v1";

    internal const string AssetPolicyIdentity =
        "exact-input-owned-embedded-symbol-payloads/v1";

    internal const string RootPathPolicyIdentity =
        "single-flat-root.kicad_sch/v1";

    private SchematicProductionBuildRuntime(
        SchematicProductionInputRoot input,
        SchematicProductionFinalistSourceCandidate candidate,
        SchematicPageSelectionProfile pageSelection)
    {
        Input = input;
        Candidate = candidate;
        PageSelection = pageSelection;
        // The hash covers input, candidate, seed, determinism, page selection, postprocess text
        // and policy identities, plus the fixed identities. A change in any of them gives a
        // different StableIdentity.
        StableIdentity = StableIdentityHash.Create(
            IdentityPrefix,
            writer =>
            {
                writer.Add(PolicyIdentity);
                writer.Add(Input.StableIdentity);
                writer.Add(Candidate.SourceCandidateIdentity);
                writer.Add(Candidate.Seed.StableIdentity);
                writer.Add(Input.Determinism.StableIdentity);
                writer.Add(ParserIdentity);
                writer.Add(SerializerIdentity);
                writer.Add(AssetPolicyIdentity);
                writer.Add(RootPathPolicyIdentity);
                writer.Add(PageSelection.StableIdentity);
                writer.Add(Candidate.PostprocessContext.Text.StableIdentity);
                writer.Add(Candidate.PostprocessContext.Policy.StableIdentity);
            });
    }

    internal SchematicProductionInputRoot Input { get; }

    internal SchematicProductionFinalistSourceCandidate Candidate { get; }

    internal SchematicPageSelectionProfile PageSelection { get; }

    internal string StableIdentity { get; }

    /// <summary>
    /// Returns null when the seed carries no planning intent. Otherwise it wraps the value in a
    /// ReconciledIntentSnapshot and returns that snapshot's Value.
    /// </summary>
    internal ReconciledIntent? CreateIntent()
    {
        if (Candidate.Seed.PlanningIntent is null)
        {
            return null;
        }

        var intent = new ReconciledIntentSnapshot(
            Candidate.Seed.PlanningIntent.Value);
        return intent.Value;
    }

    /// <summary>
    /// Needs only the input. The seed and the identity string (input identity plus "\ndocument")
    /// match what CreateUuidSession("document") builds, so both start from the same session inputs.
    /// </summary>
    internal static Guid CreateRootDocumentUuid(
        SchematicProductionInputRoot input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return new SchematicUuidSession(
            input.Determinism.UuidSeed,
            input.StableIdentity + "\ndocument").Next("root");
    }

    internal SchematicUuidSession CreateUuidSession(string scope)
    {
        // Rejects null, empty or whitespace scopes by throwing.
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        // The "document" scope is keyed to the input identity alone, so its UUIDs do not vary with
        // candidate, seed or policies. Any other scope, such as "sheet", is keyed to the runtime
        // identity, giving StableIdentity + "\nsheet".
        var identity = string.Equals(
            scope,
            "document",
            StringComparison.Ordinal)
            ? Input.StableIdentity
            : StableIdentity;
        return new SchematicUuidSession(
            Input.Determinism.UuidSeed,
            identity + "\n" + scope);
    }

    internal static bool TryCapture(
        SchematicProductionInputRoot input,
        SchematicProductionFinalistSourceCandidate candidate,
        out SchematicProductionBuildRuntime? runtime,
        out string? failure)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(candidate);

        var context = candidate.PostprocessContext;
        var document = context.Document;
        var policy = context.Policy;
        // The document's effective date must equal the generation instant's UTC date formatted as
        // year-month-day with the invariant culture.
        var expectedDate = input.Determinism.GenerationInstantUtc
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var expectedDesignRevision =
            SchematicPostprocessContextFactory
                .CreateDesignRevisionIdentity(input.Design);

        // Every condition must hold. The input is compared by reference, so an equal but distinct
        // input object is rejected. Any skipped text sweep, embedded fonts, or a grid or text
        // height other than the listed values also rejects.
        if (!ReferenceEquals(candidate.Input, input)
            || !candidate.AssetSnapshotIdentity.Equals(
                input.Context.Assets.StableIdentity,
                StringComparison.Ordinal)
            || !context.Design.StableIdentity.Equals(
                input.Design.StableIdentity,
                StringComparison.Ordinal)
            || !context.DesignRevisionIdentity.Equals(
                expectedDesignRevision,
                StringComparison.Ordinal)
            || !document.EffectiveDate.Equals(
                expectedDate,
                StringComparison.Ordinal)
            || document.GridIu != 25400
            || document.TextHeightIu != 12700
            || !document.SemanticNoisePolicyVersion.Equals(
                "schematic-uuid-finalist-noise/v1",
                StringComparison.Ordinal)
            || !document.RootSheetPage.Equals("1", StringComparison.Ordinal)
            || document.EmbeddedFonts
            || !PoliciesAreCurrent(policy)
            || context.Text.SkipPairRestack
            || context.Text.SkipLabelSweep
            || context.Text.SkipPowerSweep
            || context.Text.SkipDedupSweep
            || context.Text.SkipConsolidateSweep)
        {
            // The same message is returned whichever check failed.
            runtime = null;
            failure =
                "The finalist context does not bind the current production "
                + "document and postprocess policies.";
            return false;
        }

        // Page selection here is always the default profile from SchematicCompilerBuildRuntime.
        runtime = new SchematicProductionBuildRuntime(
            input,
            candidate,
            SchematicCompilerBuildRuntime.DefaultPageSelection());
        failure = null;
        return true;
    }

    /// <summary>
    /// All six version strings must match exactly, compared ordinally. A single mismatch makes
    /// TryCapture fail.
    /// </summary>
    private static bool PoliciesAreCurrent(
        SchematicPostprocessPolicySnapshot policy)
    {
        return policy.PipelinePolicyVersion.Equals(
            "flat-schematic-postprocess/v1",
            StringComparison.Ordinal)
            && policy.PowerPolicyVersion.Equals(
                "flat-schematic-power-flags/v1",
                StringComparison.Ordinal)
            && policy.TextPolicyVersion.Equals(
                "text-deconfliction/v1",
                StringComparison.Ordinal)
            && policy.AnnotationPolicyVersion.Equals(
                "annotation-realization/v1",
                StringComparison.Ordinal)
            && policy.PagePolicyVersion.Equals(
                "flat-schematic-page-fit/v1",
                StringComparison.Ordinal)
            && policy.SerializerPolicyVersion.Equals(
                "kicad-sch-serializer/v1",
                StringComparison.Ordinal);
    }
}

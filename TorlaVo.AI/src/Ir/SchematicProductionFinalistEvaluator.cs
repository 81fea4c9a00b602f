/*
 * Evaluate refuses a cancelled, unissued or stale candidate at once, then reads the artifact
 * bundle back and runs each hard gate through the local Gate helper, which records Pass, Reject or
 * Indeterminate for one shared subject hash. The gates share captured locals (resolved,
 * protectedReadability, occurrences, scene, occurrence): earlier gates fill them and later gates
 * read them, and Require turns a missing earlier result into Indeterminate rather than Reject.
 * Ranking is measured only when every gate passed. Source currency is checked again at the end
 * before the gate results, the ranking and a selection snapshot artifact are packed into candidate
 * evidence.
 */
using System.Collections.Immutable;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Judges one materialized production candidate from its exact bytes: every hard gate (plan
/// integrity, asset binding, strict read-back, hierarchy ERC, semantic connectivity,
/// specification fidelity, the protected readability census and its findings, occurrence
/// text/wire readability, authority identity) and, when they all pass, its human-like ranking.
/// It never chooses, repairs or publishes.
/// </summary>
internal static class SchematicProductionFinalistEvaluator
{
    /// <summary>
    /// Prefixes every gate's checker identity in CurrentHardGatePolicies and is mixed into each
    /// gate's evidence hash, so changing it changes both.
    /// </summary>
    internal const string PolicyIdentity = "schematic-production-finalist-evaluator/v1";
    internal const string OccurrencePathSchemeIdentity = "schematic-occurrence/root-schematic-and-sheet-symbol-uuid/v1";
    internal const string ProtectedReadabilityPolicyIdentity = "schematic-protected-readability/v2";
    internal const string AggregateDqaMetricIdentity = "schematic-hierarchy-dqa/generated-profile-v1";

    /// <summary>One checker per hard gate, in gate order.</summary>
    internal static ImmutableArray<SchematicFinalistHardGatePolicy> CurrentHardGatePolicies { get; } =
    [
        .. Enum.GetValues<SchematicFinalistHardGate>().Select(gate =>
            new SchematicFinalistHardGatePolicy(gate, PolicyIdentity + "/" + gate.ToString()))
    ];

    /// <summary>The authority every candidate of this input is evaluated under; the root occurrence is the input's root document UUID.</summary>
    internal static SchematicFinalistAuthority CreateAuthorityExpectation(SchematicProductionInputRoot input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The root occurrence path is "/" followed by the root document UUID in hyphenated "D"
        // form, with no braces.
        var root = "/" + SchematicProductionBuildRuntime.CreateRootDocumentUuid(input).ToString("D");
        // Built fresh on each call from the input and the runtime, metric and selector identities;
        // the expected occurrence list holds only the root path, which the AuthorityIdentity gate
        // later compares in order against the read-back model.
        return new SchematicFinalistAuthority(
            SchematicFinalistAuthorityClass.Production,
            input.StableIdentity,
            SchematicProductionBuildRuntime.PolicyIdentity,
            SchematicProductionBuildRuntime.ParserIdentity,
            SchematicProductionBuildRuntime.SerializerIdentity,
            ProtectedReadabilityPolicyIdentity,
            SchematicProductionOccurrenceReadabilityPolicy.MetricIdentity,
            SchematicProductionOccurrenceReadabilityPolicy.PolicyIdentity,
            PolicyIdentity,
            CurrentHardGatePolicies,
            OccurrencePathSchemeIdentity,
            root,
            [root],
            SchematicFinalistSelector.PolicyIdentity,
            SchematicProductionHumanLikeMetric.MetricIdentity,
            AggregateDqaMetricIdentity,
            SchematicProductionHumanLikeMetric.PaperAreaMetricIdentity,
            SchematicProductionHumanLikeMetric.OccupiedAreaMetricIdentity,
            SchematicProductionHumanLikeMetric.WireEconomyMetricIdentity);
    }

    /// <summary>
    /// Returns a refused result with no evidence on up-front cancellation, an unissued or stale
    /// candidate, or a source change during evaluation. Cancellation between gate groups throws
    /// OperationCanceledException instead of returning a refusal.
    /// </summary>
    internal static SchematicProductionFinalistEvaluationResult Evaluate(
        SchematicProductionMaterializedCandidate candidate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var input = candidate.Frontier.Input;
        var authority = CreateAuthorityExpectation(input);
        var id = candidate.SourceCandidate.CandidateId;
        // Checked before any read-back, so a cancelled call does no work and yields a refusal.
        if (cancellationToken.IsCancellationRequested)
            return Refused(candidate, authority, SchematicProductionFinalistEvaluationIssueCode.CancellationRequested,
                "Production evaluation was cancelled before it began.");
        // Both conditions are required: the materializer must have issued this candidate, and its
        // source must still be current.
        if (!SchematicProductionFinalistMaterializer.WasIssued(candidate) || !candidate.IsSourceCurrent)
            return Refused(candidate, authority, SchematicProductionFinalistEvaluationIssueCode.CandidateNotAuthenticOrCurrent,
                "Only a current candidate issued by the production materializer can be evaluated.");

        // Every gate result and the ranking refer to this output byte-set hash, and each passing
        // gate's evidence is hashed from it.
        var subject = candidate.ArtifactBundle.OutputByteSetHash.ToString();
        var gates = new List<SchematicFinalistHardGateResult>();
        void Gate(SchematicFinalistHardGate gate, Func<string?> check)
        {
            // Single finds exactly one policy per gate because CurrentHardGatePolicies is built
            // from every enum value once. The check returns null to pass, or failure text to
            // reject.
            var checker = CurrentHardGatePolicies.Single(policy => policy.Gate == gate).CheckerIdentity;
            try
            {
                var failure = check();
                gates.Add(new SchematicFinalistHardGateResult(gate,
                    failure is null ? SchematicFinalistHardGateStatus.Pass : SchematicFinalistHardGateStatus.Reject,
                    checker, subject, failure is null ? Evidence(gate, subject) : null, failure));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
                                              InvalidDataException or KeyNotFoundException or ParseException or FormatException)
            {
                // Only the listed exception types are caught here and become Indeterminate with no
                // evidence; any other exception escapes Evaluate.
                gates.Add(new SchematicFinalistHardGateResult(gate, SchematicFinalistHardGateStatus.Indeterminate,
                    checker, subject, null, $"{gate} could not be decided ({exception.GetType().Name})."));
            }
        }

        var source = candidate.SourceCandidate;
        // The bundle is read back once, and every gate below works from this result; Model is null
        // when the bytes do not read back strictly.
        var readBack = SchematicArtifactBundleReader.Read(candidate.ArtifactBundle);
        var model = readBack.Model;
        // These locals start empty and are filled by the gates below; later gates and the ranking
        // read what earlier gates stored.
        Schematic? resolved = null;
        var settings = new QualitySettings { Profile = QualityProfile.Generated };
        SchematicReadabilitySceneBuildResult? scene = null;
        IReadOnlyList<SchematicReadabilitySheetInput>? occurrences = null;
        SchematicProductionOccurrenceReadabilityEvaluation? occurrence = null;
        SchematicProtectedReadabilityEvaluation? protectedReadability = null;

        // Passes only when the source was retained and its plan-integrity findings are empty.
        Gate(SchematicFinalistHardGate.InputPlanIntegrity, () =>
            source.Disposition == SchematicFinalistSourceCandidateDisposition.Retained && source.PlanIntegrityFindings.IsEmpty
                ? null
                : "The source plan was not retained with a clean integrity check.");
        Gate(SchematicFinalistHardGate.AssetContextBinding, () => AssetBindingFailure(candidate));
        Gate(SchematicFinalistHardGate.ParseReadBack, () =>
        {
            if (model is null) return "The exact bytes do not read back strictly.";
            // The resolved hierarchy is built only here. When model is null it stays null, so
            // every later gate that calls Require(resolved) ends Indeterminate.
            resolved = model.CreateResolvedHierarchy();
            return null;
        });
        cancellationToken.ThrowIfCancellationRequested();
        Gate(SchematicFinalistHardGate.HierarchyErc, () =>
        {
            // Excluded items count as failures as well as errors: for example, 0 errors and 1
            // excluded item reject.
            var erc = ErcEngine.CreateDefault().RunHierarchy(Require(resolved), new ErcSettings());
            return erc.ErrorCount == 0 && erc.ExcludedCount == 0
                ? null
                : $"ERC found {erc.ErrorCount} error(s) and {erc.ExcludedCount} excluded item(s).";
        });
        Gate(SchematicFinalistHardGate.SemanticConnectivity, () =>
        {
            // The expected nets come from the canonical design of the production input, not from
            // the artifact.
            var report = SemanticConnectivityChecker.CheckHierarchy(
                SemanticConnectivityExpectation.FromDesign(input.Design.CreateCanonicalDesign()), Require(resolved));
            return report.IsConsistent ? null : $"{report.Mismatches.Count} pin(s) are not on their declared net.";
        });
        Gate(SchematicFinalistHardGate.SpecificationFidelity, () =>
        {
            // Only the mismatch list decides the gate; the checked-part count is discarded.
            var (mismatches, _) = SpecificationFidelityFindings(input.Design, Require(resolved));
            return mismatches.Count == 0 ? null : string.Join("; ", mismatches);
        });
        Gate(SchematicFinalistHardGate.ProtectedRuleCensus, () =>
        {
            // The census is kept in protectedReadability so the next gate can reuse it instead of
            // evaluating again.
            protectedReadability = SchematicProtectedReadabilityPolicy.EvaluateAuthority(Require(resolved), settings);
            var unexecuted = protectedReadability.Results.Count(result => result.Status is not
                (SchematicQualityRuleExecutionStatus.Passed or SchematicQualityRuleExecutionStatus.Failed or
                 SchematicQualityRuleExecutionStatus.NotApplicable));
            // An empty census also rejects: with zero results unexecuted is 0, and the message
            // reads "0 protected rule(s) did not run."
            return protectedReadability.Results.Count > 0 && unexecuted == 0
                ? null
                : $"{unexecuted} protected rule(s) did not run.";
        });
        Gate(SchematicFinalistHardGate.ProtectedFindingsSuppressions, () =>
        {
            // Reuses the census when the previous gate stored one, even if it rejected. The census
            // is re-evaluated only when that gate threw before assigning it.
            var evaluation = protectedReadability ?? SchematicProtectedReadabilityPolicy.EvaluateAuthority(Require(resolved), settings);
            return evaluation.Findings.Count == 0 && evaluation.Suppressions.Count == 0
                ? null
                : $"{evaluation.Findings.Count} protected finding(s), {evaluation.Suppressions.Count} suppression(s).";
        });
        cancellationToken.ThrowIfCancellationRequested();
        Gate(SchematicFinalistHardGate.OccurrenceTextWire, () =>
        {
            // occurrences, scene and occurrence are stored for the ranking step. Require(model)
            // already throws when model is null, so model is non-null on the next line.
            occurrences = Require(model).CreateOccurrenceInputs();
            scene = SchematicReadabilitySceneBuilder.Build(
                occurrences, SchematicRenderSettings.PinnedReadabilityV1, model!.OccurrenceExpectation.RootOccurrencePath);
            occurrence = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(scene);
            // IsHardClean alone decides the gate; on failure the issue codes are joined with ", "
            // after the status.
            return occurrence.IsHardClean
                ? null
                : $"Occurrence readability is {occurrence.Status}: " + string.Join(", ", occurrence.Issues.Select(issue => issue.Code));
        });
        // The runtime must hold this very input object, compared by reference, and the read-back
        // root path and occurrence path list must equal the authority's ordinally and in order.
        Gate(SchematicFinalistHardGate.AuthorityIdentity, () =>
            model is not null &&
            ReferenceEquals(candidate.Runtime.Input, input) &&
            model.OccurrenceExpectation.RootOccurrencePath.Equals(authority.RootOccurrencePath, StringComparison.Ordinal) &&
            model.OccurrenceExpectation.OccurrencePaths.SequenceEqual(authority.OccurrencePaths, StringComparer.Ordinal)
                ? null
                : "The artifact's occurrences or runtime do not bind the common authority.");

        var issues = new List<SchematicProductionFinalistEvaluationIssue>();
        SchematicFinalistRankingEvidence? ranking = null;
        // Any Reject or Indeterminate gate leaves ranking null without adding an issue.
        if (gates.All(gate => gate.Status == SchematicFinalistHardGateStatus.Pass))
        {
            try
            {
                // Every gate passing means OccurrenceTextWire assigned occurrences, scene and
                // occurrence. A scene whose Scene is null throws here and is reported as
                // RankingIndeterminate.
                var metric = SchematicProductionHumanLikeMetric.Measure(input, occurrences!,
                    scene!.Scene ?? throw new InvalidOperationException("The readability scene did not build."), occurrence!);
                // The overall score is scaled by 1000, rounded away from zero and clamped to
                // 0..100000. For example, 87.6545 becomes 87654.5 and then 87655, and 120 is
                // clamped to 100000. A NaN score survives Clamp, and its checked cast throws
                // OverflowException.
                var structural = checked((int)Math.Clamp(
                    Math.Round(SchematicHierarchyScore.ScoreOverall(resolved!, settings) * 1000.0, MidpointRounding.AwayFromZero),
                    0.0, 100_000.0));
                ranking = new SchematicFinalistRankingEvidence(
                    subject,
                    authority.HumanLikeMetricIdentity!,
                    authority.AggregateDqaMetricIdentity!,
                    authority.PaperAreaMetricIdentity!,
                    authority.OccupiedAreaMetricIdentity!,
                    authority.WireEconomyMetricIdentity!,
                    metric.HumanLikePenalty,
                    structural,
                    metric.PaperAreaSquareIu,
                    metric.OccupiedAreaSquareIu,
                    metric.WireLengthIu);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                // A ranking failure leaves the gate results unchanged: evidence is still built,
                // with null ranking and this issue.
                issues.Add(new SchematicProductionFinalistEvaluationIssue(SchematicProductionFinalistEvaluationIssueCode.RankingIndeterminate, id,
                    $"The candidate passed every hard gate but could not be ranked ({exception.GetType().Name})."));
            }
        }

        // Checked again after all the work; if the source changed, the refusal discards the gate
        // results and the ranking.
        if (!candidate.IsSourceCurrent)
            return Refused(candidate, authority, SchematicProductionFinalistEvaluationIssueCode.SourceChanged,
                "The candidate's source changed while it was evaluated.");

        // The gates are copied in the order they ran, and CreateArtifact receives the read-back
        // model, which is null when strict read-back failed.
        var evidence = new SchematicFinalistCandidateEvidence(
            id,
            source.SourceCandidateIdentity,
            authority.StableIdentity,
            [.. gates],
            CreateArtifact(candidate, authority, model),
            ranking);
        return new SchematicProductionFinalistEvaluationResult(candidate, authority, evidence, issues);
    }

    /// <summary>
    /// The specification bindings of every part that did not survive into the sheet: a missing
    /// or repeated reference, or another value, footprint or symbol. The count says how many
    /// parts were checked.
    /// </summary>
    internal static (IReadOnlyList<string> Mismatches, int CheckedParts) SpecificationFidelityFindings(
        BoardDesignPostprocessSnapshot design,
        Schematic sheet)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(sheet);
        // Gathers the symbols of every sheet in the hierarchy, skips "power:" library ids and
        // groups the rest by reference. A reference placed more than once maps to all its copies,
        // and each copy is compared below.
        var symbols = SchematicHierarchy.EnumerateSheets(sheet)
            .SelectMany(occurrence => occurrence.Schematic.Symbols)
            .Where(symbol => !symbol.LibId.StartsWith("power:", StringComparison.Ordinal))
            .GroupBy(symbol => symbol.Reference, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var mismatches = new List<string>();
        // A part is skipped when its semantic symbol id starts with "power:", but placed symbols
        // are compared against SymbolLibId.
        var parts = design.Parts.Where(part => !part.SemanticSymbolLibId.StartsWith("power:", StringComparison.Ordinal)).ToArray();
        foreach (var part in parts)
        {
            if (!symbols.TryGetValue(part.RefDes, out var placed))
            {
                mismatches.Add($"{part.RefDes}: not placed");
                continue;
            }

            // Each placed copy is checked on its own. For example, R1 specified as 10k and placed
            // twice as 10k and 1k adds only "R1: value '1k' instead of '10k'".
            foreach (var symbol in placed)
            {
                if (!symbol.Value.Equals(part.Value, StringComparison.Ordinal))
                    mismatches.Add($"{part.RefDes}: value '{symbol.Value}' instead of '{part.Value}'");
                // The footprint is compared only when the part names one; a blank footprint
                // accepts whatever the symbol carries.
                if (!string.IsNullOrWhiteSpace(part.FootprintLibId) &&
                    !symbol.Footprint.Equals(part.FootprintLibId, StringComparison.Ordinal))
                    mismatches.Add($"{part.RefDes}: footprint '{symbol.Footprint}' instead of '{part.FootprintLibId}'");
                if (!symbol.LibId.Equals(part.SymbolLibId, StringComparison.Ordinal))
                    mismatches.Add($"{part.RefDes}: symbol '{symbol.LibId}' instead of '{part.SymbolLibId}'");
            }
        }

        // The count covers every non-power part checked, including those reported as not placed.
        return (mismatches, parts.Length);
    }

    /// <summary>
    /// Checks the snapshot identity first, then reserializes every embedded library symbol of every
    /// screen and compares it ordinally with the input-owned payload; the first symbol that is
    /// missing or differs is reported. Duplicate input library ids make ToDictionary throw
    /// ArgumentException, which Gate records as Indeterminate.
    /// </summary>
    private static string? AssetBindingFailure(SchematicProductionMaterializedCandidate candidate)
    {
        var input = candidate.Frontier.Input;
        if (!candidate.SourceCandidate.AssetSnapshotIdentity.Equals(input.Context.Assets.StableIdentity, StringComparison.Ordinal))
            return "The candidate was planned against another asset snapshot.";
        var owned = input.Assets.Assets.ToDictionary(asset => asset.FullLibId, asset => asset.DefinitionPayload, StringComparer.Ordinal);
        foreach (var screen in candidate.ReadBack.Screens)
        {
            // Each screen is parsed fresh from the candidate's own ReadBack, not from the reader
            // result built in Evaluate.
            var parsed = candidate.ReadBack.ParseFresh(screen.RelativePath);
            foreach (var (libId, definition) in parsed.LibSymbols)
                if (!owned.TryGetValue(libId, out var payload) ||
                    !KicadSchSerializer.SerializeLibSymbolDefinition(definition).Equals(payload, StringComparison.Ordinal))
                    return $"Embedded symbol '{libId}' is not the input-owned definition.";
        }
        return null;
    }

    private static SchematicFinalistSelectionSnapshotArtifact CreateArtifact(
        SchematicProductionMaterializedCandidate candidate,
        SchematicFinalistAuthority authority,
        SchematicArtifactBundleReadModel? model)
    {
        // Single requires exactly one bundle file at the root path. This runs outside Gate, so a
        // failure here escapes Evaluate.
        var root = candidate.ArtifactBundle.Files.Single(file =>
            file.RelativePath.Equals(candidate.ArtifactBundle.RootRelativePath, StringComparison.Ordinal));
        var readBackRoot = model?.Screens.SingleOrDefault(screen =>
            screen.RelativePath.Equals(candidate.ArtifactBundle.RootRelativePath, StringComparison.Ordinal));
        // Hash of the root screen parsed fresh and reserialized, taken over UTF-8 as lowercase
        // hex; it is null when strict read-back failed.
        string? canonical = model is null
            ? null
            : Sha256Hex(Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(model.ParseFresh(candidate.ArtifactBundle.RootRelativePath))));
        var source = candidate.SourceCandidate;
        // Records the source's currency at the moment the artifact is built, alongside hashes of
        // the root's stored, read-back and reserialized forms.
        return new SchematicFinalistSelectionSnapshotArtifact(
            authority.QualifiedInputRootIdentity,
            source.RequestIdentity,
            source.PlanSemanticSignature,
            source.PostprocessContext.StableIdentity,
            source.AssetSnapshotIdentity,
            authority.RuntimeIdentity,
            SchematicFinalistRuntimeDeterminism.Deterministic,
            authority.ParserIdentity,
            authority.SerializerIdentity,
            authority.ProtectedReadabilityPolicyIdentity,
            authority.ProductionTextWireMetricIdentity,
            authority.ProductionTextWirePolicyIdentity,
            authority.ProductionEvaluatorIdentity,
            Hex(root.ContentHash),
            readBackRoot is null ? null : Hex(readBackRoot.ExactBytesHash),
            canonical,
            model is not null,
            model?.ScreenInventory.RootScreenIdentity,
            model is null ? [] : [.. model.ScreenInventory.Screens.Select(screen =>
                new SchematicFinalistSnapshotScreen(screen.ScreenIdentity, screen.ExactBytesSha256))],
            model is not null && !model.OccurrenceMaterialization.Aliases.IsEmpty,
            model is null ? [] : model.OccurrenceMaterialization.Aliases,
            candidate.IsSourceCurrent);
    }

    /// <summary>
    /// The InvalidOperationException is caught by Gate, so a gate that depends on missing earlier
    /// output ends Indeterminate rather than Reject.
    /// </summary>
    private static T Require<T>(T? value) where T : class =>
        value ?? throw new InvalidOperationException("An earlier gate could not produce what this gate reads.");

    /// <summary>
    /// The same policy, gate and subject always give the same evidence hash, so identical output
    /// bytes give identical evidence for each gate.
    /// </summary>
    private static string Evidence(SchematicFinalistHardGate gate, string subject) =>
        StableIdentityHash.Create("schematic-production-finalist-gate-evidence-sha256/v1:", writer =>
        {
            writer.Add(PolicyIdentity);
            writer.Add((int)gate);
            writer.Add(subject);
        });

    /// <summary>
    /// Drops the first seven characters, the length of "sha256:", from the hash text, leaving the
    /// bare digest.
    /// </summary>
    private static string Hex(TorlaVo.Core.Design.Artifacts.ArtifactHash hash) => hash.ToString()["sha256:".Length..];

    private static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));

    /// <summary>
    /// A refusal carries no evidence and exactly one issue, naming the candidate's id.
    /// </summary>
    private static SchematicProductionFinalistEvaluationResult Refused(
        SchematicProductionMaterializedCandidate candidate,
        SchematicFinalistAuthority authority,
        SchematicProductionFinalistEvaluationIssueCode code,
        string diagnostic) =>
        new(candidate, authority, null,
            [new SchematicProductionFinalistEvaluationIssue(code, candidate.SourceCandidate.CandidateId, diagnostic)]);
}

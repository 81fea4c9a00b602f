/*
 * Builds a schematic document from a retained request. It parses an initialized empty payload and
 * checks it against recorded hashes, the embedded library assets and a geometry digest. It then
 * realizes the plan into that document, serializes it and re-parses it to prove the text
 * round-trips exactly. Build runs these steps in a fixed order, checks the runtime cancellation
 * token between phases and re-validates the request source just before returning, so a Built
 * result carries the exact bytes, their SHA-256 and read-back evidence. A second class holds three
 * identity slots, folds their stable identities into one hash and checks whether all three are the
 * expected unbound placeholders.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Text;

namespace TorlaVo.AI.Ir;

internal static class SchematicRetainedBuildCore
{
    internal const string PolicyIdentity = "schematic-retained-build-core/v1";

    /// <summary>
    /// Every expected failure comes back as a Rejected result rather than an exception; only a null
    /// request throws directly. An OperationCanceledException becomes Cancelled only when the bound
    /// runtime token is itself cancelled, so cancellation from any other token still propagates to
    /// the caller.
    /// </summary>
    internal static SchematicRetainedBuildResult Build(SchematicRetainedBuildRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var runtime = request.Binding.Runtime;
        try
        {
            // A Cancelled binding failure maps to the Cancelled disposition and any other failure
            // to InputRejected, with the detail written as "failure: detail".
            if (!request.TryCreateOwnedInputs(
                    out var owned, out var bindingFailure, out var failureDetail
                ))
            {
                return SchematicRetainedBuildResult.Rejected(
                    bindingFailure == SchematicRetainedBuildBindingFailure.Cancelled
                        ? SchematicRetainedBuildDisposition.Cancelled
                        : SchematicRetainedBuildDisposition.InputRejected,
                    $"{bindingFailure}: {failureDetail}");
            }

            runtime.ThrowIfCancellationRequested();
            // The payload is re-hashed and compared ordinally with the recorded lowercase hex
            // digest, so any change to the text, even a single whitespace character, rejects the
            // build.
            if (!HashUtf8(owned.InitializedSchematicPayload)
                    .Equals(
                        owned.InitializedSchematicSha256,
                        StringComparison.Ordinal))
                return InputRejected(
                    "The initialized schematic payload hash changed before build.");

            var schematic = runtime.Parse(owned.InitializedSchematicPayload);
            // The path is cleared before realization and cleared again before serializing, and the
            // read-back evidence later requires it to be empty.
            schematic.SourceFilePath = string.Empty;
            // Realization must start from the expected root sheet with no items, symbol instances
            // or sheet instances; anything already present rejects the input.
            if (schematic.Uuid != owned.RootSheetUuid || !IsEmptyInitializedDocument(schematic))
                return InputRejected(
                    "The initialized document root changed or already contains realized schematic items.");

            // An ordinal copy of the embedded library symbols, shared by the pin geometry provider
            // and the realizer.
            var symbols = schematic.LibSymbols.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal);
            if (!TryValidateAssets(owned.Assets, schematic.LibSymbols, out var assetFailure))
                return InputRejected(assetFailure!);

            var geometry = new LibSymbolPinGeometry(
                symbols, runtime.CreateUuidSession("retained-build.geometry"));
            // The digest over the design and the pin geometry derived here must equal the identity
            // the request was retained under; any difference rejects the build before realization.
            if (!SchematicEffectiveGeometryProfileDigest.Create(owned.Design, geometry)
                    .Equals(
                        owned.GeometryProfileIdentity,
                        StringComparison.Ordinal))
                return InputRejected(
                    "Detached build geometry does not match the retained request.");

            // A mutable copy of the incoming warnings is handed to the realizer and later frozen
            // into the artifact's immutable warning list.
            var warnings = owned.Warnings.ToList();
            var keepoutClaims = new List<(string Uuid, TorlaVo.Core.Geometry.Box2L Bounds)>();
            var artifactIds = runtime.CreateUuidSession("retained-build.artifact");
            // The path is a slash followed by the root UUID in hyphenated "D" form, for example
            // "/" plus a 36-character GUID.
            var artifactPath = "/" + schematic.Uuid.ToString("D");
            // The all-parts test is true when no part is an anchor connector, and it is also true
            // for an empty part list.
            var realization = SchematicPlanRealizer.Realize(
                schematic,
                owned.Plan,
                symbols,
                owned.Design,
                owned.Intent,
                artifactPath,
                owned.ProjectName,
                owned.TextProfile,
                owned.PageSelection,
                owned.Design.Parts.All(part => !part.IsAnchorConnector),
                "1",
                false,
                SchematicPlanRealizationProfile.Default,
                warnings,
                keepoutClaims,
                artifactIds,
                runtime.CancellationToken);
            var symbolsPlaced = realization.SymbolsPlaced;
            var netsRealized = realization.NetsRealized;

            schematic.SourceFilePath = string.Empty;
            runtime.ThrowIfCancellationRequested();
            // These UTF-8 bytes are both hashed and returned in the artifact, so the digest
            // describes exactly the content handed back.
            var exactPayload = runtime.Serialize(schematic);
            var exactBytes = System.Text.Encoding.UTF8.GetBytes(exactPayload);
            var exactSha256 = Hash(exactBytes);
            runtime.ThrowIfCancellationRequested();

            Schematic readBack;
            try
            {
                // Only FormatException and InvalidOperationException become ReadBackRejected; any
                // other parse exception propagates.
                readBack = runtime.Parse(exactPayload);
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                return SchematicRetainedBuildResult.Rejected(
                    SchematicRetainedBuildDisposition.ReadBackRejected,
                    String.Concat("Fresh read-back parse failed: ", ex.Message));
            }

            // Serializing the parsed copy must reproduce the first serialization byte for byte;
            // any difference means parse and serialize do not round-trip this document, and the
            // build is rejected.
            var canonicalReadBack = runtime.Serialize(readBack);
            var readBackSha256 = HashUtf8(canonicalReadBack);
            var canonicalRoundTripExact = exactPayload.Equals(
                canonicalReadBack, StringComparison.Ordinal);
            if (!canonicalRoundTripExact)
            {
                return SchematicRetainedBuildResult.Rejected(
                    SchematicRetainedBuildDisposition.ReadBackRejected,
                    "Fresh read-back did not reproduce the exact serialized bytes.");
            }

            var evidence = CreateReadBackEvidence(
                readBack, exactSha256, readBackSha256, symbolsPlaced, netsRealized,
                canonicalRoundTripExact);
            // Rejects when any identity is empty or duplicated, when a source path reappeared, or
            // when the parsed root UUID differs from the requested root.
            if (!evidence.EveryObjectIdentityIsExplicitAndUnique
                || !evidence.SourcePathIsEmpty
                || evidence.RootSheetUuid != owned.RootSheetUuid)
            {
                return SchematicRetainedBuildResult.Rejected(
                    SchematicRetainedBuildDisposition.ReadBackRejected,
                    "Fresh read-back lost root, path-free, or object-identity evidence.");
            }

            runtime.ThrowIfCancellationRequested();
            // The source is checked again only after all build work, and failures map to
            // dispositions the same way as in the owned-input check.
            if (!request.TryValidateSource(out bindingFailure, out failureDetail))
                return SchematicRetainedBuildResult.Rejected(
                    bindingFailure == SchematicRetainedBuildBindingFailure.Cancelled
                        ? SchematicRetainedBuildDisposition.Cancelled
                        : SchematicRetainedBuildDisposition.InputRejected,
                    $"{bindingFailure}: {failureDetail}");

            var authority = new SchematicRetainedBuildAuthorityEvidence(request, evidence);
            return SchematicRetainedBuildResult.Built(
                SchematicRetainedBuildArtifact.Create(
                    exactBytes, exactSha256, evidence, authority,
                    warnings.ToImmutableArray()));
        }
        catch (OperationCanceledException) when (runtime.CancellationToken.IsCancellationRequested)
        {
            // Reached from the explicit cancellation checks, or from any
            // OperationCanceledException raised while the runtime token is cancelled.
            return SchematicRetainedBuildResult.Rejected(
                SchematicRetainedBuildDisposition.Cancelled,
                "The bound runtime cancellation token was cancelled.");
        }
    }

    private static SchematicRetainedBuildResult InputRejected(string detail)
        => SchematicRetainedBuildResult.Rejected(
            SchematicRetainedBuildDisposition.InputRejected, detail);

    /// <summary>
    /// Library symbols are not part of this test and may still be present; the asset check depends
    /// on them.
    /// </summary>
    private static bool IsEmptyInitializedDocument(Schematic schematic)
        => !schematic.AllItems().Any()
            && schematic.SymbolInstances.Count == 0
            && schematic.SheetInstances.Count == 0;

    /// <summary>
    /// Each retained asset is checked against the embedded library symbols, and the first failure
    /// sets the message and stops. Resolved assets must be present and re-serialize to exactly the
    /// retained payload and hash. Cycle-rejected or boundary-stopped assets must be absent and
    /// carry no payload or hash, and any other state fails. Finally, the resolved ids must match
    /// the embedded keys in order.
    /// </summary>
    private static bool TryValidateAssets(
        ImmutableArray<SchematicRetainedBuildAssetBinding> assets,
        IReadOnlyDictionary<string, LibSymbol> embedded,
        out string? failure)
    {
        foreach (var asset in assets)
        {
            var present = embedded.TryGetValue(asset.FullLibId, out var definition);
            switch (asset.Resolution)
            {
                case SchematicCompilerAssetResolution.Resolved:
                    if (!present || definition is null)
                    {
                        failure = $"Resolved asset '{asset.FullLibId}' is absent from the detached document.";
                        return false;
                    }

                    // Re-serializing the embedded definition and comparing both the text and its
                    // hash ties the document's copy to the payload bound earlier.
                    var payload = KicadSchSerializer.SerializeLibSymbolDefinition(definition);
                    if (!payload.Equals(asset.DefinitionPayload, StringComparison.Ordinal)
                        || !HashUtf8(payload).Equals(asset.DefinitionSha256, StringComparison.Ordinal))
                    {
                        failure = $"Resolved asset '{asset.FullLibId}' changed after finalist binding.";
                        return false;
                    }
                    break;
                case SchematicCompilerAssetResolution.RejectedCycle:
                case SchematicCompilerAssetResolution.BoundaryStopped:
                    if (present || asset.DefinitionPayload is not null
                        || asset.DefinitionSha256 is not null)
                    {
                        failure = $"Unresolved asset '{asset.FullLibId}' gained foreign payload evidence.";
                        return false;
                    }
                    break;
                default:
                    failure = $"Asset '{asset.FullLibId}' has an unknown resolution state.";
                    return false;
            }
        }

        // Resolved ids [A, B] against embedded keys enumerated as [A, B] pass, while [B, A] fails.
        // An embedded symbol with no resolved asset fails, and so does a repeated resolved id,
        // since the dictionary keys are unique.
        if (!assets.Where(asset => asset.Resolution
                == SchematicCompilerAssetResolution.Resolved)
                .Select(asset => asset.FullLibId).ToArray()
                .SequenceEqual(embedded.Keys, StringComparer.Ordinal))
        {
            failure = "Detached embedded assets do not match the exact retained resolved-asset order.";
            return false;
        }
        failure = null;
        return true;
    }

    /// <summary>
    /// Collects the root UUID, every item id and every pin id of every symbol into one list. The
    /// set counts as explicit and unique only if no id is Guid.Empty and no value repeats. For
    /// example, a root plus 3 items plus 4 pins gives 8 ids; if two share a value, Distinct yields
    /// 7 and the check fails.
    /// </summary>
    private static SchematicRetainedReadBackEvidence CreateReadBackEvidence(
        Schematic readBack, string exactSha256, string canonicalReadBackSha256,
        int symbolsPlaced, int netsRealized, bool canonicalRoundTripExact)
    {
        var ids = new List<Guid> { readBack.Uuid };
        ids.AddRange(readBack.AllItems().Select(item => item.Id));
        ids.AddRange(readBack.Symbols.SelectMany(symbol => symbol.Pins).Select(pin => pin.Id));
        var explicitAndUnique = ids.All(id => id != Guid.Empty)
            && ids.Distinct().Count() == ids.Count;
        return new SchematicRetainedReadBackEvidence(
            exactSha256, canonicalReadBackSha256, readBack.Uuid,
            readBack.Paper, readBack.IsPortraitPaper, readBack.Title,
            readBack.Date, readBack.Revision, symbolsPlaced, netsRealized,
            readBack.Symbols.Count, readBack.Wires.Count,
            readBack.Junctions.Count, readBack.Labels.Count,
            readBack.GlobalLabels.Count, readBack.HierarchicalLabels.Count,
            readBack.NoConnects.Count, readBack.Texts.Count,
            readBack.SheetInstances.Count, ids.Count,
            explicitAndUnique, canonicalRoundTripExact,
            string.IsNullOrEmpty(readBack.SourceFilePath));
    }

    private static string HashUtf8(string payload)
        => Hash(System.Text.Encoding.UTF8.GetBytes(payload));

    /// <summary>
    /// The output is a 64-character lowercase hex string, which matches the form the stored digests
    /// are compared against ordinally.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> payload)
        => Convert.ToHexStringLower(SHA256.HashData(payload));
}

/// <summary>
/// The three slots are optional, and StableIdentity is computed once in the constructor, so it
/// reflects exactly the slots passed in.
/// </summary>
internal sealed class SchematicRetainedBuildAuthorityBindings
{
    private const string IdentityPrefix = "schematic-retained-build-authority-bindings-sha256/v1:";
    internal const string MetricSlotIdentity = "schematic-readability-metric";
    internal const string PolicySlotIdentity = "schematic-readability-policy";
    internal const string EvaluatorSlotIdentity = "schematic-production-evaluator";
    /// <summary>
    /// Each placeholder identity joins a common prefix, the slot identity and a "/v1" suffix.
    /// </summary>
    internal const string MetricPlaceholderIdentity =
        "wp6a-unbound-placeholder/"
        + "schematic-readability-metric/v1";
    internal const string PolicyPlaceholderIdentity =
        "wp6a-unbound-placeholder/"
        + "schematic-readability-policy/v1";
    internal const string EvaluatorPlaceholderIdentity =
        "wp6a-unbound-placeholder/"
        + "schematic-production-evaluator/v1";

    private SchematicRetainedBuildAuthorityBindings(
        SchematicRetainedBuildIdentitySlot? metric,
        SchematicRetainedBuildIdentitySlot? policy,
        SchematicRetainedBuildIdentitySlot? evaluator)
    {
        Metric = metric;
        Policy = policy;
        Evaluator = evaluator;
        // Slots are written in the fixed order metric, policy, evaluator, and a missing slot
        // writes null in its place.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Metric?.StableIdentity);
            writer.Add(Policy?.StableIdentity);
            writer.Add(Evaluator?.StableIdentity);
        });
    }

    internal SchematicRetainedBuildIdentitySlot? Metric { get; }
    internal SchematicRetainedBuildIdentitySlot? Policy { get; }
    internal SchematicRetainedBuildIdentitySlot? Evaluator { get; }
    internal string StableIdentity { get; }

    /// <summary>
    /// Builds the default set, where each slot is a placeholder of its own kind with the matching
    /// slot and placeholder identities; this is the shape IsExactWp6APlaceholderSet checks for.
    /// </summary>
    internal static SchematicRetainedBuildAuthorityBindings CreateUnsealed()
        => new(
            SchematicRetainedBuildIdentitySlot.CreatePlaceholder(
                SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric,
                MetricSlotIdentity, MetricPlaceholderIdentity),
            SchematicRetainedBuildIdentitySlot.CreatePlaceholder(
                SchematicRetainedBuildIdentitySlotKind.ReadabilityPolicy,
                PolicySlotIdentity, PolicyPlaceholderIdentity),
            SchematicRetainedBuildIdentitySlot.CreatePlaceholder(
                SchematicRetainedBuildIdentitySlotKind.ProductionEvaluator,
                EvaluatorSlotIdentity, EvaluatorPlaceholderIdentity));

    /// <summary>
    /// Starts from the placeholder set and nulls only the named slot. For example,
    /// ReadabilityPolicy yields metric and evaluator placeholders with no policy, so the presence
    /// check then fails.
    /// </summary>
    internal static SchematicRetainedBuildAuthorityBindings CreateMissingForTest(
        SchematicRetainedBuildIdentitySlotKind missing)
    {
        var unsealed = CreateUnsealed();
        return new(
            missing == SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric
                ? null : unsealed.Metric,
            missing == SchematicRetainedBuildIdentitySlotKind.ReadabilityPolicy
                ? null : unsealed.Policy,
            missing == SchematicRetainedBuildIdentitySlotKind.ProductionEvaluator
                ? null : unsealed.Evaluator);
    }

    /// <summary>
    /// Replaces only the named slot with a bound slot carrying that kind's slot identity and a
    /// fixed bound identity; any kind outside the three throws ArgumentOutOfRangeException.
    /// </summary>
    internal static SchematicRetainedBuildAuthorityBindings CreateConcreteForTest(
        SchematicRetainedBuildIdentitySlotKind concrete)
    {
        var unsealed = CreateUnsealed();
        var binding = SchematicRetainedBuildIdentitySlot.CreateBoundForTest(
            concrete,
            concrete switch
            {
                SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric => MetricSlotIdentity,
                SchematicRetainedBuildIdentitySlotKind.ReadabilityPolicy => PolicySlotIdentity,
                SchematicRetainedBuildIdentitySlotKind.ProductionEvaluator => EvaluatorSlotIdentity,
                _ => throw new ArgumentOutOfRangeException(nameof(concrete))
            },
            "premature-concrete-test-identity/v1");
        return new(
            concrete == SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric
                ? binding : unsealed.Metric,
            concrete == SchematicRetainedBuildIdentitySlotKind.ReadabilityPolicy
                ? binding : unsealed.Policy,
            concrete == SchematicRetainedBuildIdentitySlotKind.ProductionEvaluator
                ? binding : unsealed.Evaluator);
    }

    /// <summary>
    /// Fails first with a presence reason if any slot is null. Otherwise each slot must match its
    /// kind, be an unbound placeholder, carry the expected slot and placeholder identities and have
    /// no bound identity. The reason is null only on success.
    /// </summary>
    internal bool IsExactWp6APlaceholderSet(out string? reason)
    {
        if (Metric is null || Policy is null || Evaluator is null)
        {
            reason = "Every WP6A metric, policy, and evaluator placeholder slot must be present.";
            return false;
        }

        var exact = IsExactPlaceholder(Metric,
            SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric,
            MetricSlotIdentity, MetricPlaceholderIdentity)
            && IsExactPlaceholder(Policy,
                SchematicRetainedBuildIdentitySlotKind.ReadabilityPolicy,
                PolicySlotIdentity, PolicyPlaceholderIdentity)
            && IsExactPlaceholder(Evaluator,
                SchematicRetainedBuildIdentitySlotKind.ProductionEvaluator,
                EvaluatorSlotIdentity, EvaluatorPlaceholderIdentity);
        reason = exact
            ? null
            : "WP6A cannot bind or impersonate a concrete metric, policy, or production evaluator identity.";
        return exact;
    }

    /// <summary>
    /// All identity comparisons are ordinal, so casing or culture differences count as mismatches.
    /// </summary>
    private static bool IsExactPlaceholder(
        SchematicRetainedBuildIdentitySlot slot,
        SchematicRetainedBuildIdentitySlotKind kind,
        string slotIdentity,
        string placeholderIdentity)
        => slot.Kind == kind
            && slot.BindingState == SchematicRetainedBuildIdentityBindingState.UnboundPlaceholder
            && slot.SlotIdentity.Equals(slotIdentity, StringComparison.Ordinal)
            && slot.BoundIdentity is null
            && slot.PlaceholderIdentity.Equals(placeholderIdentity, StringComparison.Ordinal);
}

/*
 * Re-verifies a persisted qualified schematic package, given as a map from relative path to exact
 * bytes, and returns either a complete read model or an invalid result carrying an issue code, an
 * optional path and a diagnostic. Paths are normalized first; then the manifest is decoded
 * canonically, checked against its seal, and checked against fixed policy identities. After that
 * the reader verifies the selection snapshot and re-derives its winner, checks that the file set
 * is closed, checks the assets, rebuilds the artifact bundle and runs a strict read-back. Last,
 * every semantic hash and evidence record is recomputed from the freshly parsed model. Checks run
 * in a fixed order and the first failure is returned, because each later stage relies on values an
 * earlier stage has already proven. The only shared state is the read-only strict UTF-8 encoding.
 */
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.IO;
using TorlaVo.Core.Rendering;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace TorlaVo.AI.Ir;
internal static class SchematicQualifiedArtifactPackageReader
{
    /// <summary>
    /// Decodes with throwOnInvalidBytes set, so malformed UTF-8 raises DecoderFallbackException
    /// rather than being replaced with substitution characters; every decoding site in this class
    /// catches that exception and turns it into an issue code.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Refuses a package whose CanPublish is false before looking at any bytes. Otherwise it
    /// rebuilds the path-to-bytes map and delegates to the byte-map overload, so both entry points
    /// share every later check.
    /// </summary>
    internal static SchematicQualifiedArtifactReadResult Read(
        SchematicQualifiedArtifactPackage package,
        string? expectedQualifiedInputIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!package.CanPublish)
        {
            return Invalid(SchematicQualifiedArtifactReadIssueCode.AuthorityBindingMismatch, null,
                "The in-memory package is foreign, stale, or no longer backed by its authentic S2 authority.");
        }

        // Keys use ordinal comparison. ToDictionary throws ArgumentException when two files share
        // a RelativePath, so that case ends as an exception rather than as a DuplicatePackagePath
        // result.
        return Read(
            package.Files.ToDictionary(static file => file.RelativePath, static file => file.ExactBytes.AsMemory(), StringComparer.Ordinal),
            expectedQualifiedInputIdentity);
    }

    /// <summary>
    /// Each stage returns at the first failure. A null expectedQualifiedInputIdentity skips only
    /// the logical-root binding inside the envelope check; every other check still runs.
    /// </summary>
    internal static SchematicQualifiedArtifactReadResult Read(
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> packageFiles,
        string? expectedQualifiedInputIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(packageFiles);
        // Path normalization runs before any lookup, so every later ordinal TryGetValue and the
        // closure check work on paths that are valid and free of case collisions.
        if (!TryNormalizeFiles(packageFiles, out var files, out var normalizationIssue)) return normalizationIssue!;

        if (!files!.TryGetValue("qualified-schematic-manifest.json", out var manifestBytes))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.MissingManifest, "qualified-schematic-manifest.json", "The canonical S3 manifest is absent.");

        SchematicQualifiedArtifactManifestDocument manifestDocument;
        // DeserializeCanonical throws JsonException both for malformed JSON and for bytes that
        // parse but are not canonical, and DecoderFallbackException for invalid UTF-8. Any other
        // exception type propagates to the caller.
        try { manifestDocument = DeserializeCanonical<SchematicQualifiedArtifactManifestDocument>(manifestBytes); }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            return Invalid(SchematicQualifiedArtifactReadIssueCode.ManifestInvalidOrNonCanonical, "qualified-schematic-manifest.json",
                $"The S3 manifest is malformed or non-canonical ({exception.GetType().Name}).");
        }
        // The seal only proves that the body and its stored hash agree. The envelope check that
        // follows is what ties the body to the expected policies and input.
        if (CanonicalDesignJson.ComputeHash(manifestDocument.Body) != manifestDocument.BodyHash)
            return Invalid(SchematicQualifiedArtifactReadIssueCode.ManifestSealMismatch, "qualified-schematic-manifest.json",
                "The S3 manifest body does not reproduce its seal.");
        if (!ValidateManifestEnvelope(manifestDocument.Body, expectedQualifiedInputIdentity))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.AuthorityBindingMismatch, "qualified-schematic-manifest.json",
                "The manifest schema, production policies, qualification level, or logical-root binding is foreign.");

        var manifest = manifestDocument.Body;
        // The snapshot path comes from the manifest, which the envelope check has already pinned
        // to one fixed name. The exact-byte hash is compared before parsing, so altered bytes are
        // rejected without being deserialized; a missing file short-circuits the hash.
        if (!files.TryGetValue(manifest.SelectionSnapshotRelativePath, out var snapshotBytes)
            || ArtifactHash.Compute(snapshotBytes.Span) != manifest.SelectionSnapshotExactBytesHash)
        {
            return Invalid(SchematicQualifiedArtifactReadIssueCode.SnapshotMissingOrInvalid, manifest.SelectionSnapshotRelativePath,
                "The exact detached selection snapshot is missing or altered.");
        }
        SchematicQualifiedSelectionSnapshotDocument snapshotDocument;
        try { snapshotDocument = DeserializeCanonical<SchematicQualifiedSelectionSnapshotDocument>(snapshotBytes); }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            return Invalid(SchematicQualifiedArtifactReadIssueCode.SnapshotMissingOrInvalid, manifest.SelectionSnapshotRelativePath,
                $"The detached selection snapshot is malformed or non-canonical ({exception.GetType().Name}).");
        }
        // The snapshot body is structurally valid by this point. ValidateSnapshot also cross-binds
        // it to the manifest and independently recomputes the winner.
        if (!ValidateSnapshot(snapshotDocument, manifest))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.SnapshotSealOrSelectionMismatch, manifest.SelectionSnapshotRelativePath,
                "The snapshot seal, census, or independently recomputed winner is inconsistent.");

        // The expected set is built from the manifest, so this step must follow manifest
        // validation. Because normalization already made the keys unique, SetEquals detects
        // exactly the files that are missing or extra.
        if (!ExpectedPackagePaths(manifest).SetEquals(files.Keys))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.PackageFileClosureMismatch, null,
                "The package contains a missing, extra, renamed, or case-colliding file.");
        // Assets are checked for exact bytes and canonical form here. ValidateAssetBindings later
        // relies on that canonical form when it compares hashes of re-serialized definitions.
        if (!ValidateAssets(manifest.Assets, files, out var assetDiagnostic))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.AssetPayloadMismatch, null, assetDiagnostic!);
        // The bundle out value is used with the null-forgiving operator only after this returns
        // true.
        if (!TryCreateArtifactBundle(manifest, files, out var bundle))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.ArtifactPayloadMismatch, null,
                "The selected schematic byte roster does not reproduce the manifest byte-set hash.");

        // The read-back parses and re-serializes the bundle. Only a complete read-back yields the
        // model that every semantic check below uses.
        var readBack = SchematicArtifactBundleReader.Read(bundle!);
        if (!readBack.IsComplete)
            return Invalid(SchematicQualifiedArtifactReadIssueCode.StrictArtifactReadBackFailed, manifest.RootRelativePath,
                "The persisted schematic hierarchy fails strict canonical read-back.");

        // Read-back has already strictly parsed and exactly serialized every artifact. Stop at the first
        // semantic defect from this point onward.
        var fresh = readBack.RequireModel();
        // Compares the manifest assets with the symbol definitions embedded in the freshly parsed
        // screens and with the footprints referenced by placed symbols.
        if (!ValidateAssetBindings(manifest.Assets, fresh))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.AssetBindingMismatch, manifest.RootRelativePath,
                "The exact symbol/footprint assets do not match the definitions and assignments in the persisted hierarchy.");
        if (!ValidateScreensAndOccurrences(manifest, fresh))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.StrictArtifactReadBackFailed, manifest.RootRelativePath,
                "The explicit root, physical-screen roster, or occurrence aliases changed after persistence.");
        // The semantic hash is recomputed with the factory's hash function over the fresh model
        // and must equal the manifest value exactly.
        if (SchematicQualifiedArtifactPackageFactory.ComputeParsedSemanticHash(fresh) != manifest.ParsedSemanticHash)
            return Invalid(SchematicQualifiedArtifactReadIssueCode.SemanticHashMismatch, manifest.RootRelativePath,
                "Freshly parsed screen semantics do not reproduce the manifest hash.");
        // The resolved hierarchy is built once and shared by the connectivity hash and the
        // protected-rule census.
        var hierarchy = fresh.CreateResolvedHierarchy();
        if (SchematicQualifiedArtifactPackageFactory.ComputeConnectivityHash(hierarchy) != manifest.ConnectivityHash)
            return Invalid(SchematicQualifiedArtifactReadIssueCode.ConnectivityHashMismatch, manifest.RootRelativePath,
                "Fresh hierarchy connectivity does not reproduce the manifest hash.");
        if (!ValidateProtectedCensus(manifest.ProtectedRuleCensus, hierarchy))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.ProtectedRuleCensusMismatch, manifest.RootRelativePath,
                "Fresh read-back does not reproduce the exact clean protected-v2 execution census.");
        if (!ValidateOccurrenceEvidence(manifest, fresh))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.OccurrenceEvidenceMismatch, manifest.RootRelativePath,
                "Fresh renderer-qualified text/wire and field-owner evidence changed after persistence.");
        // Uses the snapshot body that was validated earlier. Its candidate ids are known to be
        // distinct, which ValidateSelectedEvidence relies on.
        if (!ValidateSelectedEvidence(manifest, snapshotDocument.Body))
            return Invalid(SchematicQualifiedArtifactReadIssueCode.SelectedEvidenceMismatch, manifest.SelectionSnapshotRelativePath,
                "The selected candidate, hard gates, artifact binding, or ranking key is inconsistent.");

        // Besides the parsed documents and models, the result carries the hash of the exact
        // manifest bytes as read.
        return SchematicQualifiedArtifactReadResult.Complete(new SchematicQualifiedArtifactReadModel(
            manifestDocument,
            snapshotDocument,
            bundle!,
            fresh,
            ArtifactHash.Compute(manifestBytes.Span)));
    }

    /// <summary>
    /// Decodes strictly, deserializes, re-serializes and compares the result byte for byte with the
    /// input. Example: a document that parses to the same value but is laid out differently from
    /// the serializer's own output, even by one byte, fails SequenceEqual and raises JsonException,
    /// which callers report as malformed or non-canonical.
    /// </summary>
    private static T DeserializeCanonical<T>(ReadOnlyMemory<byte> exactBytes)
    {
        var value = CanonicalDesignJson.Deserialize<T>(StrictUtf8.GetString(exactBytes.Span));
        if (!CanonicalDesignJson.SerializeToUtf8Bytes(value).AsSpan().SequenceEqual(exactBytes.Span))
            throw new JsonException("Document bytes are not canonical for the declared schema.");
        return value;
    }

    /// <summary>
    /// A pure predicate with ordinal comparisons against fixed literals, plus two identities
    /// computed at read time: the compiler invocation and the renderer geometry. A package recorded
    /// under any other policy set is refused. The generation instant must parse in round-trip "O"
    /// format with a zero offset. For example, an instant ending in "Z" passes, while one ending in
    /// "+02:00" parses but fails the offset test.
    /// </summary>
    private static bool ValidateManifestEnvelope(SchematicQualifiedArtifactManifestBody body, string? expectedQualifiedInputIdentity) =>
        body.SchemaId.Equals("torlavo.schematic-qualified-artifact-manifest", StringComparison.Ordinal)
        && body.SchemaVersion == 1
        && body.GenerationMode.Equals("production-finalist-static-engine", StringComparison.Ordinal)
        && body.QualificationLevel.Equals("schematic-qualified-production-v1", StringComparison.Ordinal)
        && DateTimeOffset.TryParseExact(body.GenerationInstantUtc, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var generatedAt)
        && generatedAt.Offset == TimeSpan.Zero
        && (expectedQualifiedInputIdentity is null
            || body.QualifiedLogicalInputIdentity.Equals(expectedQualifiedInputIdentity, StringComparison.Ordinal))
        && body.SelectionSnapshotRelativePath.Equals("selection-snapshot.json", StringComparison.Ordinal)
        && body.Runtime.EnginePolicyIdentity.Equals("schematic-production-finalist-engine/write-free-v1", StringComparison.Ordinal)
        && body.Runtime.FrontierIssuerPolicyIdentity.Equals("schematic-production-finalist-frontier-issuer/v1", StringComparison.Ordinal)
        && body.Runtime.MaterializerPolicyIdentity.Equals("schematic-production-finalist-materializer/flat-v1", StringComparison.Ordinal)
        && body.Runtime.RuntimePolicyIdentity.Equals("schematic-production-build-runtime/v1", StringComparison.Ordinal)
        && body.Runtime.PlannerAdapterIdentity.Equals("connector-anchored-layout-planner-production-adapter/v1", StringComparison.Ordinal)
        && body.Runtime.PlannerPolicyIdentity.Equals("connector-anchored-layout-planner/v1", StringComparison.Ordinal)
        && body.Runtime.ParserIdentity.Equals("kicad-sch-parser/pcba-core-v1", StringComparison.Ordinal)
        && body.Runtime.SerializerIdentity.Equals("kicad-sch-serializer/pcba-core-v1", StringComparison.Ordinal)
        && body.Runtime.ProductionEvaluatorIdentity.Equals("schematic-production-finalist-evaluator/v1", StringComparison.Ordinal)
        && body.Runtime.ProtectedReadabilityPolicyIdentity.Equals("schematic-protected-readability/v2", StringComparison.Ordinal)
        && body.Runtime.OccurrenceMetricIdentity.Equals("schematic-production-occurrence-readability-metric/shadow-v1", StringComparison.Ordinal)
        && body.Runtime.OccurrencePolicyIdentity.Equals("schematic-production-occurrence-readability-policy/v3", StringComparison.Ordinal)
        && body.Runtime.SelectionPolicyIdentity.Equals("schematic-finalist-selector/hard-first-human-like-v1", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(body.Runtime.RuntimeStableIdentity)
        && body.Runtime.CompilerInvocationIdentity.Equals(SchematicPlanExecutionPolicyFactory.CreateFoundation().BuildInvocation.StableIdentity, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(body.Runtime.PostprocessContextIdentity)
        && body.Runtime.RendererGeometryIdentity.Equals(SchematicReadabilityGeometryIdentity.Current.IdentitySha256, StringComparison.Ordinal)
        && body.Runtime.HumanLikeMetricIdentity.Equals("schematic-production-human-like-final-state/v2", StringComparison.Ordinal)
        && body.Runtime.AggregateDqaMetricIdentity.Equals("schematic-hierarchy-dqa/generated-profile-v1", StringComparison.Ordinal);

    /// <summary>
    /// First checks seals, counts and authority; then re-derives the winner from the ranking and
    /// requires that both the snapshot and the manifest name it.
    /// </summary>
    private static bool ValidateSnapshot(
        SchematicQualifiedSelectionSnapshotDocument document,
        SchematicQualifiedArtifactManifestBody manifest)
    {
        var body = document.Body;
        // The body hash must reproduce, and it must match the hash the manifest records. The
        // counts are decimal strings parsed with NumberStyles.None, which accepts digits only, so
        // signs and whitespace fail. The total must equal the listed candidates plus the omitted
        // count, and the omitted count must be zero. For example, total "5", five candidates and
        // omitted "0" pass; total "6" with omitted "1" satisfies the sum but fails the zero check.
        // Candidate ids must also be ordinally distinct.
        if (CanonicalDesignJson.ComputeHash(body) != document.BodyHash
            || document.BodyHash != manifest.SelectionSnapshotBodyHash
            || !body.SchemaId.Equals("torlavo.schematic-finalist-selection-snapshot.persisted", StringComparison.Ordinal)
            || body.SchemaVersion != 1
            || body.SourceSnapshotHash != manifest.SourceSelectionSnapshotHash
            || !body.ProductionAuthorized || !body.SourceWasCurrentAtCapture
            || body.Authority.AuthorityClass != SchematicFinalistProductionAuthorityClass.Production
            || body.Authority.MissingBindings.Count != 0
            || body.Issues.Count != 0
            || body.Disposition != SchematicQualifiedSelectionSnapshotDisposition.ProductionAuthorized
            || !BigInteger.TryParse(
                body.TotalCandidateCountDecimal,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var declaredTotal)
            || !BigInteger.TryParse(
                body.OmittedCandidateCountDecimal,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var declaredOmitted)
            || declaredTotal != body.Candidates.Count + declaredOmitted
            || declaredOmitted != BigInteger.Zero
            || body.FirstOmittedCandidateId is not null
            || body.Candidates.Select(static candidate => candidate.CandidateId).Distinct(StringComparer.Ordinal).Count() != body.Candidates.Count
            || !ValidateSnapshotAuthority(body, manifest))
        {
            return false;
        }

        // Among selected, eligible candidates that have a ranking, the order is: lowest human-like
        // penalty, then highest aggregate DQA, then smallest paper area, occupied area and wire
        // length, then candidate id. Example: A and B both have penalty 3, A has DQA 900 and B has
        // 950, so B wins on the descending DQA key. The id key breaks every remaining tie, because
        // ids are distinct.
        var winner = body.Candidates
            .Where(static candidate => candidate.Disposition == SchematicQualifiedSelectionSnapshotCandidateDisposition.Selected
                                       && candidate.SourceDisposition == SchematicQualifiedSnapshotRankDisposition.Eligible
                                       && candidate.Ranking is not null)
            .OrderBy(static candidate => candidate.Ranking!.HumanLikePenalty)
            .ThenByDescending(static candidate => candidate.Ranking!.AggregateDqaMilli)
            .ThenBy(static candidate => candidate.Ranking!.PaperAreaSquareIu)
            .ThenBy(static candidate => candidate.Ranking!.OccupiedAreaSquareIu)
            .ThenBy(static candidate => candidate.Ranking!.WireLengthIu)
            .ThenBy(static candidate => candidate.CandidateId, StringComparer.Ordinal)
            .FirstOrDefault();
        // Fails when no candidate qualifies or when the snapshot stores no selection key.
        if (winner is null || body.SelectionKey is null)
            return false;
        // Rebuilds the key from the recomputed winner so that it can be compared with the stored
        // keys.
        var selectionKey = new SchematicQualifiedSnapshotSelectionKey(
                winner.Ranking!.HumanLikePenalty,
                winner.Ranking.AggregateDqaMilli,
                winner.Ranking.PaperAreaSquareIu,
                winner.Ranking.OccupiedAreaSquareIu,
                winner.Ranking.WireLengthIu,
                winner.CandidateId);
        // Both the snapshot and the manifest must name the same winner, representative and key,
        // which binds the two documents to one selection.
        return string.Equals(body.SelectedCandidateId, winner.CandidateId, StringComparison.Ordinal)
               && string.Equals(body.SelectedRepresentativeCandidateId, winner.RepresentativeCandidateId, StringComparison.Ordinal)
               && body.SelectionKey == selectionKey
               && manifest.SelectedCandidateId.Equals(winner.CandidateId, StringComparison.Ordinal)
               && manifest.SelectedRepresentativeCandidateId.Equals(winner.RepresentativeCandidateId, StringComparison.Ordinal)
               && manifest.SelectionKey == selectionKey;
    }

    /// <summary>
    /// Binds each snapshot authority field to the corresponding manifest runtime identity or fixed
    /// metric literal. The hard-gate policy list must match the evaluator's current list in the
    /// same order.
    /// </summary>
    private static bool ValidateSnapshotAuthority(SchematicQualifiedSelectionSnapshotBody body, SchematicQualifiedArtifactManifestBody manifest)
    {
        var authority = body.Authority;
        // Projects the current policies to gate and checker pairs so that SequenceEqual can
        // compare them element by element, with order included.
        var policies = SchematicProductionFinalistEvaluator.CurrentHardGatePolicies
            .Select(static policy => new SchematicQualifiedSnapshotHardGatePolicy(policy.Gate, policy.CheckerIdentity))
            .ToArray();
        // The manifest occurrence paths are sorted ordinally, so the authority must list the same
        // paths in sorted order.
        var occurrencePaths = manifest.Occurrences.Select(static occurrence => occurrence.OccurrencePath).Order(StringComparer.Ordinal).ToArray();
        return body.SelectorPolicyIdentity.Equals("schematic-finalist-selector/hard-first-human-like-v1", StringComparison.Ordinal)
               && !string.IsNullOrWhiteSpace(body.SourceRequestIdentity)
               && !string.IsNullOrWhiteSpace(body.SourceSnapshotStableIdentity)
               && !string.IsNullOrWhiteSpace(body.SourceFrontierStableIdentity)
               && !string.IsNullOrWhiteSpace(body.SourceResultStableIdentity)
               && authority.AuthorityClass == SchematicFinalistProductionAuthorityClass.Production
               && string.Equals(authority.QualifiedInputRootIdentity, manifest.QualifiedLogicalInputIdentity, StringComparison.Ordinal)
               && string.Equals(authority.RuntimeIdentity, manifest.Runtime.RuntimePolicyIdentity, StringComparison.Ordinal)
               && string.Equals(authority.ParserIdentity, manifest.Runtime.ParserIdentity, StringComparison.Ordinal)
               && string.Equals(authority.SerializerIdentity, manifest.Runtime.SerializerIdentity, StringComparison.Ordinal)
               && string.Equals(authority.ProtectedReadabilityPolicyIdentity, manifest.Runtime.ProtectedReadabilityPolicyIdentity, StringComparison.Ordinal)
               && string.Equals(authority.ProductionTextWireMetricIdentity, manifest.Runtime.OccurrenceMetricIdentity, StringComparison.Ordinal)
               && string.Equals(authority.ProductionTextWirePolicyIdentity, manifest.Runtime.OccurrencePolicyIdentity, StringComparison.Ordinal)
               && string.Equals(authority.ProductionEvaluatorIdentity, manifest.Runtime.ProductionEvaluatorIdentity, StringComparison.Ordinal)
               && authority.HardGatePolicies.SequenceEqual(policies)
               && string.Equals(authority.OccurrencePathSchemeIdentity, manifest.OccurrencePathSchemeIdentity, StringComparison.Ordinal)
               && string.Equals(authority.RootOccurrencePath, manifest.RootOccurrencePath, StringComparison.Ordinal)
               && authority.OccurrencePaths.SequenceEqual(occurrencePaths, StringComparer.Ordinal)
               && string.Equals(authority.RankingPolicyIdentity, "schematic-finalist-selector/hard-first-human-like-v1", StringComparison.Ordinal)
               && string.Equals(authority.HumanLikeMetricIdentity, "schematic-production-human-like-final-state/v2", StringComparison.Ordinal)
               && string.Equals(authority.AggregateDqaMetricIdentity, "schematic-hierarchy-dqa/generated-profile-v1", StringComparison.Ordinal)
               && string.Equals(authority.PaperAreaMetricIdentity, "schematic-production-paper-area/occurrence-sum-v1", StringComparison.Ordinal)
               && string.Equals(authority.OccupiedAreaMetricIdentity, "schematic-production-visible-occupied-area/occurrence-union-v1", StringComparison.Ordinal)
               && string.Equals(authority.WireEconomyMetricIdentity, "schematic-production-wire-manhattan-length/occurrence-sum-v1", StringComparison.Ordinal)
               && authority.MissingBindings.Count == 0;
    }

    /// <summary>
    /// The expected closure is the manifest, the snapshot, every artifact file under the
    /// "artifacts/" prefix and every asset path. For example, an artifact listed as "sheets/a" is
    /// expected at "artifacts/sheets/a".
    /// </summary>
    private static HashSet<string> ExpectedPackagePaths(SchematicQualifiedArtifactManifestBody manifest)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal)
        {
            "qualified-schematic-manifest.json",
            manifest.SelectionSnapshotRelativePath
        };
        paths.UnionWith(manifest.ArtifactFiles.Select(static file => "artifacts/" + file.RelativePath));
        paths.UnionWith(manifest.Assets.Select(static asset => asset.RelativePath));
        return paths;
    }

    private static bool ValidateAssets(
        IReadOnlyList<SchematicQualifiedAssetManifest> assets,
        Dictionary<string, ReadOnlyMemory<byte>> files,
        out string? diagnostic)
    {
        // OrderBy is stable, so a list already sorted by kind and then FullLibId equals its sorted
        // copy; any out-of-order pair fails this comparison.
        if (!assets.SequenceEqual(assets.OrderBy(static asset => asset.AssetKind, StringComparer.Ordinal)
                .ThenBy(static asset => asset.FullLibId, StringComparer.Ordinal)))
        {
            diagnostic = "The asset manifest contains duplicate identities or paths.";
            return false;
        }
        // The tuple Distinct compares both strings with default, ordinal equality. Duplicate
        // identities and duplicate relative paths are checked separately.
        if (assets.Select(static asset => (asset.AssetKind, asset.FullLibId)).Distinct().Count() != assets.Count
            || assets.Select(static asset => asset.RelativePath).Distinct(StringComparer.Ordinal).Count() != assets.Count)
        {
            diagnostic = "The asset manifest contains duplicate identities or paths.";
            return false;
        }

        foreach (var asset in assets)
        {
            // The extension follows the kind; kinds that are neither known one are rejected in the
            // next condition before the extension matters.
            var symbol = asset.AssetKind.Equals("kicad-embedded-symbol-definition", StringComparison.Ordinal);
            var footprint = asset.AssetKind.Equals("kicad-footprint-definition", StringComparison.Ordinal);
            var extension = symbol ? ".kicad_sym" : ".kicad_mod";
            // The && binds tighter than ||, so the first clause rejects an unknown kind. FullLibId
            // must contain a colon, the length must be positive, and the path must equal the
            // factory's content-addressed path for this kind, identity and extension.
            if (!symbol && !footprint
                || !asset.FullLibId.Contains(':', StringComparison.Ordinal)
                || asset.ByteLength <= 0
                || !asset.RelativePath.Equals(SchematicQualifiedArtifactPackageFactory.AssetPath(asset.AssetKind, asset.FullLibId, extension), StringComparison.Ordinal))
            {
                diagnostic = $"Asset '{asset.FullLibId}' has a foreign kind, identity, size, or content-addressed path.";
                return false;
            }
            // Presence, length and exact hash are all checked before any decoding.
            if (!files.TryGetValue(asset.RelativePath, out var assetBytes)
                || assetBytes.Length != asset.ByteLength
                || ArtifactHash.Compute(assetBytes.Span) != asset.ExactBytesHash)
            {
                diagnostic = $"Asset '{asset.FullLibId}' is missing or altered.";
                return false;
            }
            try
            {
                // Strict decoding means invalid UTF-8 lands in the catch below as
                // DecoderFallbackException.
                var text = StrictUtf8.GetString(assetBytes.Span);
                if (symbol)
                {
                    // The parsed name must equal the whole FullLibId, and re-serializing must
                    // reproduce the text exactly. This canonical form is what makes the hashes in
                    // ValidateAssetBindings comparable.
                    var parsed = KicadSchParser.ParseLibSymbolDefinition(text);
                    if (!parsed.Name.Equals(asset.FullLibId, StringComparison.Ordinal)
                        || !KicadSchSerializer.SerializeLibSymbolDefinition(parsed).Equals(text, StringComparison.Ordinal))
                    {
                        diagnostic = $"Symbol asset '{asset.FullLibId}' is non-canonical or renamed.";
                        return false;
                    }
                }
                else if (footprint)
                {
                    var parsed = KicadModParser.Parse(text);
                    // The expected footprint id is everything after the first colon. For example,
                    // "Lib:Name" gives "Name", and "A:B:C" gives "B:C".
                    var expectedLibraryId = asset.FullLibId[(asset.FullLibId.IndexOf(':', StringComparison.Ordinal) + 1)..];
                    if (!parsed.LibraryId.Equals(expectedLibraryId, StringComparison.Ordinal)
                        || !KicadModSerializer.Serialize(parsed).Equals(text, StringComparison.Ordinal))
                    {
                        diagnostic = $"Footprint asset '{asset.FullLibId}' is non-canonical or renamed.";
                        return false;
                    }
                }
            }
            catch (Exception exception) when (exception is DecoderFallbackException or ParseException or FormatException or InvalidOperationException)
            {
                diagnostic = $"Asset '{asset.FullLibId}' cannot be parsed exactly ({exception.GetType().Name}).";
                return false;
            }
        }
        diagnostic = null;
        return true;
    }

    /// <summary>
    /// Parses every screen fresh and collects two things: each embedded symbol definition, keyed by
    /// name with the hash of its re-serialized text, and each footprint referenced by a placed
    /// symbol. A name embedded in several screens must serialize identically every time, or the
    /// check fails.
    /// </summary>
    private static bool ValidateAssetBindings(
        IReadOnlyList<SchematicQualifiedAssetManifest> assets,
        SchematicArtifactBundleReadModel readBack)
    {
        var embeddedSymbols = new Dictionary<string, ArtifactHash>(StringComparer.Ordinal);
        var referencedFootprints = new HashSet<string>(StringComparer.Ordinal);
        foreach (var screen in readBack.Screens)
        {
            var fresh = readBack.ParseFresh(screen.RelativePath);
            foreach (var (key, value) in fresh.LibSymbols)
            {
                // The ValidateAssets check has already shown that each symbol asset equals its own
                // canonical serialization. So this hash matches the asset's exact-byte hash only
                // when the embedded definition is the same.
                var hash = ArtifactHash.Compute(Encoding.UTF8.GetBytes(KicadSchSerializer.SerializeLibSymbolDefinition(value)));
                if (embeddedSymbols.TryGetValue(key, out var existing) && existing != hash)
                    return false;
                embeddedSymbols[key] = hash;
            }
            // Blank footprint values are skipped, so symbols without a footprint add nothing to
            // the referenced set.
            referencedFootprints.UnionWith(fresh.Symbols.Select(static symbol => symbol.Footprint).Where(static fullLibId => !string.IsNullOrWhiteSpace(fullLibId))!);
        }

        var expectedEmbedded = assets
            .Where(static asset => asset.AssetKind.Equals("kicad-embedded-symbol-definition", StringComparison.Ordinal))
            .OrderBy(static asset => asset.FullLibId, StringComparer.Ordinal)
            .ToArray();
        var expectedFootprints = assets
            .Where(static asset => asset.AssetKind.Equals("kicad-footprint-definition", StringComparison.Ordinal))
            .OrderBy(static asset => asset.FullLibId, StringComparer.Ordinal)
            .ToArray();
        // Both the symbol names and the footprint ids must match exactly, with none extra and none
        // missing. The indexer in the second clause cannot miss, because the first clause has
        // already proven that the key sets are equal.
        return expectedEmbedded.Select(static asset => asset.FullLibId).SequenceEqual(embeddedSymbols.Keys.Order(StringComparer.Ordinal), StringComparer.Ordinal)
               && expectedEmbedded.All(asset => embeddedSymbols[asset.FullLibId] == asset.ExactBytesHash)
               && expectedFootprints.Select(static asset => asset.FullLibId).SequenceEqual(referencedFootprints.Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// Each manifest artifact must be present under "artifacts/" with matching length and hash. Its
    /// bytes are copied into the bundle under the unprefixed path, and the bundle's computed
    /// byte-set hash must equal the manifest's. ArgumentException from building the bundle maps to
    /// false.
    /// </summary>
    private static bool TryCreateArtifactBundle(
        SchematicQualifiedArtifactManifestBody manifest,
        Dictionary<string, ReadOnlyMemory<byte>> files,
        out SchematicArtifactBundle? bundle)
    {
        try
        {
            var entries = new List<SchematicArtifactFile>(manifest.ArtifactFiles.Count);
            foreach (var file in manifest.ArtifactFiles)
            {
                var full = "artifacts/" + file.RelativePath;
                if (!files.TryGetValue(full, out var bytes) || bytes.Length != file.ByteLength
                    || ArtifactHash.Compute(bytes.Span) != file.ExactBytesHash)
                {
                    bundle = null;
                    return false;
                }
                entries.Add(new SchematicArtifactFile(file.RelativePath, bytes.ToArray()));
            }
            bundle = new SchematicArtifactBundle(manifest.RootRelativePath, entries);
            // On a hash mismatch the bundle stays assigned while the method returns false; the
            // caller uses it only after a true result.
            return bundle.OutputByteSetHash == manifest.OutputByteSetHash;
        }
        catch (ArgumentException)
        {
            bundle = null;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the screen and occurrence rows from the read-back in read-back order, with the root
    /// UUID in hyphenated "D" format. It compares them element by element, so both the order and
    /// the content must match the manifest. The occurrence path scheme must be the one fixed
    /// literal.
    /// </summary>
    private static bool ValidateScreensAndOccurrences(SchematicQualifiedArtifactManifestBody manifest, SchematicArtifactBundleReadModel readBack)
    {
        var materializedScreens = readBack.Screens.Select(screen => new SchematicQualifiedScreenManifest(
            screen.RelativePath,
            screen.RootUuid.ToString("D"),
            screen.ScreenIdentity,
            screen.ExactBytesHash,
            screen.StableIdentity)).ToArray();
        var materializedOccurrences = readBack.OccurrenceMaterialization.Aliases.Select(alias => new SchematicQualifiedOccurrenceManifest(
            alias.OccurrencePath,
            alias.MaterializedScreenIdentity)).ToArray();
        return manifest.RootRelativePath.Equals(readBack.Bundle.RootRelativePath, StringComparison.Ordinal)
               && manifest.RootOccurrencePath.Equals(readBack.OccurrenceExpectation.RootOccurrencePath, StringComparison.Ordinal)
               && manifest.OccurrencePathSchemeIdentity.Equals("schematic-occurrence/root-schematic-and-sheet-symbol-uuid/v1", StringComparison.Ordinal)
               && manifest.Screens.SequenceEqual(materializedScreens)
               && manifest.Occurrences.SequenceEqual(materializedOccurrences);
    }

    /// <summary>
    /// Re-evaluates the protected readability policy under the Generated profile on the resolved
    /// hierarchy. Both censuses must be clean, and their canonical hashes must be equal, which
    /// compares the whole projected structure.
    /// </summary>
    private static bool ValidateProtectedCensus(
        SchematicProtectedRuleExecutionCensus expected,
        TorlaVo.Core.Model.Schematic.Schematic resolved)
    {
        var protectedSettings = new Core.DesignQuality.QualitySettings
        {
            Profile = Core.DesignQuality.QualityProfile.Generated
        };
        var actual = AI.Design.Verification.SchematicProtectedRuleExecutionProjection.Project(
            Core.DesignQuality.SchematicProtectedReadabilityPolicy.EvaluateAuthority(
                resolved,
                protectedSettings));
        return expected.IsClean
               && actual.IsClean
               && CanonicalDesignJson.ComputeHash(expected) == CanonicalDesignJson.ComputeHash(actual);
    }

    /// <summary>
    /// Rebuilds the readability scene from the occurrence inputs with pinned render settings and
    /// the manifest's root occurrence path. The result must be hard-clean, and its projection must
    /// hash to the same value as the manifest's occurrence evidence.
    /// </summary>
    private static bool ValidateOccurrenceEvidence(SchematicQualifiedArtifactManifestBody manifest, SchematicArtifactBundleReadModel readBack)
    {
        var fresh = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(
            SchematicReadabilitySceneBuilder.Build(
                readBack.CreateOccurrenceInputs(),
                SchematicRenderSettings.PinnedReadabilityV1,
                readBack.OccurrenceExpectation.RootOccurrencePath));
        var projected = SchematicQualifiedArtifactPackageFactory.ProjectOccurrence(fresh);
        return fresh.IsHardClean && CanonicalDesignJson.ComputeHash(projected) == CanonicalDesignJson.ComputeHash(manifest.OccurrenceReadability);
    }

    /// <summary>
    /// SingleOrDefault cannot see two matches here, because ValidateSnapshot has already proven
    /// that candidate ids are distinct. The row count must equal the number of enum gate values
    /// with no repeated gate, and every row must be Exact with evidence.
    /// </summary>
    private static bool ValidateSelectedEvidence(SchematicQualifiedArtifactManifestBody manifest, SchematicQualifiedSelectionSnapshotBody snapshot)
    {
        var selected = snapshot.Candidates.SingleOrDefault(candidate =>
            string.Equals(candidate.CandidateId, snapshot.SelectedCandidateId, StringComparison.Ordinal));
        if (selected?.Artifact is null || selected.Ranking is null || selected.EvidenceIdentity is null
            || selected.HardGates.Count != Enum.GetValues<SchematicFinalistHardGate>().Length
            || selected.HardGates.Any(static row => row.Status != SchematicQualifiedSnapshotHardGateStatus.Exact || row.EvidenceIdentity is null)
            || selected.HardGates.Select(static row => row.Gate).Distinct().Count() != selected.HardGates.Count
            || selected.MissingHardGates.Count != 0)
        {
            return false;
        }

        var policies = snapshot.Authority.HardGatePolicies.ToDictionary(static policy => policy.Gate, static policy => policy.CheckerIdentity);
        // Each gate's checker must match the snapshot authority, the manifest must repeat the gate
        // rows in the same order, and the artifact identities must match. The root bytes hash is
        // compared as bare hex, because HashHex strips its prefix.
        return selected.HardGates.All(row => policies.TryGetValue(row.Gate, out var policy) && policy == row.CheckerIdentity)
               && manifest.SelectedHardGates.SequenceEqual(selected.HardGates)
               && manifest.SelectedEvidenceIdentity == selected.EvidenceIdentity
               && manifest.SelectedArtifactIdentity == selected.Artifact.SourceStableIdentity
               && manifest.Runtime.RuntimePolicyIdentity == selected.Artifact.RuntimeIdentity
               && manifest.Runtime.PostprocessContextIdentity == selected.Artifact.PostprocessContextIdentity
               && selected.Artifact.QualifiedInputRootIdentity?.Equals(manifest.QualifiedLogicalInputIdentity, StringComparison.Ordinal) == true
               && selected.Artifact.RuntimeDeterminism == SchematicFinalistRuntimeDeterminism.Deterministic
               && selected.Artifact.InputsWereCurrent
               && selected.Artifact.RootExactBytesSha256?.Equals(
                   HashHex(manifest.ArtifactFiles.Single(file => file.RelativePath == manifest.RootRelativePath).ExactBytesHash),
                   StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Validates every supplied path and rejects collisions, reporting the first offending path.
    /// The case-insensitive set catches names such as "Sheet.json" and "sheet.json" that would
    /// collide on a case-insensitive filesystem. On failure the files output is set to null.
    /// </summary>
    private static bool TryNormalizeFiles(
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> supplied,
        out Dictionary<string, ReadOnlyMemory<byte>>? files,
        out SchematicQualifiedArtifactReadResult? issue)
    {
        files = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        var caseFolded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, bytes) in supplied)
        {
            try { ArtifactRef.ValidatePortableRelativePath(path); }
            catch (ArgumentException)
            {
                issue = Invalid(SchematicQualifiedArtifactReadIssueCode.InvalidPackagePath, path,
                    "A package path is not a canonical portable relative path.");
                files = null;
                return false;
            }
            // The case-folded Add fails on any path equal, ignoring case, to one seen earlier;
            // TryAdd guards exact ordinal duplicates as well.
            if (!caseFolded.Add(path) || !files.TryAdd(path, bytes))
            {
                issue = Invalid(SchematicQualifiedArtifactReadIssueCode.DuplicatePackagePath, path,
                    "Package paths collide exactly or under a case-insensitive filesystem.");
                files = null;
                return false;
            }
        }
        issue = null;
        return true;
    }

    /// <summary>
    /// Drops as many leading characters as the "sha256:" prefix has. For example, "sha256:ab12"
    /// becomes "ab12", matching the bare hex form stored in the artifact record.
    /// </summary>
    private static string HashHex(ArtifactHash hash) =>
        hash.ToString().Substring("sha256:".Length);

    /// <summary>
    /// Every failure goes through this single helper, so each issue carries its code, an optional
    /// path and a diagnostic.
    /// </summary>
    private static SchematicQualifiedArtifactReadResult Invalid(
        SchematicQualifiedArtifactReadIssueCode code,
        string? relativePath,
        string diagnostic) =>
        SchematicQualifiedArtifactReadResult.Invalid(code, relativePath, diagnostic);
}

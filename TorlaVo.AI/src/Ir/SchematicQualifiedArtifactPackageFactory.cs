/*
 * Gates one selected S2 Production finalist through a fixed series of checks and seals it into a
 * path-free package. The checks cover engine authority, a detached and resealed selection
 * snapshot, an exact footprint census, a strict read-back of the artifact bytes, and fresh
 * protected and occurrence readability evaluations. The surviving evidence is projected into
 * canonical JSON for the snapshot and manifest, with hashes for every file, asset, parsed screen
 * and the connectivity graph. Source currency is confirmed only after all of that, and the package
 * is then registered in a weak table so WasIssued can recognise factory-built instances. The
 * listed failures return an Indeterminate result with an issue code rather than throwing; null
 * arguments throw.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using TorlaVo.AI.Design.Verification;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.DesignQuality.Schematic.Occurrences;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Builds the path-free sealed evidence shell for one selected schematic finalist.
/// Creation consumes only the authentic S2 Production authority, detached S2
/// snapshot, footprint executor census, and exact artifact bytes.
/// </summary>
internal static class SchematicQualifiedArtifactPackageFactory
{
    /// <summary>
    /// Schema tag and version stamped into the body of every persisted selection snapshot.
    /// </summary>
    internal const string SnapshotSchemaId =
        "torlavo.schematic-finalist-selection-snapshot.persisted";
    internal const int SnapshotSchemaVersion = 1;
    /// <summary>
    /// Schema tag and version stamped into every manifest body built by Create.
    /// </summary>
    internal const string ManifestSchemaId =
        "torlavo.schematic-qualified-artifact-manifest";
    internal const int ManifestSchemaVersion = 1;
    internal const string GenerationMode =
        "production-finalist-static-engine";
    internal const string QualificationLevel =
        "schematic-qualified-production-v1";
    /// <summary>
    /// Package-relative file names; the snapshot name is also recorded inside the manifest body so
    /// a reader can locate the snapshot bytes.
    /// </summary>
    internal const string SelectionSnapshotRelativePath =
        "selection-snapshot.json";
    internal const string ManifestRelativePath =
        "qualified-schematic-manifest.json";
    internal const string ArtifactDirectory = "artifacts";
    /// <summary>
    /// Asset kind tags; under ordinal ordering "kicad-embedded-…" sorts before "kicad-footprint-…",
    /// so symbol rows always precede footprint rows in the asset manifest.
    /// </summary>
    internal const string SymbolAssetKind =
        "kicad-embedded-symbol-definition";
    internal const string FootprintAssetKind =
        "kicad-footprint-definition";

    /// <summary>
    /// Scheme tags written first into each StableIdentityWriter, so the semantic and connectivity
    /// hashes can never collide even on identical remaining content.
    /// </summary>
    private const string SemanticHashSchema =
        "torlavo.schematic-parsed-semantic-set/v1";
    private const string ConnectivityHashSchema =
        "torlavo.schematic-connectivity-graph/v1";

    /// <summary>
    /// Holds a weak, reference-identity registration of each package Create returns; entries do not
    /// keep packages alive, and lookups match only the exact instance that was added.
    /// </summary>
    private static readonly ConditionalWeakTable<SchematicQualifiedArtifactPackage, object> Issued =
        new();

    /// <summary>
    /// Creates every retained schematic-qualified deliverable atomically. The
    /// footprint census is authoritative: exact non-empty asset sets must match,
    /// and every payload is recomputed from its own UTF-8 bytes.
    /// </summary>
    internal static SchematicQualifiedArtifactPackageResult Create(
        SchematicProductionFinalistEngineResult engine,
        IReadOnlyList<SchematicQualifiedFootprintAsset> footprintAssets,
        CancellationToken cancellationToken = default)
    {
        // Null arguments are programming errors and throw; every other rejection below becomes an
        // Indeterminate result.
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(footprintAssets);

        // Cheap early exit before any snapshot projection or parsing work starts.
        if (cancellationToken.IsCancellationRequested)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.CancellationRequested,
                "S3 package construction was cancelled before snapshot projection.");
        }

        // Only an authentically issued, production-authorizing engine result that carries both a
        // selection and a materialized winner may proceed; the later null-forgiving uses of
        // SelectedMaterializedCandidate rely on this check.
        if (!engine.IsAuthenticallyIssued ||
            !engine.CanAuthorizeProduction ||
            engine.Selection is null ||
            engine.SelectedMaterializedCandidate is null)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.EngineResultNotAuthorized,
                "Only an authentic, current, issue-free S2 Production winner can enter S3.");
        }

        SchematicFinalistSelectionSnapshot snapshot;
        try
        {
            // Snapshot creation signals an unusable selection by throwing ArgumentException, which
            // is mapped to SelectionSnapshotInvalid here instead of escaping.
            snapshot = SchematicFinalistSelectionSnapshot.CreateForProduction(engine.Selection);
        }
        catch (ArgumentException)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.SelectionSnapshotInvalid,
                "The selected S2 result could not issue a Production snapshot.");
        }

        // A freshly created snapshot is still re-checked: its seal, its recomputed winner and its
        // production authorization must all hold.
        if (!snapshot.HasValidSeal ||
            !snapshot.SelectionIsInternallyConsistent ||
            !snapshot.CanAuthorizeProduction)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.SelectionSnapshotInvalid,
                "The detached S2 snapshot seal or independently recomputed winner is invalid.");
        }

        // The footprint census is checked before any parsing, so a mismatched asset set is
        // rejected without reading the artifact bundle.
        if (!TryCreateAssetManifest(
                engine.Input,
                footprintAssets,
                out var assetRows,
                out var assetFiles))
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.FootprintAssetCensusMismatch,
                "Exact footprint payloads must cover every non-empty selected footprint library ID exactly once.");
        }

        var materialized = engine.SelectedMaterializedCandidate;
        // Re-reads the materialized bytes independently instead of trusting the in-memory model
        // the engine produced; an incomplete read-back rejects the package.
        var exactReadBack = SchematicArtifactBundleReader.Read(materialized.ArtifactBundle);
        if (!exactReadBack.IsComplete)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.StrictArtifactReadBackFailed,
                "The selected exact byte bundle no longer passes independent strict hierarchy read-back.");
        }

        try
        {
            // Cancellation is checked inside the try so the resulting OperationCanceledException
            // reaches the filtered catch below and becomes CancellationRequested.
            cancellationToken.ThrowIfCancellationRequested();

            var readModel = exactReadBack.RequireModel();
            var resolvedRoot = readModel.CreateResolvedHierarchy();
            // The protected rule census is re-run under the Generated quality profile against the
            // hierarchy resolved from the fresh read-back.
            var protectedSettings = new QualitySettings
            {
                Profile = QualityProfile.Generated,
            };
            var protectedEvaluation = SchematicProtectedReadabilityPolicy.EvaluateAuthority(
                resolvedRoot,
                protectedSettings,
                null);
            // Any protected finding rejects the package; only a clean evaluation is projected into
            // the manifest.
            if (!protectedEvaluation.IsClean)
            {
                return Failed(
                    SchematicQualifiedArtifactPackageIssueCode.ProtectedRuleCensusNotClean,
                    "Fresh S3 read-back did not reproduce a clean complete protected-v2 census.");
            }

            var protectedManifest = SchematicProtectedRuleExecutionProjection.Project(protectedEvaluation);
            // The occurrence scene uses the pinned readability render settings and the read-back's
            // own root occurrence path, so the evaluation depends only on the exact bytes.
            var occurrenceScene = SchematicReadabilitySceneBuilder.Build(
                readModel.CreateOccurrenceInputs(),
                SchematicRenderSettings.PinnedReadabilityV1,
                readModel.OccurrenceExpectation.RootOccurrencePath);
            var occurrence = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(occurrenceScene);
            // Hard cleanliness is the gate here; advisory margins are still recorded later through
            // ProjectOccurrence.
            if (!occurrence.IsHardClean)
            {
                return Failed(
                    SchematicQualifiedArtifactPackageIssueCode.OccurrenceReadabilityNotClean,
                    "Fresh S3 read-back did not reproduce clean occurrence text/wire and field-owner evidence.");
            }

            var snapshotDocument = ProjectSnapshot(snapshot);
            // The canonical snapshot bytes are produced once; the manifest hashes these same bytes
            // and the package stores them.
            var snapshotBytes = CanonicalDesignJson.SerializeToUtf8Bytes(snapshotDocument);
            // Returns null when the planner or metric identity chain is incomplete or mismatched.
            var runtimeBinding = CreateRuntimeManifest(engine, snapshot);
            if (runtimeBinding is null)
            {
                return Failed(
                    SchematicQualifiedArtifactPackageIssueCode.RuntimeBindingIncomplete,
                    "The selected planner/compiler/runtime identity chain is incomplete.");
            }

            // Single throws InvalidOperationException when zero or several rows carry the selected
            // ID, which the general catch turns into SerializationFailed.
            var selectedSnapshotRow = snapshotDocument.Body.Candidates.Single(candidate =>
                candidate.CandidateId.Equals(snapshot.SelectedCandidateId, StringComparison.Ordinal));
            var snapshotSelectionKey = snapshotDocument.Body.SelectionKey!;
            // The manifest binds the snapshot three ways: a hash of its exact file bytes, its body
            // hash, and the snapshot's own seal hash. Each bundle file row carries its byte length
            // and content hash, and the generation instant uses the round-trip "O" format under
            // the invariant culture, so the text does not vary with locale.
            var manifestBody = new SchematicQualifiedArtifactManifestBody(
                ManifestSchemaId,
                ManifestSchemaVersion,
                GenerationMode,
                QualificationLevel,
                engine.Input.Determinism.GenerationInstantUtc.ToString("O", CultureInfo.InvariantCulture),
                engine.Input.StableIdentity,
                snapshot.SelectedCandidateId,
                snapshot.SelectedRepresentativeCandidateId,
                snapshotSelectionKey,
                SelectionSnapshotRelativePath,
                ArtifactHash.Compute(snapshotBytes),
                snapshotDocument.BodyHash,
                snapshot.SnapshotHash.ToString(),
                runtimeBinding,
                assetRows,
                materialized.ArtifactBundle.RootRelativePath,
                materialized.ArtifactBundle.Files
                    .Select(file => new SchematicQualifiedArtifactFileManifest(
                        file.RelativePath,
                        file.ExactBytes.Length,
                        file.ContentHash))
                    .ToArray(),
                materialized.ArtifactBundle.OutputByteSetHash,
                ComputeParsedSemanticHash(readModel),
                ComputeConnectivityHash(resolvedRoot),
                readModel.Screens
                    .Select(screen => new SchematicQualifiedScreenManifest(
                        screen.RelativePath,
                        screen.RootUuid.ToString("D"),
                        screen.ScreenIdentity,
                        screen.ExactBytesHash,
                        screen.StableIdentity))
                    .ToArray(),
                readModel.OccurrenceExpectation.RootOccurrencePath,
                "schematic-occurrence/root-schematic-and-sheet-symbol-uuid/v1",
                readModel.OccurrenceMaterialization.Aliases
                    .Select(alias => new SchematicQualifiedOccurrenceManifest(
                        alias.OccurrencePath,
                        alias.MaterializedScreenIdentity))
                    .ToArray(),
                protectedManifest,
                ProjectOccurrence(occurrence),
                selectedSnapshotRow.HardGates,
                selectedSnapshotRow.EvidenceIdentity,
                selectedSnapshotRow.Artifact.SourceStableIdentity);

            // The document hash covers only the body, matching how the snapshot document is sealed
            // in ProjectSnapshot.
            var manifestDocument = new SchematicQualifiedArtifactManifestDocument(
                manifestBody,
                CanonicalDesignJson.ComputeHash(manifestBody));
            var manifestBytes = CanonicalDesignJson.SerializeToUtf8Bytes(manifestDocument);

            // Source currency is checked after all evaluation and serialization, so a design
            // change that happened during that work is still caught before a package is issued.
            if (!engine.IsSourceCurrent)
            {
                return Failed(
                    SchematicQualifiedArtifactPackageIssueCode.SourceChanged,
                    "The qualified design changed while S3 sealed its path-free package.");
            }

            var package = new SchematicQualifiedArtifactPackage(
                engine,
                manifestDocument,
                manifestBytes,
                snapshotDocument,
                snapshotBytes,
                materialized.ArtifactBundle,
                assetFiles);
            // Registration happens only on this success path, so WasIssued returns true only for
            // packages returned as Ready.
            Issued.Add(package, new object());
            return SchematicQualifiedArtifactPackageResult.Ready(package);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.CancellationRequested,
                "S3 package construction was cancelled before the complete seal was issued.");
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            FormatException or
            KeyNotFoundException or
            OverflowException)
        {
            return Failed(
                SchematicQualifiedArtifactPackageIssueCode.SerializationFailed,
                "S3 package construction failed closed (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>Whether this instance crossed the factory's internal issuance boundary.</summary>
    internal static bool WasIssued(SchematicQualifiedArtifactPackage package) =>
        package is not null && Issued.TryGetValue(package, out _);

    /// <summary>
    /// Builds the asset rows and files only when the supplied footprints match the design exactly.
    /// Requested IDs are the distinct, non-blank part footprint IDs; supplied IDs must contain no
    /// duplicates and, once sorted ordinally, must equal the requested set. For example, parts
    /// using "A", "A" and "" request ["A"]; a supply of ["A","A"] fails the duplicate test, and a
    /// supply of [] or ["A","B"] fails the equality test.
    /// </summary>
    private static bool TryCreateAssetManifest(
        SchematicProductionInputRoot input,
        IReadOnlyList<SchematicQualifiedFootprintAsset> footprintAssets,
        out SchematicQualifiedAssetManifest[] assets,
        out SchematicQualifiedPackageFile[] assetFiles)
    {
        var requestedFootprintIds = input.Design.Parts
            .Select(part => part.FootprintLibId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        var suppliedFootprintIds = footprintAssets
            .Select(asset => asset.FullLibId)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (suppliedFootprintIds.Distinct(StringComparer.Ordinal).Count() != suppliedFootprintIds.Length ||
            !requestedFootprintIds.SequenceEqual(suppliedFootprintIds, StringComparer.Ordinal))
        {
            // On failure both outputs are null; callers must check the return value before using
            // them.
            assets = null!;
            assetFiles = null!;
            return false;
        }

        // Symbol payloads are UTF-8 encodings of the input's definition text, while footprint
        // payloads are the supplied exact bytes. The combined rows are ordered by kind, then by
        // library ID, so the manifest order does not depend on the order of the input lists.
        var rows = input.Assets.Assets
            .Select(asset => (
                Kind: SymbolAssetKind,
                FullLibId: asset.FullLibId,
                Extension: ".kicad_sym",
                Payload: (ReadOnlyMemory<byte>)Encoding.UTF8.GetBytes(asset.DefinitionPayload)))
            .Concat(footprintAssets.Select(asset => (
                Kind: FootprintAssetKind,
                FullLibId: asset.FullLibId,
                Extension: ".kicad_mod",
                Payload: asset.ExactBytes.AsMemory())))
            .OrderBy(asset => asset.Kind, StringComparer.Ordinal)
            .ThenBy(asset => asset.FullLibId, StringComparer.Ordinal)
            .ToArray();

        // Each row's length is the payload's byte count, and its hash covers those same bytes, so
        // the manifest describes exactly what is stored.
        assets = rows.Select(asset =>
        {
            var relative = AssetPath(asset.Kind, asset.FullLibId, asset.Extension);
            return new SchematicQualifiedAssetManifest(
                asset.Kind,
                asset.FullLibId,
                relative,
                asset.Payload.Length,
                ArtifactHash.Compute(asset.Payload.Span));
        }).ToArray();
        // Files are produced from the same ordered rows with the same path function, so each file
        // lines up with the manifest row at the same index.
        assetFiles = rows.Select(asset => new SchematicQualifiedPackageFile(
            AssetPath(asset.Kind, asset.FullLibId, asset.Extension),
            asset.Payload)).ToArray();
        return true;
    }

    /// <summary>
    /// Any kind other than the symbol kind is placed under "footprints". The file name is the hex
    /// part of the SHA-256 of the UTF-8 library ID, obtained by dropping the first "sha256:".Length
    /// characters. A full library ID therefore gives a name like
    /// "assets/footprints/&lt;hex&gt;.kicad_mod", with no ID characters reaching the path.
    /// </summary>
    internal static string AssetPath(string kind, string fullLibId, string extension)
    {
        var root = kind.Equals(SymbolAssetKind, StringComparison.Ordinal)
            ? "symbols"
            : "footprints";
        var digest = ArtifactHash.Compute(Encoding.UTF8.GetBytes(fullLibId)).ToString()["sha256:".Length..];
        return $"assets/{root}/{digest}{extension}";
    }

    /// <summary>
    /// Reconstructs the cohesive evaluator/planner/compiler identity chain.
    /// Returns null when the selected candidate lacks the required authentic
    /// planner binding rather than emitting a partially empty runtime record.
    /// </summary>
    private static SchematicQualifiedRuntimeManifest? CreateRuntimeManifest(
        SchematicProductionFinalistEngineResult engine,
        SchematicFinalistSelectionSnapshot snapshot)
    {
        // Non-null because Create has already required a selected materialized candidate.
        var selected = engine.SelectedMaterializedCandidate!;
        // The foundation execution policy supplies the build-invocation identity that the
        // candidate's build binding must match.
        var invocation = SchematicPlanExecutionPolicyFactory.CreateFoundation().BuildInvocation;
        var buildBinding = selected.SourceCandidate.BuildResult?.BuildBinding;
        // A candidate without a build binding passes this check; one whose binding names a
        // different invocation policy makes the whole runtime manifest null.
        if (buildBinding is not null &&
            !buildBinding.BuildInvocationPolicyIdentity.Equals(
                invocation.StableIdentity,
                StringComparison.Ordinal))
        {
            return null;
        }

        var metricIdentity = snapshot.Authority.HumanLikeMetricIdentity;
        var dqaMetricIdentity = snapshot.Authority.AggregateDqaMetricIdentity;
        // Any missing identity among invocation, human-like metric or aggregate DQA metric also
        // yields null, so a partial record is never produced.
        if (invocation.StableIdentity is null || metricIdentity is null || dqaMetricIdentity is null)
        {
            return null;
        }

        // Fixed component identity strings are interleaved with five values taken from the
        // candidate, the invocation policy, the geometry identity and the snapshot authority.
        return new SchematicQualifiedRuntimeManifest(
            "schematic-production-finalist-engine/write-free-v1",
            "schematic-production-finalist-frontier-issuer/v1",
            "schematic-production-finalist-materializer/flat-v1",
            "schematic-production-build-runtime/v1",
            selected.Runtime.StableIdentity,
            "connector-anchored-layout-planner-production-adapter/v1",
            "connector-anchored-layout-planner/v1",
            invocation.StableIdentity,
            selected.SourceCandidate.PostprocessContext.StableIdentity,
            SchematicReadabilityGeometryIdentity.Current.IdentitySha256,
            "kicad-sch-parser/pcba-core-v1",
            "kicad-sch-serializer/pcba-core-v1",
            "schematic-production-finalist-evaluator/v1",
            "schematic-protected-readability/v2",
            "schematic-production-occurrence-readability-metric/shadow-v1",
            "schematic-production-occurrence-readability-policy/v3",
            metricIdentity,
            dqaMetricIdentity,
            "schematic-finalist-selector/hard-first-human-like-v1");
    }

    private static SchematicQualifiedSelectionSnapshotDocument ProjectSnapshot(
        SchematicFinalistSelectionSnapshot snapshot)
    {
        // The row identities below are detached projections only. Executor
        // terms, exception types, process/task/temp fields, mutable parts,
        // providers, and caches are deliberately not copied into this record.
        var body = new SchematicQualifiedSelectionSnapshotBody(
            SnapshotSchemaId,
            SnapshotSchemaVersion,
            snapshot.SnapshotHash.ToString(),
            snapshot.StableIdentity,
            snapshot.ProductionAuthorized,
            snapshot.SourceWasCurrentAtCapture,
            snapshot.SelectorPolicyIdentity,
            snapshot.SourceRequestIdentity,
            Project(snapshot.Authority),
            snapshot.TotalCandidateCountDecimal,
            snapshot.OmittedCandidateCountDecimal,
            snapshot.FirstOmittedCandidateId,
            snapshot.SuppliedEvidenceIdentities.ToArray(),
            snapshot.Candidates.Select(Project).ToArray(),
            snapshot.Issues.Select(issue => new SchematicQualifiedSnapshotIssue(
                issue.Code,
                issue.CandidateId,
                issue.Diagnostic,
                issue.StableIdentity)).ToArray(),
            snapshot.Disposition,
            snapshot.SelectedCandidateId,
            snapshot.SelectedRepresentativeCandidateId,
            snapshot.SelectionKey is null
                ? null
                : new SchematicQualifiedSnapshotSelectionKey(
                    snapshot.SelectionKey.HumanLikePenalty,
                    snapshot.SelectionKey.AggregateDqaMilli,
                    snapshot.SelectionKey.PaperAreaSquareIu,
                    snapshot.SelectionKey.OccupiedAreaSquareIu,
                    snapshot.SelectionKey.WireLengthIu,
                    snapshot.SelectionKey.CandidateId),
            snapshot.SourceFrontierStableIdentity,
            snapshot.SourceResultStableIdentity);

        // The body hash is computed over the projected body, so the document seal covers only the
        // detached fields copied above.
        return new SchematicQualifiedSelectionSnapshotDocument(
            body,
            CanonicalDesignJson.ComputeHash(body));
    }

    /// <summary>
    /// Collections are copied with ToArray, so the projected authority holds its own arrays rather
    /// than the snapshot's sequences.
    /// </summary>
    private static SchematicQualifiedSnapshotAuthority Project(
        SchematicFinalistSelectionSnapshotAuthority authority) =>
        new(
            authority.AuthorityClass,
            authority.QualifiedInputRootIdentity,
            authority.RuntimeIdentity,
            authority.ParserIdentity,
            authority.SerializerIdentity,
            authority.ProtectedReadabilityPolicyIdentity,
            authority.ProductionTextWireMetricIdentity,
            authority.ProductionTextWirePolicyIdentity,
            authority.ProductionEvaluatorIdentity,
            authority.HardGatePolicies.Select(policy => new SchematicQualifiedSnapshotHardGatePolicy(
                policy.Gate,
                policy.CheckerIdentity)).ToArray(),
            authority.OccurrencePathSchemeIdentity,
            authority.RootOccurrencePath,
            authority.OccurrencePaths.ToArray(),
            authority.RankingPolicyIdentity,
            authority.HumanLikeMetricIdentity,
            authority.AggregateDqaMetricIdentity,
            authority.PaperAreaMetricIdentity,
            authority.OccupiedAreaMetricIdentity,
            authority.WireEconomyMetricIdentity,
            authority.MissingBindings.ToArray(),
            authority.SourceStableIdentity);

    /// <summary>
    /// A candidate with no artifact or no ranking keeps a null in that slot rather than an empty
    /// record.
    /// </summary>
    private static SchematicQualifiedSnapshotCandidate Project(
        SchematicFinalistSelectionSnapshotCandidate candidate) =>
        new(
            candidate.CandidateId,
            candidate.RepresentativeCandidateId,
            candidate.SourceDisposition,
            candidate.SourceCandidateIdentity,
            candidate.Disposition,
            candidate.EvidenceIdentity,
            candidate.Artifact is null ? null : Project(candidate.Artifact),
            candidate.HardGates.Select(row => new SchematicQualifiedSnapshotHardGate(
                row.Gate,
                row.Status,
                row.CheckerIdentity,
                row.SubjectIdentity,
                row.EvidenceIdentity,
                row.Diagnostic,
                row.StableIdentity)).ToArray(),
            candidate.MissingHardGates.ToArray(),
            candidate.Ranking is null
                ? null
                : new SchematicQualifiedSnapshotRanking(
                    candidate.Ranking.SubjectIdentity,
                    candidate.Ranking.HumanLikeMetricIdentity,
                    candidate.Ranking.AggregateDqaMetricIdentity,
                    candidate.Ranking.PaperAreaMetricIdentity,
                    candidate.Ranking.OccupiedAreaMetricIdentity,
                    candidate.Ranking.WireEconomyMetricIdentity,
                    candidate.Ranking.HumanLikePenalty,
                    candidate.Ranking.AggregateDqaMilli,
                    candidate.Ranking.PaperAreaSquareIu,
                    candidate.Ranking.OccupiedAreaSquareIu,
                    candidate.Ranking.WireLengthIu,
                    candidate.Ranking.StableIdentity),
            candidate.SourceStableIdentity);

    /// <summary>
    /// Copies the artifact's read-back hashes, screen inventory and occurrence aliases field by
    /// field into the persisted shape.
    /// </summary>
    private static SchematicQualifiedSnapshotArtifact Project(
        SchematicFinalistSelectionSnapshotArtifact artifact) =>
        new(
            artifact.QualifiedInputRootIdentity,
            artifact.AttemptRequestIdentity,
            artifact.PlanSemanticSignature,
            artifact.PostprocessContextIdentity,
            artifact.AssetSnapshotIdentity,
            artifact.RuntimeIdentity,
            artifact.RuntimeDeterminism,
            artifact.ParserIdentity,
            artifact.SerializerIdentity,
            artifact.ProtectedReadabilityPolicyIdentity,
            artifact.ProductionTextWireMetricIdentity,
            artifact.ProductionTextWirePolicyIdentity,
            artifact.ProductionEvaluatorIdentity,
            artifact.RootExactBytesSha256,
            artifact.RootReadBackExactBytesSha256,
            artifact.RootCanonicalReadBackSha256,
            artifact.HasScreenInventory,
            artifact.RootScreenIdentity,
            artifact.Screens.Select(screen => new SchematicQualifiedSnapshotScreen(
                screen.ScreenIdentity,
                screen.ExactBytesSha256,
                screen.StableIdentity)).ToArray(),
            artifact.HasOccurrenceMaterialization,
            artifact.OccurrenceAliases.Select(alias => new SchematicQualifiedSnapshotOccurrenceAlias(
                alias.OccurrencePath,
                alias.MaterializedScreenIdentity)).ToArray(),
            artifact.InputsWereCurrent,
            artifact.SourceStableIdentity);

    /// <summary>
    /// Records the same metric and policy identity strings that the runtime manifest lists,
    /// together with the evaluation's status, hashes, advisory measurements and per-issue rows.
    /// </summary>
    internal static SchematicQualifiedOccurrenceEvidenceManifest ProjectOccurrence(
        SchematicProductionOccurrenceReadabilityEvaluation evaluation) =>
        new(
            "schematic-production-occurrence-readability-metric/shadow-v1",
            "schematic-production-occurrence-readability-policy/v3",
            evaluation.Status,
            evaluation.SceneSha256,
            evaluation.MetricReportSha256,
            evaluation.AdvisoryMarginShortfallIu,
            evaluation.AdvisoryFieldOwnerDistanceIu,
            evaluation.Issues.Select(issue => new SchematicQualifiedOccurrenceIssueManifest(
                issue.Code,
                issue.Status,
                issue.Subject,
                issue.Obstacle,
                issue.Diagnostic,
                issue.StableIdentity)).ToArray(),
            evaluation.StableIdentity);

    /// <summary>
    /// Hashes what the parser understands rather than the raw bytes. The writer records the scheme,
    /// root path and screen count, then each screen's path with the hash of its fresh parse
    /// re-serialized canonically. Byte differences that do not survive parse and re-serialization
    /// therefore leave this hash unchanged.
    /// </summary>
    internal static ArtifactHash ComputeParsedSemanticHash(SchematicArtifactBundleReadModel readBack)
    {
        var writer = new StableIdentityWriter();
        writer.Add(SemanticHashSchema);
        writer.Add(readBack.Bundle.RootRelativePath);
        writer.Add(readBack.Screens.Length);
        foreach (var relative in readBack.Screens.Select(screen => screen.RelativePath))
        {
            writer.Add(relative);
            var freshParse = readBack.ParseFresh(relative);
            var canonical = KicadSchSerializer.Serialize(freshParse);
            writer.Add(ArtifactHash.Compute(Encoding.UTF8.GetBytes(canonical)).ToString());
        }

        return ArtifactHash.Compute(Encoding.UTF8.GetBytes(writer.ToString()));
    }

    /// <summary>
    /// Hashes the hierarchy's net graph built from the resolved root under the name "root". Nets
    /// are written in ordinal name order, and each net's pin count precedes its pins so that list
    /// boundaries are unambiguous.
    /// </summary>
    internal static ArtifactHash ComputeConnectivityHash(Schematic root)
    {
        var graph = SchematicNetGraph.BuildHierarchy(root, "root");
        var writer = new StableIdentityWriter();
        writer.Add(ConnectivityHashSchema);
        writer.Add(graph.Nets.Count);
        foreach (var (name, net) in graph.Nets.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            writer.Add(name);
            // Pins are sorted by sheet index, reference, pin number, then world X and Y, so the
            // hash is independent of the order in which the graph enumerates them.
            var pins = net.Pins
                .OrderBy(pin => pin.SheetIndex)
                .ThenBy(pin => pin.Symbol.Reference, StringComparer.Ordinal)
                .ThenBy(pin => pin.PinNumber, StringComparer.Ordinal)
                .ThenBy(pin => pin.WorldPosition.X)
                .ThenBy(pin => pin.WorldPosition.Y)
                .ToArray();
            writer.Add(pins.Length);
            foreach (var pin in pins)
                WritePin(writer, pin);
        }

        // Unconnected pins use the same ordering and a count prefix after all nets, so a pin that
        // moves from a net to the unconnected list changes the hash.
        var unconnected = graph.UnconnectedPins
            .OrderBy(pin => pin.SheetIndex)
            .ThenBy(pin => pin.Symbol.Reference, StringComparer.Ordinal)
            .ThenBy(pin => pin.PinNumber, StringComparer.Ordinal)
            .ThenBy(pin => pin.WorldPosition.X)
            .ThenBy(pin => pin.WorldPosition.Y)
            .ToArray();
        writer.Add(unconnected.Length);
        foreach (var pin in unconnected)
            WritePin(writer, pin);

        return ArtifactHash.Compute(Encoding.UTF8.GetBytes(writer.ToString()));
    }

    /// <summary>
    /// Writes the five fields that identify a pin, in the same order for connected and unconnected
    /// pins.
    /// </summary>
    private static void WritePin(StableIdentityWriter writer, SchNetPin pin)
    {
        writer.Add(pin.SheetIndex);
        writer.Add(pin.Symbol.Reference);
        writer.Add(pin.PinNumber);
        writer.Add(pin.WorldPosition.X);
        writer.Add(pin.WorldPosition.Y);
    }

    /// <summary>
    /// Every rejection path becomes an Indeterminate result with its issue code and diagnostic.
    /// </summary>
    private static SchematicQualifiedArtifactPackageResult Failed(
        SchematicQualifiedArtifactPackageIssueCode code,
        string diagnostic) =>
        SchematicQualifiedArtifactPackageResult.Indeterminate(code, diagnostic);
}

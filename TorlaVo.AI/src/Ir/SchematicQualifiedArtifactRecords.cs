using System.Collections.Immutable;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Ir;

// The persisted documents of a qualified schematic package. They are written and read through
// CanonicalDesignJson, so each is a plain record of public members and lists.

internal enum SchematicQualifiedSelectionSnapshotDisposition
{
    ProductionAuthorized,
    NotProductionAuthorized,
    NoQualifiedCandidate,
    Indeterminate,
}

/// <summary>A census row's decision: Selected rows qualified and compete for the selection.</summary>
internal enum SchematicQualifiedSelectionSnapshotCandidateDisposition
{
    Selected,
    Rejected,
    Indeterminate,
}

/// <summary>A census row's source disposition: only Eligible (retained) rows may be ranked.</summary>
internal enum SchematicQualifiedSnapshotRankDisposition
{
    Eligible,
    PlannerRejected,
    HardPlanRejected,
    SemanticDuplicate,
}

/// <summary>A hard gate row's status: Exact when the gate passed on exact evidence.</summary>
internal enum SchematicQualifiedSnapshotHardGateStatus
{
    Exact,
    Rejected,
    Indeterminate,
}

internal sealed record SchematicQualifiedSnapshotSelectionKey(
    long HumanLikePenalty,
    long AggregateDqaMilli,
    long PaperAreaSquareIu,
    long OccupiedAreaSquareIu,
    long WireLengthIu,
    string CandidateId);

internal sealed record SchematicQualifiedSnapshotHardGate(
    SchematicFinalistHardGate Gate,
    SchematicQualifiedSnapshotHardGateStatus Status,
    string CheckerIdentity,
    string SubjectIdentity,
    string? EvidenceIdentity,
    string? Diagnostic,
    string StableIdentity);

internal sealed record SchematicQualifiedSnapshotHardGatePolicy(SchematicFinalistHardGate Gate, string CheckerIdentity);

internal sealed record SchematicQualifiedSnapshotIssue(
    SchematicFinalistIssueCode Code,
    string? CandidateId,
    string Diagnostic,
    string StableIdentity);

internal sealed record SchematicQualifiedSnapshotScreen(string ScreenIdentity, string ExactBytesSha256, string StableIdentity);

internal sealed record SchematicQualifiedSnapshotOccurrenceAlias(string OccurrencePath, string MaterializedScreenIdentity);

internal sealed record SchematicQualifiedSnapshotRanking(
    string? SubjectIdentity,
    string HumanLikeMetricIdentity,
    string AggregateDqaMetricIdentity,
    string PaperAreaMetricIdentity,
    string OccupiedAreaMetricIdentity,
    string WireEconomyMetricIdentity,
    long HumanLikePenalty,
    long AggregateDqaMilli,
    long PaperAreaSquareIu,
    long OccupiedAreaSquareIu,
    long WireLengthIu,
    string StableIdentity);

internal sealed record SchematicQualifiedSnapshotArtifact(
    string? QualifiedInputRootIdentity,
    string? AttemptRequestIdentity,
    string? PlanSemanticSignature,
    string? PostprocessContextIdentity,
    string? AssetSnapshotIdentity,
    string? RuntimeIdentity,
    SchematicFinalistRuntimeDeterminism RuntimeDeterminism,
    string? ParserIdentity,
    string? SerializerIdentity,
    string? ProtectedReadabilityPolicyIdentity,
    string? ProductionTextWireMetricIdentity,
    string? ProductionTextWirePolicyIdentity,
    string? ProductionEvaluatorIdentity,
    string? RootExactBytesSha256,
    string? RootReadBackExactBytesSha256,
    string? RootCanonicalReadBackSha256,
    bool HasScreenInventory,
    string? RootScreenIdentity,
    IReadOnlyList<SchematicQualifiedSnapshotScreen> Screens,
    bool HasOccurrenceMaterialization,
    IReadOnlyList<SchematicQualifiedSnapshotOccurrenceAlias> OccurrenceAliases,
    bool InputsWereCurrent,
    string SourceStableIdentity);

internal sealed record SchematicQualifiedSnapshotCandidate(
    string CandidateId,
    string RepresentativeCandidateId,
    SchematicQualifiedSnapshotRankDisposition SourceDisposition,
    string SourceCandidateIdentity,
    SchematicQualifiedSelectionSnapshotCandidateDisposition Disposition,
    string? EvidenceIdentity,
    SchematicQualifiedSnapshotArtifact? Artifact,
    IReadOnlyList<SchematicQualifiedSnapshotHardGate> HardGates,
    IReadOnlyList<SchematicFinalistHardGate> MissingHardGates,
    SchematicQualifiedSnapshotRanking? Ranking,
    string SourceStableIdentity);

internal sealed record SchematicQualifiedSnapshotAuthority(
    SchematicFinalistProductionAuthorityClass AuthorityClass,
    string? QualifiedInputRootIdentity,
    string? RuntimeIdentity,
    string? ParserIdentity,
    string? SerializerIdentity,
    string? ProtectedReadabilityPolicyIdentity,
    string? ProductionTextWireMetricIdentity,
    string? ProductionTextWirePolicyIdentity,
    string? ProductionEvaluatorIdentity,
    IReadOnlyList<SchematicQualifiedSnapshotHardGatePolicy> HardGatePolicies,
    string? OccurrencePathSchemeIdentity,
    string? RootOccurrencePath,
    IReadOnlyList<string> OccurrencePaths,
    string? RankingPolicyIdentity,
    string? HumanLikeMetricIdentity,
    string? AggregateDqaMetricIdentity,
    string? PaperAreaMetricIdentity,
    string? OccupiedAreaMetricIdentity,
    string? WireEconomyMetricIdentity,
    IReadOnlyList<string> MissingBindings,
    string SourceStableIdentity);

/// <summary>The persisted selection snapshot body: schema, seal and identity of the live snapshot, and its detached census.</summary>
internal sealed record SchematicQualifiedSelectionSnapshotBody(
    string SchemaId,
    int SchemaVersion,
    string SourceSnapshotHash,
    string SourceSnapshotStableIdentity,
    bool ProductionAuthorized,
    bool SourceWasCurrentAtCapture,
    string SelectorPolicyIdentity,
    string SourceRequestIdentity,
    SchematicQualifiedSnapshotAuthority Authority,
    string TotalCandidateCountDecimal,
    string OmittedCandidateCountDecimal,
    string? FirstOmittedCandidateId,
    IReadOnlyList<string> SuppliedEvidenceIdentities,
    IReadOnlyList<SchematicQualifiedSnapshotCandidate> Candidates,
    IReadOnlyList<SchematicQualifiedSnapshotIssue> Issues,
    SchematicQualifiedSelectionSnapshotDisposition Disposition,
    string? SelectedCandidateId,
    string? SelectedRepresentativeCandidateId,
    SchematicQualifiedSnapshotSelectionKey? SelectionKey,
    string SourceFrontierStableIdentity,
    string SourceResultStableIdentity);

/// <summary>The persisted selection snapshot: its body and the canonical hash sealing it.</summary>
internal sealed record SchematicQualifiedSelectionSnapshotDocument(
    SchematicQualifiedSelectionSnapshotBody Body,
    ArtifactHash BodyHash);

/// <summary>The identity chain of the engine, planner, compiler, runtime and evaluator that produced the package.</summary>
internal sealed record SchematicQualifiedRuntimeManifest(
    string EnginePolicyIdentity,
    string FrontierIssuerPolicyIdentity,
    string MaterializerPolicyIdentity,
    string RuntimePolicyIdentity,
    string RuntimeStableIdentity,
    string PlannerAdapterIdentity,
    string PlannerPolicyIdentity,
    string CompilerInvocationIdentity,
    string PostprocessContextIdentity,
    string RendererGeometryIdentity,
    string ParserIdentity,
    string SerializerIdentity,
    string ProductionEvaluatorIdentity,
    string ProtectedReadabilityPolicyIdentity,
    string OccurrenceMetricIdentity,
    string OccurrencePolicyIdentity,
    string HumanLikeMetricIdentity,
    string AggregateDqaMetricIdentity,
    string SelectionPolicyIdentity);

/// <summary>One retained asset: its kind, library id, content-addressed path, size and hash.</summary>
internal sealed record SchematicQualifiedAssetManifest(
    string AssetKind,
    string FullLibId,
    string RelativePath,
    int ByteLength,
    ArtifactHash ExactBytesHash);

/// <summary>One schematic artifact file (path relative to artifacts/), its size and hash.</summary>
internal sealed record SchematicQualifiedArtifactFileManifest(string RelativePath, int ByteLength, ArtifactHash ExactBytesHash);

/// <summary>One physical screen of the artifact as read back.</summary>
internal sealed record SchematicQualifiedScreenManifest(
    string RelativePath,
    string RootUuid,
    string ScreenIdentity,
    ArtifactHash ExactBytesHash,
    string StableIdentity);

/// <summary>One sheet occurrence and the screen drawn there.</summary>
internal sealed record SchematicQualifiedOccurrenceManifest(string OccurrencePath, string MaterializedScreenIdentity);

/// <summary>One occurrence readability issue as persisted.</summary>
internal sealed record SchematicQualifiedOccurrenceIssueManifest(
    SchematicProductionOccurrenceReadabilityIssueCode Code,
    SchematicProductionOccurrenceReadabilityStatus Status,
    string? Subject,
    string? Obstacle,
    string Diagnostic,
    string StableIdentity);

/// <summary>The occurrence text/wire and field-owner evidence as persisted.</summary>
internal sealed record SchematicQualifiedOccurrenceEvidenceManifest(
    string MetricIdentity,
    string PolicyIdentity,
    SchematicProductionOccurrenceReadabilityStatus Status,
    string SceneSha256,
    string MetricReportSha256,
    long AdvisoryMarginShortfallIu,
    long AdvisoryFieldOwnerDistanceIu,
    IReadOnlyList<SchematicQualifiedOccurrenceIssueManifest> Issues,
    string StableIdentity);

/// <summary>
/// The qualified manifest body: what was generated when, from which input, which candidate won
/// under which key, the snapshot's path and hashes, the runtime chain, every asset and artifact
/// file, the parsed-semantic and connectivity hashes, screens and occurrences, the protected
/// census, the occurrence evidence and the winner's hard gates and identities.
/// </summary>
internal sealed record SchematicQualifiedArtifactManifestBody(
    string SchemaId,
    int SchemaVersion,
    string GenerationMode,
    string QualificationLevel,
    string GenerationInstantUtc,
    string QualifiedLogicalInputIdentity,
    string SelectedCandidateId,
    string SelectedRepresentativeCandidateId,
    SchematicQualifiedSnapshotSelectionKey SelectionKey,
    string SelectionSnapshotRelativePath,
    ArtifactHash SelectionSnapshotExactBytesHash,
    ArtifactHash SelectionSnapshotBodyHash,
    string SourceSelectionSnapshotHash,
    SchematicQualifiedRuntimeManifest Runtime,
    IReadOnlyList<SchematicQualifiedAssetManifest> Assets,
    string RootRelativePath,
    IReadOnlyList<SchematicQualifiedArtifactFileManifest> ArtifactFiles,
    ArtifactHash OutputByteSetHash,
    ArtifactHash ParsedSemanticHash,
    ArtifactHash ConnectivityHash,
    IReadOnlyList<SchematicQualifiedScreenManifest> Screens,
    string RootOccurrencePath,
    string OccurrencePathSchemeIdentity,
    IReadOnlyList<SchematicQualifiedOccurrenceManifest> Occurrences,
    SchematicProtectedRuleExecutionCensus ProtectedRuleCensus,
    SchematicQualifiedOccurrenceEvidenceManifest OccurrenceReadability,
    IReadOnlyList<SchematicQualifiedSnapshotHardGate> SelectedHardGates,
    string? SelectedEvidenceIdentity,
    string? SelectedArtifactIdentity);

/// <summary>The qualified manifest: its body and the canonical hash sealing it.</summary>
internal sealed record SchematicQualifiedArtifactManifestDocument(
    SchematicQualifiedArtifactManifestBody Body,
    ArtifactHash BodyHash);

/// <summary>One file of a package: its package-relative path and exact bytes.</summary>
internal sealed class SchematicQualifiedPackageFile(string relativePath, ReadOnlyMemory<byte> exactBytes)
{
    internal string RelativePath { get; } = ArtifactRef.ValidatePortableRelativePath(relativePath);

    internal ImmutableArray<byte> ExactBytes { get; } = ImmutableArray.Create(exactBytes.Span);
}

/// <summary>
/// A sealed, path-free qualified schematic package: the engine result it was built from, the
/// manifest and snapshot documents with their exact bytes, the artifact bundle and the assets.
/// Its files are the manifest, the snapshot, every artifact under artifacts/ and every asset.
/// </summary>
internal sealed class SchematicQualifiedArtifactPackage
{
    internal SchematicQualifiedArtifactPackage(
        SchematicProductionFinalistEngineResult engine,
        SchematicQualifiedArtifactManifestDocument manifest,
        byte[] manifestBytes,
        SchematicQualifiedSelectionSnapshotDocument snapshot,
        byte[] snapshotBytes,
        SchematicArtifactBundle artifactBundle,
        IReadOnlyList<SchematicQualifiedPackageFile> assetFiles)
    {
        Engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        ArtifactBundle = artifactBundle ?? throw new ArgumentNullException(nameof(artifactBundle));
        ManifestBytes = [.. manifestBytes];
        Files =
        [
            new SchematicQualifiedPackageFile(SchematicQualifiedArtifactPackageFactory.ManifestRelativePath, manifestBytes),
            new SchematicQualifiedPackageFile(SchematicQualifiedArtifactPackageFactory.SelectionSnapshotRelativePath, snapshotBytes),
            .. artifactBundle.Files.Select(file => new SchematicQualifiedPackageFile(
                SchematicQualifiedArtifactPackageFactory.ArtifactDirectory + "/" + file.RelativePath,
                file.ExactBytes.AsMemory())),
            .. assetFiles,
        ];
        if (Files.Select(file => file.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Files.Length)
            throw new ArgumentException("A package cannot hold two files at one path.", nameof(assetFiles));
    }

    internal SchematicProductionFinalistEngineResult Engine { get; }

    internal SchematicQualifiedArtifactManifestDocument Manifest { get; }

    internal SchematicQualifiedSelectionSnapshotDocument Snapshot { get; }

    internal SchematicArtifactBundle ArtifactBundle { get; }

    /// <summary>The exact canonical bytes of the manifest document.</summary>
    internal ImmutableArray<byte> ManifestBytes { get; }

    internal ImmutableArray<SchematicQualifiedPackageFile> Files { get; }

    /// <summary>The qualified logical input the package was built from.</summary>
    internal string QualifiedLogicalInputIdentity => Manifest.Body.QualifiedLogicalInputIdentity;

    /// <summary>Only a factory-issued package whose engine result is still authentic and current may be published.</summary>
    internal bool CanPublish =>
        SchematicQualifiedArtifactPackageFactory.WasIssued(this) &&
        Engine.IsAuthenticallyIssued &&
        Engine.IsSourceCurrent;
}

/// <summary>Either the issued package or the one refusal that stopped it.</summary>
internal sealed class SchematicQualifiedArtifactPackageResult
{
    private SchematicQualifiedArtifactPackageResult(
        SchematicQualifiedArtifactPackage? package,
        SchematicQualifiedArtifactPackageIssueCode? code,
        string? diagnostic)
    {
        Package = package;
        IssueCode = code;
        Diagnostic = diagnostic;
    }

    internal SchematicQualifiedArtifactPackage? Package { get; }

    internal SchematicQualifiedArtifactPackageIssueCode? IssueCode { get; }

    internal string? Diagnostic { get; }

    internal bool IsReady => Package is not null;

    internal static SchematicQualifiedArtifactPackageResult Ready(SchematicQualifiedArtifactPackage package) =>
        new(package ?? throw new ArgumentNullException(nameof(package)), null, null);

    internal static SchematicQualifiedArtifactPackageResult Indeterminate(
        SchematicQualifiedArtifactPackageIssueCode code,
        string diagnostic) => new(null, code, diagnostic);

    internal SchematicQualifiedArtifactPackage RequirePackage() =>
        Package ?? throw new InvalidOperationException($"The qualified package was refused ({IssueCode}): {Diagnostic}");
}

/// <summary>One reason a persisted package was refused: its code, the file it concerns (or null) and the diagnostic.</summary>
internal sealed record SchematicQualifiedArtifactReadIssue(
    SchematicQualifiedArtifactReadIssueCode Code,
    string? RelativePath,
    string Diagnostic);

/// <summary>
/// A package that read back completely: its manifest and snapshot documents, the artifact bundle,
/// the strict read-back of that bundle and the hash of the manifest's exact bytes.
/// </summary>
internal sealed class SchematicQualifiedArtifactReadModel(
    SchematicQualifiedArtifactManifestDocument manifest,
    SchematicQualifiedSelectionSnapshotDocument snapshot,
    SchematicArtifactBundle artifactBundle,
    SchematicArtifactBundleReadModel artifactReadBack,
    ArtifactHash manifestExactBytesHash)
{
    internal SchematicQualifiedArtifactManifestDocument Manifest { get; } = manifest;

    internal SchematicQualifiedSelectionSnapshotDocument Snapshot { get; } = snapshot;

    internal SchematicArtifactBundle ArtifactBundle { get; } = artifactBundle;

    internal SchematicArtifactBundleReadModel ArtifactReadBack { get; } = artifactReadBack;

    internal ArtifactHash ManifestExactBytesHash { get; } = manifestExactBytesHash;
}

/// <summary>Holds either the read model of a package or the issue that refused it, never both.</summary>
internal sealed class SchematicQualifiedArtifactReadResult
{
    private SchematicQualifiedArtifactReadResult(
        SchematicQualifiedArtifactReadModel? model,
        ImmutableArray<SchematicQualifiedArtifactReadIssue> issues)
    {
        Model = model;
        Issues = issues;
    }

    internal SchematicQualifiedArtifactReadModel? Model { get; }

    internal ImmutableArray<SchematicQualifiedArtifactReadIssue> Issues { get; }

    internal bool IsComplete => Model is not null;

    internal static SchematicQualifiedArtifactReadResult Complete(SchematicQualifiedArtifactReadModel model) =>
        new(model ?? throw new ArgumentNullException(nameof(model)), []);

    internal static SchematicQualifiedArtifactReadResult Invalid(
        SchematicQualifiedArtifactReadIssueCode code,
        string? relativePath,
        string diagnostic) => new(null, [new SchematicQualifiedArtifactReadIssue(code, relativePath, diagnostic)]);

    internal SchematicQualifiedArtifactReadModel RequireModel() =>
        Model ?? throw new InvalidDataException(
            "The qualified schematic package was refused: " +
            string.Join("; ", Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}")));
}

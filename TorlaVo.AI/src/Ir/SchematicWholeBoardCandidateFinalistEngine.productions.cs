/*
 * Issue codes for building a qualified schematic artifact package from an authorized engine result
 * and for reading such a package back, covering package paths, manifest and snapshot seals, file
 * closure, payload and hash checks, and authority binding.
 */
namespace TorlaVo.AI.Ir;

internal enum SchematicQualifiedArtifactPackageIssueCode
{
    EngineResultNotAuthorized,
    SelectionSnapshotInvalid,
    FootprintAssetCensusMismatch,
    StrictArtifactReadBackFailed,
    ProtectedRuleCensusNotClean,
    OccurrenceReadabilityNotClean,
    RuntimeBindingIncomplete,
    SerializationFailed,
    SourceChanged,
    CancellationRequested,
}

internal enum SchematicQualifiedArtifactReadIssueCode
{
    InvalidPackagePath,
    DuplicatePackagePath,
    MissingManifest,
    ManifestInvalidOrNonCanonical,
    ManifestSealMismatch,
    SnapshotMissingOrInvalid,
    SnapshotSealOrSelectionMismatch,
    PackageFileClosureMismatch,
    AssetPayloadMismatch,
    AssetBindingMismatch,
    ArtifactPayloadMismatch,
    StrictArtifactReadBackFailed,
    SemanticHashMismatch,
    ConnectivityHashMismatch,
    ProtectedRuleCensusMismatch,
    OccurrenceEvidenceMismatch,
    SelectedEvidenceMismatch,
    AuthorityBindingMismatch,
}

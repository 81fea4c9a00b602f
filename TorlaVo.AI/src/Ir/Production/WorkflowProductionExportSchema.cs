/*
 * Holds the fixed identity constants of the version-1 workflow production export manifest, and the
 * issue codes reported when that manifest is read or checked.
 */
using System.Text.Json;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Closed non-recursive workflow-bound classification committed only after the detached fabrication census succeeds.
/// </summary>
internal static class WorkflowProductionExportManifestV1
{
    internal const string SchemaId = "torlavo.ai.workflow-production-export";
    internal const int SchemaVersion = 1;
    internal const string ProducerId = "torlavo.workflow-production-export-service";
    internal const string ProducerVersion = "v1";
    /// <summary>
    /// The file name carries its own v1 literal, so raising SchemaVersion alone leaves the name
    /// unchanged.
    /// </summary>
    internal const string FileName = "torlavo-production-export.v1.json";
    internal const string ProfileId = "torlavo.production-fabrication.comprehensive";
    internal const int ProfileVersion = 1;
}

internal enum WorkflowProductionExportManifestIssueCode
{
    CensusRejected,
    ManifestMissing,
    ManifestAmbiguous,
    ManifestInvalidOrNonCanonical,
    UnsupportedSchema,
    UnsupportedProfile,
    BodySealMismatch,
    CensusBindingMismatch
}

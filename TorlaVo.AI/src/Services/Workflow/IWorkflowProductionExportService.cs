using System.Collections.Immutable;
using TorlaVo.AI.Ir.Production;
using TorlaVo.AI.Ir.Routing;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>The output profile of a production fabrication export.</summary>
public enum ProductionFabricationOutputProfile
{
    /// <summary>
    /// The only profile; it matches the comprehensive profile identifier written into the
    /// production export manifest.
    /// </summary>
    ComprehensiveV1
}

/// <summary>Publishes the production export of a workflow into the named directory.</summary>
internal delegate WorkflowProductionExportResult WorkflowProductionPublisher(
    DesignWorkflow workflow, string parentDirectory, string directoryName,
    string filenamePrefix, ProductionFabricationPublishRequest request);

/// <summary>Completes the production stage with the exported artifacts.</summary>
internal delegate Task WorkflowProductionStageCompleter(
    DesignWorkflow workflow, IReadOnlyList<string> artifacts);

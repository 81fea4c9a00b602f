using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>A compiled runner assembly a sealed run was bound to.</summary>
public sealed record SpecificationRunnerIdentity(string AssemblyName, Guid ModuleVersionId);

/// <summary>The saved run plan a run was bound from: its identity, the plan's hash and the design configuration's hash.</summary>
public sealed record SpecificationRunPlanOrigin(SpecificationRunPlanIdentity Identity, ArtifactHash ContentHash, ArtifactHash ConfigurationHash);

/// <summary>
/// The frozen input record of one design run: the workflows it binds, the pinned baseline with its
/// record hash, revision hash and source closure, the engine input hash, the runners, the plan it
/// came from, and (v2) the generator assets retained beside it.
/// </summary>
public sealed record SpecificationRunInput(
    string SchemaId,
    Guid RunId,
    string DesignWorkflowId,
    string SpecificationWorkflowId,
    string GitObjectFormat,
    SpecificationBaselineIdentity Baseline,
    ArtifactHash BaselineRecordHash,
    DesignRevisionHash DesignRevisionHash,
    IReadOnlyList<SpecificationBaselineDependency> SourceFiles,
    ArtifactHash EngineInputHash,
    IReadOnlyList<SpecificationRunnerIdentity> Runners,
    SpecificationRunPlanOrigin? Origin,
    IReadOnlyList<SpecificationBaselineDependency>? RunnerAssets)
{
    public static SpecificationRunInput Read(string json)
    {
        var input = CanonicalDesignJson.Deserialize<SpecificationRunInput>(json)
            ?? throw new InvalidDataException("The run input record is empty.");
        if (input.SchemaId is not ("torlavo.specification.run-input.v1" or "torlavo.specification.run-input.v2") ||
            input.Baseline is null || input.SourceFiles is null || input.Runners is null)
            throw new InvalidDataException("Unsupported run input record.");
        return input;
    }

    /// <summary>
    /// v1 kept no generator assets; v2 lists them once each under runner-assets/, in ordinal path
    /// order, by portable relative path.
    /// </summary>
    public void ValidateRunnerAssets()
    {
        if (SchemaId == "torlavo.specification.run-input.v1")
        {
            if (RunnerAssets is { Count: > 0 })
                throw new InvalidDataException("A version 1 run input cannot list generator assets.");
            return;
        }
        if (RunnerAssets is null)
            throw new InvalidDataException("The run input has no generator asset list.");
        string? previous = null;
        foreach (var asset in RunnerAssets)
        {
            if (asset?.Path is null || !asset.Path.StartsWith("runner-assets/", StringComparison.Ordinal) ||
                ArtifactRef.ValidatePortableRelativePath(asset.Path) != asset.Path ||
                previous is not null && string.CompareOrdinal(previous, asset.Path) >= 0)
                throw new InvalidDataException("The run input's generator assets are invalid or out of order.");
            previous = asset.Path;
        }
    }
}

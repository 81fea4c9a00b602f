namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Registers the workflow's stage verifiers once per process: schematic generation checks spec
/// fidelity and the qualified schematic artifact; board placement checks stage consistency, the
/// deterministic board gates and the board render review.
/// </summary>
public static class WorkflowVerifierBootstrap
{
    public static void RegisterDefaultVerifiers()
    {
        StageVerifierRegistry.Register(new SpecFidelityVerifier());
        StageVerifierRegistry.Register(new SchematicQualifiedArtifactVerifier());
        StageVerifierRegistry.Register(new StageConsistencyVerifier());
        StageVerifierRegistry.Register(new BoardDeterministicVerifier());
        StageVerifierRegistry.Register(new BoardRenderReviewVerifier());
    }
}

/*
 * Groups verifiers by workflow stage in one process-wide dictionary. Register keeps at most one
 * verifier per concrete type per stage, and Verify runs the current stage's verifiers in
 * registration order and concatenates their findings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

public static class StageVerifierRegistry
{
    private static readonly ConcurrentDictionary<WorkflowStage, List<IStageVerifier>> Verifiers = new();

    public static void Register(IStageVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // Concurrent callers all receive the single stored list, so locking on it serializes adds
        // for that stage.
        var stageVerifiers = Verifiers.GetOrAdd(verifier.Stage, _ => []);
        lock (stageVerifiers)
        {
            // Re-bootstrapping the catalog must not duplicate its guards.
            if (!stageVerifiers.Exists(existing => existing.GetType() == verifier.GetType()))
            {
                stageVerifiers.Add(verifier);
            }
        }
    }

    /// <summary>Removes all registered verifiers.</summary>
    public static void Clear() => Verifiers.Clear();

    public static IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (!Verifiers.TryGetValue(workflow.CurrentStage, out var stageVerifiers))
            return [];
        IStageVerifier[] snapshot;
        lock (stageVerifiers)
        {
            // The verifiers run on this copy without holding the lock, so a concurrent Register
            // cannot change the list mid-enumeration.
            snapshot = stageVerifiers.ToArray();
        }
        return snapshot.SelectMany(v => v.Verify(workflow)).ToList();
    }
}

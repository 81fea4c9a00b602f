/*
 * Creates and lists run plans. Each plan is stored as a JSON file in a commit built on the plan
 * source's metadata commit and is named by its own run-plan ref. Creating a plan also writes a
 * run-source ref pointing at the source tag object, which research reads later compare against.
 * Re-creating a plan with the same run id returns the stored plan when the canonical serialization
 * matches, and throws otherwise.
 */
using System;
using System.Linq;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository {
    /// <summary>
    /// The new plan is read back after publishing, so the caller gets the same view a later
    /// ReadRunPlan would return.
    /// </summary>
    public TorlaVo.Specification.SpecificationRunPlanView CreateRunPlan(TorlaVo.Specification.SpecificationRunPlan plan) {
        System.ArgumentNullException.ThrowIfNull(plan);
        if (plan.WorkflowId != _workflowId)
            throw new System.ArgumentException("The run plan belongs to another specification workflow.", nameof(plan));
        using var repository = OpenRepository();
        var refName = RunPlanPrefix + plan.RunId.ToString("N");
        var existingCommit = DirectTarget(repository, refName);
        if (existingCommit is not null) {
            var existing = ReadRunPlan(repository, new(plan.RunId, existingCommit));
            var expectedBytes = TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(existing.Plan);
            var replacementBytes = TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(plan);
            // Plans are compared by canonical JSON text, so repeating a call with an identical
            // plan returns the existing view without writing anything.
            if (expectedBytes != replacementBytes)
                throw new System.InvalidOperationException("This run identity already belongs to another request. The existing plan is preserved.");
            return existing;
        }
        var baseline = ReadBaseline(repository, plan.Source, requireCurrentTag: true);
        RequireRunSource(plan, baseline);
        var metadataCommit = RequireCommit(repository, plan.Source.MetadataCommit);
        // The plan commit keeps the metadata commit's whole tree, adds only the plan file, and has
        // the metadata commit as its single parent.
        var tree = LibGit2Sharp.TreeDefinition.From(metadataCommit.Tree);
        using var blob = new System.IO.MemoryStream(TorlaVo.Core.Design.Serialization.CanonicalDesignJson.SerializeToUtf8Bytes(plan), writable: false);
        tree.Add(RunPlanPath(plan.RunId), repository.ObjectDatabase.CreateBlob(blob), LibGit2Sharp.Mode.NonExecutableFile);
        var signature = Signature(repository);
        var commitTree = repository.ObjectDatabase.CreateTree(tree);
        var runCommit = repository.ObjectDatabase.CreateCommit(
            signature,
            signature,
            $"Plan design run: {plan.Name}",
            commitTree,
            [metadataCommit],
            prettifyMessage: false);
        // After verifying the source tag, the request creates both the run-plan ref and the
        // run-source ref. ReadResearch later requires the run-source ref to still name this tag
        // object.
        Publish($"verify refs/tags/{plan.Source.TagName} {plan.Source.TagObjectId}\ncreate {refName} {runCommit.Sha}\ncreate {RunSourcePrefix}{plan.RunId:N} {plan.Source.TagObjectId}\n");
        return ReadRunPlan(repository, new(plan.RunId, runCommit.Sha));
    }

    /// <summary>
    /// Unlike the research listings, no count limit applies. One malformed ref name makes the whole
    /// call throw rather than being skipped.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TorlaVo.Specification.SpecificationRunPlanView> RunPlans() {
        using var repository = OpenRepository();
        var plans = new System.Collections.Generic.List<TorlaVo.Specification.SpecificationRunPlanView>();
        foreach (var name in ReferenceNames(repository, [RunPlanPrefix]).Order(System.StringComparer.Ordinal)) {
            var text = name[RunPlanPrefix.Length..];
            if (!System.Guid.TryParseExact(text, "N", out var id) || id == System.Guid.Empty || id.ToString("N") != text)
                throw new System.IO.InvalidDataException("A run-plan reference has an invalid identity. Its existing contents were preserved.");
            plans.Add(ReadRunPlan(repository, new(id, DirectTarget(repository, name))));
        }
        return plans.AsReadOnly();
    }
}

using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.Specification;

/// <summary>A condition removed from a surviving path of a revised walkthrough.</summary>
public sealed record SpecificationRemovedCondition(string PathId, string ConditionId);

/// <summary>
/// A proposed walkthrough, new or revising a saved one. A revision keeps the ids of surviving steps,
/// paths, inputs and conditions and lists everything it removes. Null inputs or path conditions keep
/// the saved ones; empty lists clear them.
/// </summary>
public sealed record SpecificationFlowProposal(
    SpecificationFlow Flow,
    IReadOnlyList<string> RemovedStepIds,
    IReadOnlyList<string> RemovedTransitionIds,
    IReadOnlyList<string>? RemovedInputIds = null,
    IReadOnlyList<SpecificationRemovedCondition>? RemovedConditions = null)
{
    /// <summary>The saved design views, or the starter views when none have been saved yet.</summary>
    public static SpecificationDesignViews Basis(SpecificationSnapshot snapshot) =>
        SpecificationDesignViews.Read(snapshot) ?? SpecificationDesignViewStarter.Create(snapshot);

    /// <summary>A short local id derived from an edit key, for example "flow-3f2a…".</summary>
    internal static string LocalId(string prefix, string key) =>
        prefix + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();

    /// <summary>
    /// Checks the proposal for its suggestion and returns the walkthrough it revises (null for a new
    /// one): the title equals the text, every removal is listed exactly, and the resulting
    /// walkthrough is valid within the design views.
    /// </summary>
    public SpecificationFlow? Validate(SpecificationSnapshot snapshot, string kind, string? targetId, string text)
    {
        var basis = Basis(snapshot);
        SpecificationFlow? prior = kind switch
        {
            "add-flow" when targetId is null => null,
            "revise-flow" => basis.Flows.SingleOrDefault(flow => flow.Id == targetId)
                ?? throw new ArgumentException("Revise an exact saved walkthrough."),
            _ => throw new ArgumentException("Propose a new walkthrough without a target or revise a saved one.")
        };
        SpecificationIntake.RequireText(text, 240, "Walkthrough title");
        if (Flow is null || Flow.Title != text || RemovedStepIds is null || RemovedTransitionIds is null)
            throw new ArgumentException("Keep the walkthrough title equal to the suggestion text.");
        static void Same(IEnumerable<string> expected, IEnumerable<string> listed, string what)
        {
            if (!expected.Order(StringComparer.Ordinal).SequenceEqual(listed.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                throw new ArgumentException($"List every removed {what} of the saved walkthrough, and only those.");
        }
        if (prior is null)
        {
            if (RemovedStepIds.Count + RemovedTransitionIds.Count + (RemovedInputIds?.Count ?? 0) + (RemovedConditions?.Count ?? 0) != 0)
                throw new ArgumentException("A new walkthrough has nothing to remove.");
        }
        else
        {
            if (Flow.Id != prior.Id) throw new ArgumentException("Keep the revised walkthrough's identity.");
            Same(prior.Steps.Select(step => step.Id).Except(Flow.Steps.Select(step => step.Id)), RemovedStepIds, "step");
            Same(prior.Transitions.Select(path => path.Id).Except(Flow.Transitions.Select(path => path.Id)), RemovedTransitionIds, "path");
            Same(Flow.Inputs is null ? [] : (prior.Inputs ?? []).Select(input => input.Id).Except(Flow.Inputs.Select(input => input.Id)),
                RemovedInputIds ?? [], "input");
            Same(prior.Transitions.Where(path => Flow.Transitions.Any(next => next.Id == path.Id && next.Conditions is not null))
                    .SelectMany(path => (path.Conditions ?? []).Where(condition => Flow.Transitions.Single(next => next.Id == path.Id).Conditions!
                        .All(next => next.Id != condition.Id)).Select(condition => path.Id + "/" + condition.Id)),
                (RemovedConditions ?? []).Select(removed => removed.PathId + "/" + removed.ConditionId), "condition");
        }
        var candidate = Materialize(prior, "review");
        var flows = basis.Flows.Where(flow => flow.Id != prior?.Id).Append(candidate).ToArray();
        (basis with { Flows = flows }).Validate(snapshot.Root);
        return prior;
    }

    /// <summary>
    /// The walkthrough to save: a new one gets an id derived from the edit key; a revision keeps its
    /// id and, where the proposal leaves inputs or a path's conditions null, the saved ones.
    /// </summary>
    public SpecificationFlow Materialize(SpecificationFlow? prior, string key)
    {
        if (prior is null) return Flow with { Id = LocalId("flow", key) };
        return Flow with
        {
            Id = prior.Id,
            Inputs = Flow.Inputs ?? prior.Inputs,
            Transitions = Flow.Transitions.Select(path => path.Conditions is not null ? path
                : path with { Conditions = prior.Transitions.SingleOrDefault(saved => saved.Id == path.Id)?.Conditions }).ToArray()
        };
    }
}

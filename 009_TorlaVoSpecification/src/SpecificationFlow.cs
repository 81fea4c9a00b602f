namespace TorlaVo.Specification;

/// <summary>
/// A behavior or signal walkthrough of the design views: its steps, the paths between them and, for
/// behavior walkthroughs, the inputs that path conditions test.
/// </summary>
public sealed record SpecificationFlow(
    string Id,
    string Title,
    string Kind,
    string Purpose,
    IReadOnlyList<SpecificationFlowStep> Steps,
    IReadOnlyList<SpecificationFlowTransition> Transitions,
    IReadOnlyList<SpecificationFlowInput>? Inputs = null);

/// <summary>One step of a walkthrough, placed in a lane and linked to the specification objects it concerns.</summary>
public sealed record SpecificationFlowStep(
    string Id,
    string Title,
    string Lane,
    string Intent,
    IReadOnlyList<string> RelatedObjectIds);

/// <summary>A path from one step to another, taken on its trigger once its conditions, if any, are met.</summary>
public sealed record SpecificationFlowTransition(
    string Id,
    string From,
    string To,
    string Trigger,
    IReadOnlyList<SpecificationPathCondition>? Conditions);

/// <summary>An input a walkthrough's conditions test: a number with a unit, a yes/no switch, or the elapsed visit time.</summary>
public sealed record SpecificationFlowInput(string Id, string Title, string Kind, string Unit);

/// <summary>A comparison of one input against a threshold, or yes/no for a switch, that a path requires.</summary>
public sealed record SpecificationPathCondition(string Id, string InputId, string Operator, decimal? Value);

using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Products.Components;

namespace TorlaVo.Specification;

/// <summary>Structured arrangement contract shared by core and schematic.</summary>
public static class SchematicArrangeContract
{
    /// <summary>Request schema the arrangement uses.</summary>
    public const string RequestSchema = "torlavo.schematic-arrange.request.v2";

    /// <summary>Response schema the arrangement accepts.</summary>
    public const string ResponseSchema = "torlavo.schematic-arrange.response.v1";
}

/// <summary>Board cardinal directions.</summary>
public enum SpecificationBoardEdge
{
    /// <summary>
    /// The member order fixes the underlying values, so reordering changes any stored numbers.
    /// </summary>
    Left,
    Upper,
    Right,
    Lower
}

/// <summary>Conservative claim classification.</summary>
public enum SpecificationConditionState
{
    /// <summary>
    /// Unknown and Blocked stay separate from Met, so a claim counts as satisfied only when its
    /// state is Met.
    /// </summary>
    Manual,
    Met,
    Blocked,
    Unknown
}

/// <summary>Ordered staged respecification rollout.</summary>
public enum SpecificationRolloutStage
{
    /// <summary>
    /// Values rise in rollout order, so stage comparisons depend on this ordering.
    /// </summary>
    ReadOnly,
    Authoring,
    Freezing,
    Generation
}

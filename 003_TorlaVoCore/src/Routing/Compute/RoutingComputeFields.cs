namespace TorlaVo.Core.Routing.Compute;

/// <summary>What an <see cref="IRoutingComputeBackend"/> can compute.</summary>
public sealed record RoutingComputeCapabilities;

/// <summary>Clearance field a back end builds from obstacle hulls over a region.</summary>
public sealed class ClearanceField;

/// <summary>Edge costs of a search grid, built from a <see cref="ClearanceField"/>.</summary>
public sealed class EdgeCostField;

/// <summary>Which candidate via sites a back end kept after filtering them against obstacles.</summary>
public sealed class ViaSiteMask;

/// <summary>One obstacle candidate via sites are filtered against.</summary>
public sealed record ViaSiteObstacle;

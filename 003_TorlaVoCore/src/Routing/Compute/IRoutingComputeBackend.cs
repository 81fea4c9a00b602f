/*
 * Defines a disposable compute back end that builds a clearance field from obstacle hulls, can
 * derive an edge-cost field from it, and can filter candidate via sites against obstacles.
 */
using System;
using System.Collections.Generic;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Routing.Compute;

/// <summary>A compute back end that builds routing fields and filters via sites.</summary>
public interface IRoutingComputeBackend : IDisposable
{
    RoutingComputeCapabilities Capabilities { get; }

    ClearanceField BuildClearanceField(
        IReadOnlyList<IReadOnlyList<Vector2L>> obstacleHulls,
        Box2L region,
        long resolution,
        long newTrackHalfWidth);

    /// <summary>
    /// This call needs a ClearanceField, so BuildClearanceField must run before it.
    /// </summary>
    EdgeCostField TryBuildEdgeCostField(ClearanceField clearanceField, Box2L searchRegion, long gridStep);

    ViaSiteMask TryFilterViaSites(
        IReadOnlyList<Vector2L> candidates,
        IReadOnlyList<ViaSiteObstacle> obstacles,
        long viaRadiusNm,
        long clearanceNm);
}

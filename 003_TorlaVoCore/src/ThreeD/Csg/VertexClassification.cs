using System;

namespace TorlaVo.Core.ThreeD.Csg;

/// <summary>
/// Position of a vertex or polygon relative to a splitting plane. <see cref="Spanning"/>
/// is the combination of <see cref="Front"/> and <see cref="Back"/>.
/// </summary>
[Flags]
public enum VertexClassification
{
    /// <summary>
    /// Coplanar is zero, the empty flag set, so test for it with equality rather than HasFlag.
    /// </summary>
    Coplanar = 0,
    Front = 1,
    Back = 2,
    Spanning = Front | Back
}

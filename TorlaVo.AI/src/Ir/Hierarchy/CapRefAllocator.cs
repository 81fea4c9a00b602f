using System.Globalization;

namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// Hands out decoupling-capacitor references in order ("C1", "C2", ...), starting at the given
/// number; one allocator shared by several sheets keeps their caps distinct.
/// </summary>
public sealed class CapRefAllocator(int first)
{
    private int _next = first;

    /// <summary>Returns the next free reference.</summary>
    public string Next() => "C" + (_next++).ToString(CultureInfo.InvariantCulture);
}

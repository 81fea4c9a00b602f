using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// One cell of the router's lattice: a world point divided by the layout grid step.
/// </summary>
public readonly record struct GridCell(int X, int Y)
{
    /// <summary>The cell holding <paramref name="p"/>, rounded to the nearest grid point.</summary>
    public static GridCell Of(Vector2L p) =>
        new((int)(LayoutGrid.SnapCoord(p.X) / LayoutGrid.Step), (int)(LayoutGrid.SnapCoord(p.Y) / LayoutGrid.Step));

    /// <summary>The cell's point in sheet coordinates.</summary>
    public Vector2L World => new(X * LayoutGrid.Step, Y * LayoutGrid.Step);

    /// <summary>Grid steps between the two cells along X plus along Y.</summary>
    public int Manhattan(GridCell other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);

    /// <summary>The neighbouring cell in search direction <paramref name="dir"/> (0..3 = +x +y -x -y).</summary>
    public GridCell Step(int dir) => dir switch
    {
        0 => new(X + 1, Y),
        1 => new(X, Y + 1),
        2 => new(X - 1, Y),
        3 => new(X, Y - 1),
        _ => throw new ArgumentOutOfRangeException(nameof(dir)),
    };

    /// <summary>Whether search direction <paramref name="dir"/> runs along X.</summary>
    public static bool IsHorizontal(int dir) => dir % 2 == 0;
}

/// <summary>
/// The prices the cost-shaped router charges: a step, a bend, a foreign-wire crossing, running
/// beside a foreign wire, passing near or under text, the discount inside the scene's own
/// corridor, the search budget in expanded states, and a label's fixed and per-millimetre price.
/// </summary>
public sealed record WireCostTerms(
    int Step,
    int Bend,
    int Crossing,
    int Hug,
    int NearText,
    int UnderField,
    int CorridorDiscount,
    int SearchCap,
    int LabelJump,
    int LabelPerMm)
{
    /// <summary>
    /// A bend costs four steps and a crossing twenty, so the router goes around before it
    /// crosses; a label starts at thirty steps and grows one per millimetre of span.
    /// </summary>
    public static WireCostTerms Default { get; } = new(
        Step: 1, Bend: 4, Crossing: 20, Hug: 2, NearText: 2, UnderField: 10,
        CorridorDiscount: 0, SearchCap: 200_000, LabelJump: 30, LabelPerMm: 1);
}

/// <summary>A box kept for one owner's wiring; others pay to route through it.</summary>
public sealed record ReservedCorridor(Box2L Bounds, string Owner);

/// <summary>
/// One net routed as a tree: its segments, the points where a branch ended on the net's own wire
/// (junctions), the pins it could not reach, and its cost, crossings and bends.
/// </summary>
public sealed record NetRoute(
    string Net,
    IReadOnlyList<PlannedWire> Segments,
    IReadOnlyList<Vector2L> Junctions,
    IReadOnlyList<Vector2L> Unreachable,
    int Cost,
    int Crossings,
    int Bends)
{
    /// <summary>Total length of the segments.</summary>
    public long Length => Segments.Sum(w => Math.Abs(w.End.X - w.Start.X) + Math.Abs(w.End.Y - w.Start.Y));
}

/// <summary>One region's tally in the wire price ledger.</summary>
public sealed record RegionPrice(
    string Region,
    int Crossings,
    int Bends,
    int Wired,
    int Labelled,
    IReadOnlyList<string> Fallbacks);

/// <summary>What the tidy pass leaves: the wires, the junctions, and the points where a wire runs over text.</summary>
public sealed record TidyResult(
    IReadOnlyList<PlannedWire> Wires,
    IReadOnlyList<PlannedJunction> Junctions,
    IReadOnlyList<Vector2L> TextOverlaps);

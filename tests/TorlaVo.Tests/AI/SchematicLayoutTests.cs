using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicLayoutTests
{
    private const long Grid = 25_400L;

    /// <summary>
    /// The connector-anchored planner asks the lane allocator for one lane per block beside its
    /// header pin (top 203200, gap 25400, a column budget of 72 grid steps), with the block's reach
    /// above and below its lane: lanes in a column keep the gap between neighbouring blocks (less
    /// half a step of snapping), land on odd grid multiples, and a block that would overrun the
    /// budget opens the next column.
    /// </summary>
    [Fact]
    public void Lanes_keep_blocks_apart_on_odd_grid_rows_and_overflow_into_a_new_column()
    {
        var allocator = new LaneAllocator(203_200L, Grid, Grid * 72);
        LaneRequest[] requests =
        [
            new("J1", "1", 150_000, 100_000, null, null),
            new("J1", "2", 200_000, 300_000, null, null),
            new("J1", "3", 700_000, 700_000, null, null),
            new("J1", "4", 50_000, 50_000, null, null),
        ];

        var lanes = allocator.Allocate(requests);

        // Lanes snap to the nearest grid row, so a block may sit up to half a step higher than
        // its reach asks.
        const long snap = LayoutGrid.Step / 2;
        Assert.Equal([0, 0, 1, 1], lanes.Select(l => l.Column));
        Assert.All(lanes, l => Assert.Equal(1, l.CenterY / LayoutGrid.Step % 2));
        Assert.True(lanes[0].CenterY - requests[0].AboveIu >= 203_200L - snap);
        Assert.True(lanes[1].CenterY - requests[1].AboveIu >= lanes[0].CenterY + requests[0].BelowIu + Grid - snap);
        Assert.True(lanes[2].CenterY - requests[2].AboveIu >= 203_200L - snap);
        Assert.True(lanes[3].CenterY - requests[3].AboveIu >= lanes[2].CenterY + requests[2].BelowIu + Grid - snap);
        Assert.True(lanes[1].CenterY + requests[1].BelowIu - 203_200L <= Grid * 72);
    }

    /// <summary>
    /// The feed measure walks the drawn wires from a connector pin to a block pin: a wire ending
    /// inside another (a T) joins it, wires that merely cross do not, and the route's length,
    /// excess over the Manhattan distance and corners are reported.
    /// </summary>
    [Fact]
    public void Feed_route_follows_joined_wires_and_ignores_crossings()
    {
        var sheet = new Schematic();
        // Header pin at (0,0) → right to (100000,0) → down to (100000,50000) → right to the block
        // pin at (200000,50000). A spur T-joins the first run at (50000,0).
        sheet.Wires.Add(new SchWire { Start = new(0, 0), End = new(100_000, 0) });
        sheet.Wires.Add(new SchWire { Start = new(100_000, 0), End = new(100_000, 50_000) });
        sheet.Wires.Add(new SchWire { Start = new(100_000, 50_000), End = new(200_000, 50_000) });
        sheet.Wires.Add(new SchWire { Start = new(50_000, 0), End = new(50_000, -80_000) });
        // A vertical wire crossing the last run without a junction, leading elsewhere.
        sheet.Wires.Add(new SchWire { Start = new(150_000, 0), End = new(150_000, 120_000) });

        var shape = FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(200_000, 50_000), new Vector2L(1, 0));

        Assert.NotNull(shape);
        Assert.Equal(25.0, shape.DrawnMm);
        Assert.Equal(25.0, shape.DirectMm);
        Assert.Equal(0.0, shape.ExcessMm);
        Assert.Equal(2, shape.Corners);
        Assert.NotNull(FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(50_000, -80_000), new Vector2L(0, -1)));
        Assert.Null(FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(150_000, 120_000), new Vector2L(0, 1)));
    }
}

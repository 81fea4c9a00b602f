/*
 * Checks that a KiCad connection-width finding on a zone is traced back to the narrow spot in the
 * zone's saved fill. The fill is two 1 mm squares, at X 0..1 mm and 2..3 mm, joined by a strip
 * from Y 0.45 to 0.55 mm. That strip forms a neck 0.1 mm tall.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Engineering;
using Xunit;

namespace TorlaVo.Tests.KiCad;

public class ChecklistLocateTests
{
    /// <summary>
    /// Locating a KiCad connection_width finding from the checklist: the saved fill of two pads
    /// joined by a 0.1 mm neck yields one span across that neck on the reported layer.
    /// </summary>
    [Fact]
    public void ConnectionWidthFindingIsLocatedAtTheSavedFillNeck()
    {
        var zone = new Zone { Layers = LayerSet.Of(LayerId.FCu) };
        zone.FilledPolygons[LayerId.FCu] =
        [[
            new(0, 0), new(1_000_000, 0), new(1_000_000, 450_000), new(2_000_000, 450_000), new(2_000_000, 0),
            new(3_000_000, 0), new(3_000_000, 1_000_000), new(2_000_000, 1_000_000), new(2_000_000, 550_000),
            new(1_000_000, 550_000), new(1_000_000, 1_000_000), new(0, 1_000_000),
        ]];
        var board = new Board();
        board.Zones.Add(zone);
        var clicked = new CrossProbeTarget { BoardItemUuid = zone.Id.ToString() };
        var evidence = new CheckEvidence
        {
            Source = "KiCad DRC",
            RuleId = "connection_width",
            Description = "Copper connection too narrow (minimum connection width 0.2 mm; actual 0.1 mm) (F.Cu)",
            Targets = [clicked],
        };

        var review = ConnectionWidthReviewService.Create(board, evidence, clicked);

        Assert.NotNull(review);
        Assert.Equal(LayerId.FCu, review.Layer);
        var neck = Assert.Single(review.Candidates);
        Assert.Equal(100_000, neck.Start.DistanceTo(neck.End));
        // A span of 100 000 units (0.1 mm) with the same X at both ends crosses the neck
        // vertically, from one long edge of the strip to the other.
        Assert.Equal(neck.Start.X, neck.End.X);
        // An excluded finding produces no review at all.
        Assert.Null(ConnectionWidthReviewService.Create(board, evidence with { Excluded = true }, clicked));
    }
}

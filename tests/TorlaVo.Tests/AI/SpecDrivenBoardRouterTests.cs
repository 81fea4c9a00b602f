/*
 * Checks the spec-driven router on the Divider test board with its tracks removed. One run uses a
 * routing strategy and must close all three unconnected items at the requested width with no new
 * clearance fault, every change undoable through the history. The other run starts with a session
 * deadline that has already passed.
 */
using TorlaVo.AI.Ir.Intent.Routing;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Routing.Intent;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecDrivenBoardRouterTests
{
    /// <summary>
    /// Tracks are removed from both FileOrderedItems and Tracks, so neither view of the parsed
    /// board still holds a track for the router to find.
    /// </summary>
    static Board StrippedDivider()
    {
        var board = KicadPcbParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_pcb")));
        foreach (var track in board.Tracks.ToList())
            board.FileOrderedItems.Remove(track);
        board.Tracks.Clear();
        return board;
    }

    [Fact]
    public async Task Strategy_routed_board_closes_its_ratsnest_with_the_strategy_widths_and_no_new_clearance_fault()
    {
        var board = StrippedDivider();
        var history = new EditHistory();
        // GND is marked critical and VIN asks for a 300_000 width; NOPE names a net the board
        // lacks, and routing must still succeed with it present.
        var strategy = new AppliedRoutingStrategy(["GND"], new Dictionary<string, long>(StringComparer.Ordinal) { ["VIN"] = 300_000, ["NOPE"] = 400_000 });

        var outcome = await SpecDrivenBoardRouter.RouteAndFillAsync(board, history, routingStrategy: strategy);

        Assert.Equal(3, outcome.UnconnectedBefore);
        Assert.Equal(0, outcome.UnconnectedAfter);
        Assert.True(outcome.RoutedNets > 0, outcome.Summary);
        Assert.Equal(0, outcome.NewClearanceViolations);
        Assert.Empty(new ClearanceRule().Check(board, new DrcSettings()));
        var vin = board.Nets.GetByName("VIN")!.NetCode;
        Assert.Contains(board.Tracks, t => t.NetCode == vin && t.Width == 300_000);
        Assert.Contains(outcome.IntentDispositions, d => d.Kind == IntentItemKind.CriticalNet && d.Target == "GND" && d.Action == IntentItemAction.Applied);
        // Everything the router laid went through the history.
        history.UndoToDepth(0);
        // Undoing to depth 0 leaves no tracks or vias only if every item the router added was
        // recorded in this history.
        Assert.Empty(board.Tracks);
        Assert.Empty(board.Vias);
    }

    [Fact]
    public async Task Passed_session_deadline_starts_no_connection_and_reports_a_partial_outcome_the_finisher_completes()
    {
        var board = StrippedDivider();

        var outcome = await SpecDrivenBoardRouter.RouteAndFillAsync(board, new EditHistory(), sessionDeadlineUtc: DateTime.UtcNow.AddSeconds(-1));

        Assert.True(outcome.SessionDeadlineExpired);
        Assert.Equal(0, outcome.RoutedNets);
        Assert.Equal(3, outcome.DeadlineSkippedNets);
        Assert.False(outcome.EscalationRan);
        Assert.Contains("PARTIAL", outcome.Summary);
        // Even with all three nets skipped, UnconnectedAfter must be 0: the outcome reported as
        // partial still ends with the ratsnest closed.
        Assert.Equal(0, outcome.UnconnectedAfter);
    }
}

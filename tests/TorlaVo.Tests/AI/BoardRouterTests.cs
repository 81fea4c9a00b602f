/*
 * Loads the Divider sample board, strips all its tracks, and routes it again with
 * BoardRouter.RouteAndFill through an edit history. It then checks that every connection is
 * closed, that the clearance rule finds nothing, and that undoing the history to depth 0 removes
 * every routed track.
 */
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardRouterTests
{
    [Fact]
    public void Router_closes_the_ratsnest_of_a_stripped_board_without_clearance_faults_and_one_undo_per_track_set_restores_it()
    {
        var board = KicadPcbParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_pcb")));
        // Tracks are removed from both the file-ordered item list and the track list, so neither
        // keeps a stale copy.
        foreach (var track in board.Tracks.ToList())
            board.FileOrderedItems.Remove(track);
        board.Tracks.Clear();
        var history = new EditHistory();

        var outcome = BoardRouter.RouteAndFill(board, history);

        Assert.True(outcome.UnconnectedBefore > 0);
        Assert.Equal(0, outcome.UnconnectedAfter);
        // The board starts with no tracks, so TracksAdded must equal the number of tracks now on
        // it.
        Assert.Equal(board.Tracks.Count, outcome.TracksAdded);
        Assert.Empty(new ClearanceRule().Check(board, new DrcSettings()));
        // Every routed track went through the history: undoing it all leaves the stripped board.
        history.UndoToDepth(0);
        Assert.Empty(board.Tracks);
    }
}

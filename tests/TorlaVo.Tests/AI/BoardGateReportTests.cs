using TorlaVo.AI.Acceptance.Board;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardGateReportTests
{
    /// <summary>
    /// The board gate report of a saved board: an open net is counted and named, the report is
    /// stored beside the board and reused while the board is unchanged, and a changed board is
    /// measured again. With no kicad-cli on PATH the oracle section says it did not run.
    /// </summary>
    [Fact]
    public async Task The_gate_report_names_an_open_net_is_kept_beside_the_board_and_recomputed_when_the_board_changes()
    {
        string root = Directory.CreateTempSubdirectory("torlavo-gate-").FullName;
        try
        {
            string board = Path.Combine(root, "demo.kicad_pcb");
            await File.WriteAllTextAsync(board, BoardAcceptanceTests.Board(routed: false));

            BoardGateReport open = await BoardGateReportBuilder.GetOrComputeAsync(board);

            Assert.Equal(1, open.Connectivity.UnconnectedCount);
            Assert.StartsWith("SIG (", Assert.Single(open.Connectivity.UnclosedConnections));
            Assert.Equal("none", open.SchematicHierarchySha256);
            Assert.Equal(BoardGateReportBuilder.CurrentGateFingerprint, open.GateFingerprint);
            Assert.Equal(KicadCliBoardOracle.LocateKicadCli() is not null, open.KicadCli.Ran);
            Assert.True(File.Exists(Path.Combine(root, "demo.gate-report.json")));

            BoardGateReport again = await BoardGateReportBuilder.GetOrComputeAsync(board);
            Assert.Equal(open.GeneratedAtUtc, again.GeneratedAtUtc);

            await File.WriteAllTextAsync(board, BoardAcceptanceTests.Board(routed: true));
            BoardGateReport routed = await BoardGateReportBuilder.GetOrComputeAsync(board);
            Assert.NotEqual(open.BoardSha256, routed.BoardSha256);
            Assert.Equal(0, routed.Connectivity.UnconnectedCount);
            Assert.Empty(routed.Connectivity.UnclosedConnections);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

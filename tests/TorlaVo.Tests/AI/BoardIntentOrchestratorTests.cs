/*
 * Tests the board intent orchestrator with a stub author: a four-part design in three blocks is
 * compiled under a one-call budget, the author's plan is accepted, placed and routed, and a second
 * compile with no author reuses the accepted plan. RecordingAuthor keeps each baseline it is
 * handed and returns a fixed plan, so the test can count author calls and inspect what the
 * orchestrator offered. Both compiles share one folder and one library service, and the second
 * compile finds the cached plan in that folder.
 */
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardIntentOrchestratorTests
{
    private sealed class RecordingAuthor : IBoardIntentAuthor
    {
        public List<BoardIntentBaselineReference?> Baselines { get; } = [];

        public Task<BoardIntentAuthorResult> AuthorAsync(
            BoardDesign design,
            IReadOnlyList<(string, IReadOnlyList<DesignPart>)> blocks,
            BoardIntentBaselineReference? baseline = null,
            IReadOnlyList<string>? guardFindings = null,
            CancellationToken ct = default)
        {
            // A null baseline is recorded as well, so the list length equals the number of calls.
            Baselines.Add(baseline);
            // Every block in one column, top to bottom, the connector on the west edge.
            var plan = new BoardLayoutIntentPlan
            {
                Regions = blocks.Select((b, i) => new BoardRegionAssignment(b.Item1, Math.Min(i, 2), 0)).ToList(),
                ConnectorEdges = [new ConnectorEdgeAssignment("J1", BoardEdge.West, 0)],
            };
            return Task.FromResult(new BoardIntentAuthorResult(plan, ["plan"]));
        }
    }

    [Fact]
    public async Task The_board_intent_orchestrator_calls_the_author_within_budget_and_ships_a_routed_board_that_reads_back()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-board-intent-").FullName;
        try
        {
            var design = new BoardDesign { Title = "Intent" };
            void Add(string reference, string block, string symbol, string footprint, params (string Pin, string Net)[] nets)
            {
                var part = new DesignPart { RefDes = reference, Value = reference, SymbolLibId = symbol, FootprintLibId = footprint, BlockInstance = block };
                foreach (var (pin, net) in nets) { part.PinNets[pin] = net; design.Nets.Add(net); }
                design.Parts.Add(part);
                design.RequiredSymbolLibIds.Add(symbol);
                design.RequiredFootprintNicknames.Add(footprint.Split(':')[0]);
            }
            Add("J1", "IO", "Connector_Generic:Conn_01x02", "Connector_PinHeader_2.54mm:PinHeader_1x02_P2.54mm_Vertical", ("1", "VIN"), ("2", "GND"));
            Add("R1", "DIV", "Device:R", "Resistor_SMD:R_0805_2012Metric", ("1", "VIN"), ("2", "OUT"));
            Add("R2", "DIV", "Device:R", "Resistor_SMD:R_0805_2012Metric", ("1", "OUT"), ("2", "GND"));
            Add("C1", "FILT", "Device:C", "Capacitor_SMD:C_0805_2012Metric", ("1", "OUT"), ("2", "GND"));
            // A spec with only a board family and no mechanical contract still resolves to a
            // context for the Module family.
            var mechanical = ResolvedBoardMechanicalContext.Resolve(new DesignSpec { BoardFamily = "Module" });
            var library = new LibraryService();
            // The library is configured on the project folder with null as the second path, then
            // scanned before any compile uses it.
            library.Configure(dir, null);
            await library.ScanLibrariesAsync();

            var author = new RecordingAuthor();
            // CallCappedBudget(1) permits one author call; includeDeterministicFloorplan produces
            // the floor board whose floorplan becomes the author's baseline.
            var result = await BoardIntentOrchestrator.CompileWithMechanicalContextAsync(
                dir, "intent", design, library, author, new CallCappedBudget(1),
                mechanical: mechanical, includeDeterministicFloorplan: true);

            // A budget of one allows one author call, handed the floorplan read off the floor board.
            var baseline = Assert.Single(author.Baselines);
            Assert.NotNull(baseline);
            Assert.NotEmpty(baseline!.Regions);
            // The one-column plan routes as completely as the floor, so it is accepted and placed under.
            Assert.Equal(PlanSources.Author, result.PlanSource);
            Assert.True(result.Outcome.IntentAccepted);
            // Three regions, one each for the IO, DIV and FILT blocks.
            Assert.Equal(3, result.Outcome.Intent.Regions.Count);
            var board = KicadPcbParser.ParseFile(result.Outcome.BoardPath);
            // Every design part, and nothing else, must be on the board read back from disk.
            Assert.Equal(
                design.Parts.Select(p => p.RefDes).Order(StringComparer.Ordinal),
                board.Footprints.Select(f => f.Reference).Order(StringComparer.Ordinal));
            Assert.Equal(0, result.ShippedRouteOutcome.UnconnectedAfter);

            // With no author the accepted plan is replayed from the project's plan cache; nothing is authored.
            var plain = await BoardIntentOrchestrator.CompileWithMechanicalContextAsync(
                dir, "plain", design, library, null, new CallCappedBudget(3),
                mechanical: mechanical, includeDeterministicFloorplan: true);
            Assert.Empty(plain.AuthorAttempts);
            Assert.Equal(PlanSources.Cache, plain.PlanSource);
            Assert.True(plain.Outcome.IntentAccepted);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}

using TorlaVo.AI.Ir;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardGeneratorTests
{
    [Fact]
    public async Task The_demo_shield_is_written_as_a_board_that_reads_back_with_every_footprint_the_installed_libraries_hold()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-board-").FullName;
        try
        {
            var library = new LibraryService();
            var path = await BoardGenerator.GenerateDemoShieldBoardAsync(dir, "demo", library);

            var board = KicadPcbParser.Parse(await File.ReadAllTextAsync(path));
            var placed = board.Footprints.ToDictionary(footprint => footprint.Reference, StringComparer.Ordinal);
            var design = BoardDesignAssembler.AssembleDemoShield();
            int expected = 0;
            foreach (var part in design.Parts.Where(part => part.FootprintLibId.Length > 0))
            {
                var (nickname, name) = (part.FootprintLibId.Split(':')[0], part.FootprintLibId.Split(':')[1]);
                if (await library.GetFootprintAsync(nickname, name) is null)
                {
                    // A footprint the installed KiCad libraries lack is skipped, never half placed.
                    Assert.False(placed.ContainsKey(part.RefDes), part.RefDes);
                    continue;
                }
                expected++;
                Assert.True(placed.TryGetValue(part.RefDes, out var footprint), $"{part.RefDes} ({part.FootprintLibId}) is missing");
                Assert.Equal(part.FootprintLibId, footprint!.LibraryId);
                // Every pad the design wires carries its net in the file.
                foreach (var (pin, net) in part.PinNets.Where(pair => footprint.Pads.Exists(pad => pad.Number == pair.Key)))
                    Assert.Equal(net, board.Nets.GetByCode(footprint.Pads.First(pad => pad.Number == pin).NetCode)?.Name);
            }
            Assert.True(expected > 30, $"only {expected} footprints were available");
            // No two footprints share a reference, and all sit inside the Arduino outline.
            Assert.Equal(board.Footprints.Count, placed.Count);
            var outline = TorlaVo.Core.Geometry.BoardOutlineService.BuildBoardOutline(board);
            Assert.Single(outline);
            Assert.All(board.Footprints, footprint => Assert.NotEqual(Clipper2Lib.PointInPolygonResult.IsOutside,
                Clipper2Lib.Clipper.PointInPolygon(new Clipper2Lib.Point64(footprint.Position.X, footprint.Position.Y), outline[0])));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}

/*
 * Checks that building project libraries in a temporary folder sorts each requested symbol and
 * footprint library into resolved or unresolved lists against the installed KiCad libraries, and
 * that a fresh library service configured on that folder then finds what was resolved. The folder
 * is deleted in finally even when an assertion fails.
 */
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Library;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardAssetLibraryBuilderTests
{
    [Fact]
    public async Task Harvest_lists_the_installed_kicad_libraries_in_the_project_tables_and_names_what_it_could_not_find()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-harvest-").FullName;
        try
        {
            var result = await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(dir,
                [new RequiredSymbol("Device", "R"), new RequiredSymbol("Device", "NoSuchPart"), new RequiredSymbol("NoSuchLib", "X")],
                [new RequiredFootprint("Resistor_SMD"), new RequiredFootprint("NoSuchFootprints")]);

            Assert.Equal(["Device:R"], result.ResolvedSymbols);
            // The order matches the request order, and an entry is unresolved whether its whole
            // library or only the symbol is missing.
            Assert.Equal(["Device:NoSuchPart", "NoSuchLib:X"], result.UnresolvedSymbols);
            Assert.Equal(["Resistor_SMD"], result.ResolvedFootprints);
            Assert.Equal(["NoSuchFootprints"], result.UnresolvedFootprints);

            // The project's own tables now give the library service the symbol and the footprint folder.
            var library = new LibraryService();
            // The second path names a folder this test never creates, leaving the project's own
            // tables as the only source found.
            library.Configure(dir, Path.Combine(dir, "no-global-tables"));
            await library.ScanLibrariesAsync();
            Assert.Equal(FootprintLibraryStatus.Available, library.InspectFootprintLibrary("Resistor_SMD"));
            Assert.Contains(await library.SearchSymbolsAsync("R", 1000), s => s.LibraryName == "Device" && s.Name == "R");
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}

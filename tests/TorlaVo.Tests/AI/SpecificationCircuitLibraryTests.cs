/*
 * Builds a small project on disk with one symbol library and one footprint library registered
 * through lib-table files, then scans them with LibraryService. It checks how
 * SpecificationCircuitLibrary reads a symbol search and inspects related records. From one search
 * hit, the inspection appends the symbol and then its suggested footprint to the shared fact list.
 * After the footprint file is deleted, the missing asset shows up in the issue list instead of as
 * a fact.
 */
using System.Text.Json;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Library;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecificationCircuitLibraryTests
{
    [Fact]
    public async Task A_single_symbol_hit_is_inspected_with_its_suggested_footprint_and_a_missing_asset_is_an_issue()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-library-" + Guid.NewGuid().ToString("N"));
        // Creating parts.pretty up front gives the footprint table's URI a directory before the
        // footprint file is written into it.
        Directory.CreateDirectory(Path.Combine(project, "parts.pretty"));
        try
        {
            // ${KIPRJMOD} is KiCad's project-directory variable, so both table URIs point inside
            // this temporary project.
            File.WriteAllText(Path.Combine(project, "sym-lib-table"),
                "(sym_lib_table (lib (name \"Sensors\")(type \"KiCad\")(uri \"${KIPRJMOD}/sensors.kicad_sym\")(options \"\")(descr \"\")))");
            File.WriteAllText(Path.Combine(project, "fp-lib-table"),
                "(fp_lib_table (lib (name \"Parts\")(type \"KiCad\")(uri \"${KIPRJMOD}/parts.pretty\")(options \"\")(descr \"\")))");
            // The TMP117 symbol names Parts:WSON-6 as its footprint, the link the inspection
            // follows from symbol to footprint; its two pins give the expected pin numbers 1 and
            // 2.
            File.WriteAllText(Path.Combine(project, "sensors.kicad_sym"), """
                (kicad_symbol_lib (version 20211014) (generator test)
                  (symbol "TMP117" (in_bom yes) (on_board yes)
                    (property "Reference" "U" (id 0) (at 0 0 0))
                    (property "Value" "TMP117" (id 1) (at 0 0 0))
                    (property "Footprint" "Parts:WSON-6" (id 2) (at 0 0 0))
                    (symbol "TMP117_1_1"
                      (pin power_in line (at 0 0 0) (length 2.54) (name "V+" (effects (font (size 1.27 1.27)))) (number "1" (effects (font (size 1.27 1.27)))))
                      (pin bidirectional line (at 0 2.54 0) (length 2.54) (name "SDA" (effects (font (size 1.27 1.27)))) (number "2" (effects (font (size 1.27 1.27))))))))
                """);
            File.WriteAllText(Path.Combine(project, "parts.pretty", "WSON-6.kicad_mod"), """
                (footprint "WSON-6" (version 20211014) (generator test) (layer "F.Cu")
                  (descr "WSON 6 pins")
                  (pad "1" smd rect (at -1 0) (size 0.5 0.3) (layers "F.Cu" "F.Paste" "F.Mask"))
                  (pad "2" smd rect (at 1 0) (size 0.5 0.3) (layers "F.Cu" "F.Paste" "F.Mask")))
                """);
            var library = new LibraryService();
            library.Configure(project, project);
            await library.ScanLibrariesAsync();

            // Only the lookup kind and the query text are given; the remaining lookup fields are
            // null.
            var search = await SpecificationCircuitLibrary.ReadAsync(library, new("symbol-search", "tmp117", null, null, null, null));
            var facts = new List<SpecificationCircuitFact> { search };
            var issues = new List<string>();
            await SpecificationCircuitLibrary.InspectRelatedAsync(library, search, facts, issues, null, CancellationToken.None);

            Assert.Empty(issues);
            // The order shows the symbol is appended after the search hit and the footprint it
            // names after the symbol.
            Assert.Equal(["symbol-search", "symbol", "footprint"], facts.Select(fact => fact.Lookup.Kind));
            using var symbol = JsonDocument.Parse(facts[1].Content);
            Assert.Equal(["1", "2"], symbol.RootElement.GetProperty("pins").EnumerateArray().Select(pin => pin.GetProperty("number").GetString()));
            using var footprint = JsonDocument.Parse(facts[2].Content);
            Assert.Equal("Parts", facts[2].Lookup.Library);
            Assert.Equal(2, footprint.RootElement.GetProperty("pads").GetArrayLength());
            var found = await SpecificationCircuitLibrary.ReadAsync(library, new("footprint-search", "wson", null, null, null, null));
            Assert.Contains("WSON-6", found.Content);

            // A symbol that names a footprint the libraries lack keeps its search hit and records an issue.
            File.Delete(Path.Combine(project, "parts.pretty", "WSON-6.kicad_mod"));
            // The retry starts from the search hit and the known symbol fact and inspects the
            // symbol; a count still of 2 means no footprint fact was added.
            var retry = new List<SpecificationCircuitFact> { search, facts[1] };
            await SpecificationCircuitLibrary.InspectRelatedAsync(library, facts[1], retry, issues, null, CancellationToken.None);
            Assert.Equal(2, retry.Count);
            Assert.Contains("Parts:WSON-6", Assert.Single(issues));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}

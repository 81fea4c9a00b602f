/*
 * Checks the datasheet-grounded reviewer on a hand-built schematic of three regulator symbols and
 * one resistor, using a stub facts provider that records each part number it is asked for, throws
 * for REG2, and returns the same stated facts for any other part. Symbol and Definition build the
 * placed symbols and their library definitions. The review is expected to fetch only non-passive
 * parts that have a datasheet URL and to compare what it gets back with the symbol's pins and
 * their connections. FormatReport then turns the report into text with a summary line and per-rule
 * counts.
 */
using System.Text.Json;
using TorlaVo.AI.Models;
using TorlaVo.AI.Plugins;
using TorlaVo.AI.Quality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class DatasheetReviewTests
{
    /// <summary>
    /// Positions are in nanometres; x values of 0, 50, 100 and 150 mm keep the symbols apart.
    /// </summary>
    private static SchSymbol Symbol(string reference, string value, string libId, string datasheet, long x)
    {
        var symbol = new SchSymbol { LibId = libId, Position = new Vector2L(x, 0) };
        symbol.Fields.Add(new SchField { Name = SchSymbol.ReferenceField, Value = reference });
        symbol.Fields.Add(new SchField { Name = SchSymbol.ValueField, Value = value });
        symbol.Fields.Add(new SchField { Name = "Datasheet", Value = datasheet });
        return symbol;
    }

    /// <summary>
    /// y is incremented before each use, so pins stack at 2.54 mm steps starting at y 2.54 mm, all
    /// in one unit numbered 1.
    /// </summary>
    private static LibSymbol Definition(string name, params (string Number, string Name, PinElectricalType Type)[] pins)
    {
        var unit = new LibSubSymbol { Name = name + "_1_1", Unit = 1 };
        int y = 0;
        foreach (var (number, pinName, type) in pins)
            unit.Pins.Add(new LibSymbolPin { Number = number, Name = pinName, ElectricalType = type, Position = new Vector2L(0, y += 2_540_000) });
        var symbol = new LibSymbol { Name = name };
        symbol.SubSymbols.Add(unit);
        return symbol;
    }

    [Fact]
    public async Task The_grounded_review_checks_fetched_parts_against_their_datasheet_and_skips_the_rest()
    {
        var schematic = new Schematic();
        schematic.LibSymbols["Test:REG"] = Definition("REG",
            ("1", "VIN", PinElectricalType.PowerIn), ("2", "GND", PinElectricalType.PowerIn), ("3", "VOUT", PinElectricalType.PowerOut));
        schematic.LibSymbols["Device:R"] = Definition("R", ("1", "~", PinElectricalType.Passive), ("2", "~", PinElectricalType.Passive));
        schematic.Symbols.Add(Symbol("U1", "REG1", "Test:REG", "https://datasheets.invalid/reg1.pdf", 0));
        schematic.Symbols.Add(Symbol("U2", "REG2", "Test:REG", "https://datasheets.invalid/reg2.pdf", 50_000_000));
        schematic.Symbols.Add(Symbol("U3", "REG3", "Test:REG", "", 100_000_000));
        schematic.Symbols.Add(Symbol("R1", "10k", "Device:R", "https://datasheets.invalid/r.pdf", 150_000_000));

        var asked = new List<string>();
        var provider = new DatasheetFactsProvider((request, _) =>
        {
            asked.Add(request.PartNumber);
            if (request.PartNumber == "REG2")
                throw new HttpRequestException("datasheet host unreachable");
            // pin_count 5 disagrees with the three pins defined for REG, which is where the one
            // pin count finding for U1 comes from.
            var stated = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                """{"pin_count": 5, "design_hints": ["Place a 1 uF ceramic capacitor within 5 mm of VIN."]}""");
            return Task.FromResult(new ComponentAnalysisResult
            {
                ComponentName = request.PartNumber,
                Parameters = new ComponentElectricalParameters { CurrentMax = 1.0, Additional = stated },
            });
        });

        var report = await DatasheetGroundedReviewer.ReviewAsync(schematic, provider);

        // Only the ICs with a datasheet URL were fetched; REG2's failed fetch, U3 (no URL) and the
        // passive R1 are skipped.
        Assert.Equal(["REG1", "REG2"], asked);
        // PartsChecked counts only the successful fetch; REG2's thrown fetch lands in the skipped
        // count rather than failing the review.
        Assert.Equal(1, report.PartsChecked);
        Assert.Equal(3, report.PartsSkipped);
        Assert.All(report.Findings, f => Assert.Equal("U1", f.Subject));
        Assert.Single(report.Findings, f => f.RuleId == DatasheetGroundedReviewer.PinCountRule);
        // Nothing is wired: both power inputs are off any rail; the power output is not checked.
        Assert.Equal(2, report.Findings.Count(f => f.RuleId == DatasheetGroundedReviewer.PowerPinRailRule));
        // The design hint text is carried through into a finding's description.
        Assert.Contains(report.Findings, f => f.RuleId == DatasheetGroundedReviewer.DesignHintRule && f.Description.Contains("within 5 mm of VIN"));

        // The report text opens with the checked and skipped counts and lists each rule with its
        // severity and number of findings, here Error and 2 for the rail rule.
        var text = DatasheetReviewPlugin.FormatReport(report);
        Assert.StartsWith("Datasheet-grounded review: 1 part(s) checked, 3 skipped", text);
        Assert.Contains("datasheet.power-pin-rail (Error, 2):", text);
    }
}

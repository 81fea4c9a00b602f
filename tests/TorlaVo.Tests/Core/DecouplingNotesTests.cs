/*
 * Builds a small schematic in code, an IC and a capacitor tied to shared nets by labels, and
 * checks that DecouplingNotes.Candidates groups the capacitor under the IC's supply rail with only
 * the nearby text note. IcWithCap sets up the sheet both tests read, and the second test first
 * adds an open polyline.
 */
using TorlaVo.Core.DesignQuality.Motifs.IcSupply;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.Core;

public class DecouplingNotesTests
{
    /// <summary>
    /// Each library symbol gets one sub-symbol, unit 0, whose pin names copy their numbers; pin
    /// positions are relative to the symbol origin.
    /// </summary>
    static LibSymbol Lib(string name, params (string Number, long X, long Y)[] pins)
    {
        var sub = new LibSubSymbol { Name = name + "_0_1", Unit = 0 };
        foreach (var (number, x, y) in pins) sub.Pins.Add(new LibSymbolPin { Number = number, Name = number, Position = new Vector2L(x, y) });
        return new LibSymbol { Name = name, SubSymbols = [sub] };
    }

    static SchSymbol Part(string libId, string reference, string value, Vector2L at) => new()
    {
        LibId = libId,
        Position = at,
        Fields = [new SchField { Name = SchSymbol.ReferenceField, Value = reference }, new SchField { Name = SchSymbol.ValueField, Value = value }],
    };

    static (Schematic Sheet, SchSymbol C1) IcWithCap()
    {
        var sheet = new Schematic();
        // Worked numbers: U1 at (1_000_000, 1_000_000) puts pin 1 at (949_200, 1_000_000), pin 2
        // at (1_050_800, 1_000_000) and pin 3, its library Y of 50_800 flipped, at (1_000_000,
        // 949_200); C1's pins land at Y 1_087_300 and 1_112_700, so C1 sits across +3V3 and GND.
        sheet.LibSymbols["T:IC"] = Lib("T:IC", ("1", -50_800, 0), ("2", 50_800, 0), ("3", 0, 50_800));
        sheet.LibSymbols["T:C"] = Lib("T:C", ("1", 0, 12_700), ("2", 0, -12_700));
        var u1 = Part("T:IC", "U1", "MCU", new Vector2L(1_000_000, 1_000_000));
        var c1 = Part("T:C", "C1", "100nF", new Vector2L(800_000, 1_100_000));
        sheet.Symbols.AddRange([u1, c1]);
        // Pins are joined by labels at their connection points (library Y up, sheet Y down).
        (string Net, Vector2L At)[] ties =
        [
            ("+3V3", new(949_200, 1_000_000)), ("GND", new(1_050_800, 1_000_000)), ("OUT", new(1_000_000, 949_200)),
            ("+3V3", new(800_000, 1_087_300)), ("GND", new(800_000, 1_112_700)),
        ];
        sheet.Labels.AddRange(ties.Select(t => new SchLabel { Name = t.Net, Position = t.At }));
        sheet.Texts.Add(new SchText { Value = "C1 decouples U1 VDD", Position = new Vector2L(800_000, 1_200_000) });
        sheet.Texts.Add(new SchText { Value = "unrelated", Position = new Vector2L(3_000_000, 3_000_000) });
        return (sheet, c1);
    }

    [Fact]
    public void A_note_beside_a_decoupling_capacitor_is_a_candidate_for_its_ic_rail_and_a_far_note_is_not()
    {
        var (sheet, c1) = IcWithCap();

        var group = Assert.Single(DecouplingNotes.Candidates(sheet));

        // The group key joins the IC reference and the rail net.
        Assert.Equal("U1|+3V3", group.Key);
        Assert.Same(c1, Assert.Single(group.Caps));
        var note = Assert.Single(group.Notes);
        Assert.Equal("C1 decouples U1 VDD", note.Text);
        Assert.False(note.Enclosing);
    }

    [Fact]
    public void An_open_zigzag_line_around_a_capacitor_is_not_a_frame()
    {
        var (sheet, _) = IcWithCap();
        sheet.Shapes.Add(new SchShape { ShapeType = SchShapeType.Polyline, Points = [new(500_000, 500_000), new(3_500_000, 3_500_000), new(500_000, 3_500_000)] });

        var note = Assert.Single(Assert.Single(DecouplingNotes.Candidates(sheet)).Notes);

        Assert.Equal("C1 decouples U1 VDD", note.Text);
    }
}

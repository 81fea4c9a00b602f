/*
 * Checks how model answers are turned into schematic edits and parsed. The first test parses a
 * fenced JSON repair answer for the Divider sheet, builds a command bounded by a crop box, runs
 * and undoes it, and checks that an edit outside the crop is refused. The second parses a
 * note-intent answer whose abstain field is null.
 */
using TorlaVo.AI.Quality.Repair;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class AiRepairEditTests
{
    /// <summary>
    /// 10,000 internal units per millimetre, so 100 * IuPerMm is 100 mm.
    /// </summary>
    private const long IuPerMm = 10_000;

    /// <summary>
    /// A model's repair answer redraws the R1-R2 wire pin to pin: the answer becomes one command
    /// that deletes the old wire and adds the new one under an id derived from the finding, the
    /// same id every time; undo leaves the sheet as it was, and an edit outside the crop is refused.
    /// </summary>
    [Fact]
    public void A_repair_answer_becomes_one_undoable_command_with_stable_ids_inside_its_crop()
    {
        Schematic sheet = KicadSchParser.ParseFile(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_sch"));
        Guid oldWire = Guid.Parse("2f0a1d3e-4b5c-4d6e-8f70-000000000004");
        var finding = new QualityViolation("v1", "wire_detour", "R1-R2 wire", DrcSeverity.Warning, QualityCategory.Routing,
            new Vector2L(100 * IuPerMm, 102 * IuPerMm), [.. sheet.Symbols.Where(s => s.Reference is "R1" or "R2")], 1)
        { Subject = "R1-R2" };
        // The crop spans 95 to 105 mm in x and 95 to 110 mm in y, around the finding at (100, 102)
        // mm.
        Box2L crop = Box2L.FromCorners(new Vector2L(95 * IuPerMm, 95 * IuPerMm), new Vector2L(105 * IuPerMm, 110 * IuPerMm));
        // Three dollar signs let {{{oldWire}}} interpolate while the JSON's single braces stay
        // literal; the answer is wrapped in a ```json fence.
        AiAnswer answer = AiRepairEdits.Parse($$$"""
            ```json
            {"edits":[{"op":"delete_wire","uuid":"{{{oldWire}}}"},
                      {"op":"add_wire","from":{"ref":"R1","pin":"2"},"to":{"ref":"R2","pin":"1"}}],
             "rationale":"redraw pin to pin"}
            ```
            """);
        int wires = sheet.Wires.Count;

        IEditCommand command = AiRepairEdits.ToCommand(sheet, answer, finding, crop);
        // Building the command changes nothing; the sheet is edited only on Execute.
        Assert.Equal(wires, sheet.Wires.Count);
        command.Execute();

        Assert.DoesNotContain(sheet.Wires, w => w.Id == oldWire);
        // The added wire is the single vertical segment at x = 100 mm lying between y = 98 and 107
        // mm.
        SchWire added = Assert.Single(sheet.Wires, w => w.Start.X == 100 * IuPerMm && w.End.X == 100 * IuPerMm && w.Start.Y > 98 * IuPerMm && w.End.Y < 107 * IuPerMm);
        // The id comes from a fixed name built from the finding's rule and subject, so the same
        // finding always yields the same id.
        Assert.Equal(DeterministicIds.FromName("ai-add-wire|wire_detour|R1-R2|1|0"), added.Id);
        command.Undo();
        Assert.Contains(sheet.Wires, w => w.Id == oldWire);
        Assert.DoesNotContain(sheet.Wires, w => w.Id == added.Id);
        Assert.Equal(wires, sheet.Wires.Count);

        // The crop from 200 to 210 mm lies away from the wire being deleted, so the delete is
        // reported as its one problem.
        AiAnswerException outside = Assert.Throws<AiAnswerException>(() => AiRepairEdits.ToCommand(sheet,
            AiRepairEdits.Parse("""{"edits":[{"op":"delete_wire","uuid":"2f0a1d3e-4b5c-4d6e-8f70-000000000001"}]}"""),
            finding, Box2L.FromCorners(new Vector2L(200 * IuPerMm, 200 * IuPerMm), new Vector2L(210 * IuPerMm, 210 * IuPerMm))));
        Assert.Contains("outside the crop box", Assert.Single(outside.Problems));
    }

    [Fact]
    public void A_note_intent_answer_with_a_null_abstain_is_read_as_the_answer()
    {
        var answer = NoteIntentLadder.Parse(
            """{"owner":"U1","intent":"local_bank","quote":"U1 bank","reason":"the note names U1","abstain":null}""",
            out List<string> problems);

        Assert.Empty(problems);
        // A JSON null for abstain parses as no abstain and adds no problem.
        Assert.Null(answer.Abstain);
        Assert.Equal(("U1", "local_bank"), (answer.Owner, answer.Intent));
    }
}

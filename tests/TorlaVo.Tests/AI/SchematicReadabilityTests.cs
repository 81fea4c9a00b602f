/*
 * Tests the readability checks and text-deconfliction passes on small sheets built in code: wires,
 * global-style labels, free texts and one library resistor. Each test scores a sheet, changes one
 * item's position, spin or height in place, and scores the same sheet object again, so every probe
 * or policy call must read the sheet's current state. The field-pair and text-repair passes change
 * the sheet they are given and report what they did through their result, a list of warnings or an
 * exception. The resistor tests read KiCad's Device library from its system install path.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicReadabilityTests
{
    private static Schematic Sheet(params SchematicItem[] items)
    {
        var sheet = new Schematic { HasExplicitUuid = true };
        foreach (var item in items)
        {
            // Only wires, labels and free texts are placed; an item of any other type is skipped
            // without error.
            switch (item)
            {
                case SchWire wire: sheet.Wires.Add(wire); break;
                case SchLabel label: sheet.Labels.Add(label); break;
                case SchText text: sheet.Texts.Add(text); break;
            }
        }
        return sheet;
    }

    /// <summary>
    /// Every label sits at y = 0, so it lands on the test wire from (0,0) to (400000,0). With
    /// left-bottom justification its text runs to the right of x. SDA at 50000 and SCL at 60000 are
    /// only 10000 IU apart, which is why their texts overlap.
    /// </summary>
    private static SchLabel Label(string name, long x) =>
        new() { Name = name, Position = new Vector2L(x, 0), JustifyH = TextJustifyH.Left, JustifyV = TextJustifyV.Bottom };

    /// <summary>
    /// The probe the deconfliction passes judge by: two labels on one wire whose texts overlap
    /// fail text_text_clearance naming both (their own wire is exempt, not a failure); once one
    /// label moves clear along the wire the same probe finds the sheet clean.
    /// </summary>
    [Fact]
    public void Probe_reports_two_overlapping_labels_and_clears_once_one_moves_apart()
    {
        var wire = new SchWire { Start = new Vector2L(0, 0), End = new Vector2L(400_000, 0) };
        var sda = Label("SDA", 50_000);
        var scl = Label("SCL", 60_000);
        var sheet = Sheet(wire, sda, scl);

        var before = SchematicReadabilityCandidateProbe.Evaluate(sheet);

        Assert.True(before.IsComplete);
        Assert.Equal(SchematicReadabilityOpenCalibrationDisposition.Supported, before.Evidence.Disposition);
        var failure = Assert.Single(before.TextTextRule.Occurrences,
            o => o.ComparatorOutcome == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
        // Both id pairs are sorted before comparing, so the test does not depend on which label
        // the probe calls the subject and which the obstacle.
        Assert.Equal(new[] { sda.Id, scl.Id }.Order(), new[] { failure.Subject.ObjectId, failure.Obstacle!.Value.ObjectId }.Order());
        // A negative signed distance means the two text boxes overlap; at zero or above they are
        // apart.
        Assert.True(failure.SignedDistanceIu < 0);
        Assert.All(before.TextWireRule.Occurrences,
            o => Assert.Equal(SchematicReadabilityOpenCalibrationComparatorOutcome.Blocking, o.ComparatorOutcome));

        // Moving SCL to x = 250000 puts it 200000 IU right of SDA while keeping it on the same
        // wire.
        scl.Position = new Vector2L(250_000, 0);
        var after = SchematicReadabilityCandidateProbe.Evaluate(sheet);

        Assert.True(after.IsComplete);
        Assert.DoesNotContain(after.TextTextRule.Occurrences,
            o => o.ComparatorOutcome == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
        // A different scene hash shows the second evaluation read the moved label and did not
        // reuse the first scene.
        Assert.NotEqual(before.Evidence.SceneSha256, after.Evidence.SceneSha256);
    }

    /// <summary>
    /// The production occurrence policy rejects a free text drawn across a wire (a label on its
    /// own wire passes), and a scene with a text it cannot draw is indeterminate, never clean.
    /// </summary>
    [Fact]
    public void Occurrence_policy_rejects_text_across_a_wire_and_withholds_a_verdict_on_an_undrawable_scene()
    {
        var wire = new SchWire { Start = new Vector2L(0, 0), End = new Vector2L(400_000, 0) };
        var label = Label("VIN", 20_000);
        // At y = 5000 the note sits just off the wire's line, so its text is drawn across the
        // wire.
        var note = new SchText { Value = "NOTE", Position = new Vector2L(200_000, 5_000) };
        var sheet = Sheet(wire, label, note);
        // The input wraps the sheet object, so each scene built from it later sees the note's new
        // position or height.
        var input = SchematicReadabilitySheetInput.ForRoot(sheet);

        var crossed = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(SchematicReadabilitySceneBuilder.Build(
            [input], TorlaVo.Core.Rendering.SchematicRenderSettings.PinnedReadabilityV1, input.SheetPath));

        Assert.Equal(SchematicProductionOccurrenceReadabilityStatus.Reject, crossed.Status);
        var issue = Assert.Single(crossed.Issues);
        Assert.Equal(SchematicProductionOccurrenceReadabilityIssueCode.TextWireOverlap, issue.Code);
        Assert.Contains(note.Id.ToString("D"), issue.Subject);
        Assert.Contains(wire.Id.ToString("D"), issue.Obstacle);

        // At y = -60000 the note is far enough from the wire that nothing overlaps, and the scene
        // is hard-clean.
        note.Position = new Vector2L(200_000, -60_000);
        var clear = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(SchematicReadabilitySceneBuilder.Build(
            [input], TorlaVo.Core.Rendering.SchematicRenderSettings.PinnedReadabilityV1, input.SheetPath));
        Assert.True(clear.IsHardClean);

        // A zero text height leaves the note with nothing to draw. The policy then returns
        // Indeterminate with one SceneIncomplete issue, not a clean verdict.
        note.TextHeight = 0;
        var undrawable = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(SchematicReadabilitySceneBuilder.Build(
            [input], TorlaVo.Core.Rendering.SchematicRenderSettings.PinnedReadabilityV1, input.SheetPath));
        Assert.Equal(SchematicProductionOccurrenceReadabilityStatus.Indeterminate, undrawable.Status);
        Assert.Equal(SchematicProductionOccurrenceReadabilityIssueCode.SceneIncomplete, Assert.Single(undrawable.Issues).Code);
    }

    private static (Schematic Sheet, SchSymbol Resistor, SchField Reference, SchField Value) OverlappingResistor()
    {
        // This reads the system KiCad symbol install, so the test needs Device.kicad_sym at this
        // exact path.
        var library = KicadSymLibParser.ParseFile("/usr/share/kicad/symbols/Device.kicad_sym");
        var sheet = new Schematic { HasExplicitUuid = true };
        sheet.LibSymbols["Device:R"] = library.Symbols.First(symbol => symbol.Name == "R");
        var resistor = new SchSymbol { LibId = "Device:R", Position = new Vector2L(1_000_000, 1_000_000) };
        // Reference and Value share one position and justification at offset (25400, -6350) from
        // the symbol, so their inks sit on top of each other.
        var reference = new SchField { Name = "Reference", Value = "R1", Position = new Vector2L(1_025_400, 993_650), JustifyH = TextJustifyH.Left };
        var value = new SchField { Name = "Value", Value = "10k", Position = new Vector2L(1_025_400, 993_650), JustifyH = TextJustifyH.Left };
        resistor.Fields.AddRange([reference, value]);
        sheet.Symbols.Add(resistor);
        return (sheet, resistor, reference, value);
    }

    /// <summary>
    /// The deconfliction job: a resistor whose Reference and Value are drawn on one spot has the
    /// pair moved together onto a candidate pose whose inks are apart, judged by the same scene.
    /// </summary>
    [Fact]
    public void Field_pair_pass_moves_an_overlapping_reference_value_pair_apart()
    {
        var (sheet, resistor, reference, value) = OverlappingResistor();
        var warnings = new List<string>();

        var result = SchematicReadabilityFieldPairDeconflictionPass.Apply(sheet, warnings, CancellationToken.None);

        var repair = Assert.Single(result.Repairs);
        Assert.Equal(resistor.Id, repair.Owner.ObjectId);
        Assert.True(repair.RepairedHardOverlap);
        Assert.Equal(2, result.FullSceneProbeCount);
        // The scene is rebuilt from the changed sheet, and only texts owned by the resistor are
        // kept, which gives exactly its two fields.
        var texts = SchematicReadabilityCandidateProbe.BuildScene(sheet).Scene!.Texts
            .Where(text => text.Key.ObjectId == resistor.Id).ToArray();
        Assert.Equal(2, texts.Length);
        // A non-negative distance between the two field texts shows the chosen pose really
        // separates them.
        Assert.True(SchematicReadabilityShadowMetric.MeasureTextToTextOccurrence(texts[0], texts[1]).SignedDistanceIu >= 0);
        Assert.NotEqual(reference.Position, value.Position);
        Assert.Contains(warnings, warning => warning.StartsWith("READABILITY-FIELD-PAIR: atomically moved R1", StringComparison.Ordinal));
    }

    /// <summary>With no candidate budget an overlapping pair abstains and the fields stay where they were.</summary>
    [Fact]
    public void Field_pair_pass_abstains_without_budget_and_leaves_the_fields()
    {
        var (sheet, _, reference, value) = OverlappingResistor();
        // The starting position is saved so the test can show that neither field moved after the
        // pass abstained.
        var at = reference.Position;

        // With a budget of zero the pass throws an abstention instead of returning a result, and
        // the sheet keeps its original poses.
        var abstention = Assert.Throws<SchematicTextDeconflictionAbstentionException>(() =>
            SchematicReadabilityFieldPairDeconflictionPass.Apply(sheet, [], CancellationToken.None, candidateBudgetPerPair: 0));

        Assert.Equal(SchematicTextDeconflictionAbstentionKind.CandidateBudgetExhausted, abstention.Kind);
        Assert.Equal(at, reference.Position);
        Assert.Equal(at, value.Position);
    }

    /// <summary>
    /// The bounded text repair turns one of two overlapping labels to a spin that clears the
    /// other, keeps it on its connection point, and reports the sheet repaired and clean.
    /// </summary>
    [Fact]
    public void Text_repair_turns_one_of_two_overlapping_labels_to_a_clear_spin()
    {
        var wire = new SchWire { Start = new Vector2L(0, 0), End = new Vector2L(400_000, 0) };
        var sda = Label("SDA", 50_000);
        var scl = Label("SCL", 60_000);
        var sheet = Sheet(wire, sda, scl);
        var warnings = new List<string>();

        var result = TextDeconflictionPass.ApplyStrictTerminal(sheet, warnings, CancellationToken.None,
            KicadSchSerializer.Serialize(sheet), null, false);

        Assert.Equal(SchematicTextDeconflictionOutcome.Repaired, result.Outcome);
        var repair = Assert.Single(result.Repairs);
        Assert.Equal("label-spin", repair.CandidateKind);
        // Both positions are unchanged because a label-spin repair only turns a label, so each
        // stays on its connection point on the wire.
        Assert.Equal(new Vector2L(50_000, 0), sda.Position);
        Assert.Equal(new Vector2L(60_000, 0), scl.Position);
        Assert.DoesNotContain(SchematicReadabilityCandidateProbe.Evaluate(sheet).TextTextRule.Occurrences,
            o => o.ComparatorOutcome == SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
    }
}

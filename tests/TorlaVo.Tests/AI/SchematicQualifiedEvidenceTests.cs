using System.Text;
using TorlaVo.AI.Ir;
using TorlaVo.Core.Drc;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

/// <summary>
/// The evidence a qualified schematic package is sealed with and refused by: the protected
/// readability census over the whole hierarchy, and the exact byte roster of the artifact.
/// </summary>
public class SchematicQualifiedEvidenceTests
{
    private static Schematic SheetWithTwoResistorsOnOneSpot()
    {
        var sheet = new Schematic();
        foreach (var reference in new[] { "R1", "R2" })
            sheet.Symbols.Add(new SchSymbol { LibId = "Device:R", Reference = reference, Value = "10k" });
        return sheet;
    }

    [Fact]
    public void The_protected_census_reads_every_sheet_and_counts_a_switched_off_rule_as_unauthorized()
    {
        var root = new Schematic();
        var child = SheetWithTwoResistorsOnOneSpot();
        root.Sheets.Add(new SchSheet { SheetName = "Filter", SheetFile = "filter.kicad_sch", SubSchematic = child });
        var generated = new QualitySettings { Profile = QualityProfile.Generated };

        var evaluation = SchematicProtectedReadabilityPolicy.EvaluateAuthority(root, generated);

        Assert.Equal(2, evaluation.SheetNames.Count);
        Assert.False(evaluation.IsClean);
        Assert.Contains(evaluation.Findings, finding => finding.Violation.RuleId == "text_not_overlapping");
        Assert.All(evaluation.Findings, finding => Assert.Equal(evaluation.SheetNames[1], finding.SheetName));
        Assert.True(SchematicProtectedReadabilityPolicy.EvaluateAuthority(new Schematic(), generated).IsClean);

        // A protected rule cannot be waived by switching it off: the run records the suppression.
        var ignored = generated with
        {
            SeverityOverrides = new Dictionary<string, DrcSeverity> { ["text_not_overlapping"] = DrcSeverity.Ignore },
        };
        var suppressed = SchematicProtectedReadabilityPolicy.EvaluateAuthority(root, ignored);
        Assert.DoesNotContain(suppressed.Findings, row => row.Violation.RuleId == "text_not_overlapping");
        Assert.Equal(2, suppressed.Suppressions.Count(row => row.Suppression.RuleId == "text_not_overlapping"));
        Assert.False(suppressed.IsClean);
    }

    [Fact]
    public void The_artifact_byte_roster_changes_with_any_tampered_or_renamed_file()
    {
        var sheet = new Schematic();
        sheet.MarkUuidForSerialization();
        byte[] bytes = Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(sheet));
        SchematicArtifactBundle Bundle(string path, byte[] content) => new(path, [new SchematicArtifactFile(path, content)]);

        var bundle = Bundle("root.kicad_sch", bytes);
        var model = SchematicArtifactBundleReader.Read(bundle).RequireModel();
        Assert.Equal(sheet.Uuid, model.CreateResolvedHierarchy().Uuid);
        var occurrence = Assert.Single(model.CreateOccurrenceInputs());
        Assert.Equal(model.OccurrenceExpectation.RootOccurrencePath, occurrence.SheetPath);

        Assert.Equal(bundle.OutputByteSetHash, Bundle("root.kicad_sch", [.. bytes]).OutputByteSetHash);
        byte[] tampered = [.. bytes];
        tampered[^2] ^= 0x20;
        Assert.NotEqual(bundle.OutputByteSetHash, Bundle("root.kicad_sch", tampered).OutputByteSetHash);
        Assert.NotEqual(bundle.OutputByteSetHash, Bundle("board.kicad_sch", bytes).OutputByteSetHash);
    }
}

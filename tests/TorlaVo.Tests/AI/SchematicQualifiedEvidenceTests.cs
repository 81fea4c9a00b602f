/*
 * Tests the evidence checks around qualified schematic output. A protected readability evaluation
 * walks the root sheet and its sub-sheets and reports overlapping text for each sheet. A severity
 * override that switches a protected rule off is recorded as a suppression rather than honoured.
 * The artifact bundle's byte-set hash must follow both file content and file path. A prepared
 * divider design is sealed into a production input, and its symbol payloads, timestamp offset and
 * link to the live source are each checked.
 */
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
    /// <summary>
    /// Both symbols are added without a position, so they share one spot and their texts collide,
    /// which is what the census is meant to find.
    /// </summary>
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
        // The Generated profile sets the rules the census runs under; the override below is
        // derived from it with a with-expression.
        var generated = new QualitySettings { Profile = QualityProfile.Generated };

        var evaluation = SchematicProtectedReadabilityPolicy.EvaluateAuthority(root, generated);

        // Two names, the root and the Filter child, show that the census reached the sub-sheet
        // through SubSchematic.
        Assert.Equal(2, evaluation.SheetNames.Count);
        Assert.False(evaluation.IsClean);
        Assert.Contains(evaluation.Findings, finding => finding.Violation.RuleId == "text_not_overlapping");
        // Every finding belongs to the second sheet name, the child; the empty root contributes
        // none.
        Assert.All(evaluation.Findings, finding => Assert.Equal(evaluation.SheetNames[1], finding.SheetName));
        // An empty schematic with no sheets gives no findings and counts as clean.
        Assert.True(SchematicProtectedReadabilityPolicy.EvaluateAuthority(new Schematic(), generated).IsClean);

        // A protected rule cannot be waived by switching it off: the run records the suppression.
        var ignored = generated with
        {
            SeverityOverrides = new Dictionary<string, DrcSeverity> { ["text_not_overlapping"] = DrcSeverity.Ignore },
        };
        var suppressed = SchematicProtectedReadabilityPolicy.EvaluateAuthority(root, ignored);
        Assert.DoesNotContain(suppressed.Findings, row => row.Violation.RuleId == "text_not_overlapping");
        // The switched-off rule is recorded twice as a suppression instead of being reported as a
        // finding.
        Assert.Equal(2, suppressed.Suppressions.Count(row => row.Suppression.RuleId == "text_not_overlapping"));
        // Silencing the rule does not make the run clean, because a suppressed protected rule
        // still counts against it.
        Assert.False(suppressed.IsClean);
    }

    [Fact]
    public void The_artifact_byte_roster_changes_with_any_tampered_or_renamed_file()
    {
        var sheet = new Schematic();
        // Marking the UUID makes the written text carry it, so the read-back hierarchy can be
        // matched to this sheet by UUID below.
        sheet.MarkUuidForSerialization();
        byte[] bytes = Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(sheet));
        // Builds a one-file bundle whose root path is that file's own path.
        SchematicArtifactBundle Bundle(string path, byte[] content) => new(path, [new SchematicArtifactFile(path, content)]);

        var bundle = Bundle("root.kicad_sch", bytes);
        var model = SchematicArtifactBundleReader.Read(bundle).RequireModel();
        // The resolved hierarchy keeps the serialized sheet's UUID, so the round trip preserves
        // identity.
        Assert.Equal(sheet.Uuid, model.CreateResolvedHierarchy().Uuid);
        var occurrence = Assert.Single(model.CreateOccurrenceInputs());
        // A single-sheet bundle yields exactly one occurrence input, located at the root
        // occurrence path.
        Assert.Equal(model.OccurrenceExpectation.RootOccurrencePath, occurrence.SheetPath);

        // A copied array with equal bytes hashes the same, so the hash depends on content and
        // path, not on the array instance.
        Assert.Equal(bundle.OutputByteSetHash, Bundle("root.kicad_sch", [.. bytes]).OutputByteSetHash);
        byte[] tampered = [.. bytes];
        // Flipping bit 0x20 of the second-to-last byte changes the content by a single bit, and
        // the hash must still differ.
        tampered[^2] ^= 0x20;
        Assert.NotEqual(bundle.OutputByteSetHash, Bundle("root.kicad_sch", tampered).OutputByteSetHash);
        // The same bytes under another path also change the hash, so a renamed file is caught.
        Assert.NotEqual(bundle.OutputByteSetHash, Bundle("board.kicad_sch", bytes).OutputByteSetHash);
    }
}

/// <summary>
/// Capturing the sealed production input a qualified schematic is generated from: the design is
/// prepared against the KiCad libraries, frozen into an explicitly bound context, and its
/// embedded symbol payloads must be exactly the definitions the compiler used.
/// </summary>
public class SchematicProductionInputTests
{

    [Fact]
    public async Task A_prepared_design_becomes_a_sealed_input_and_a_stale_or_altered_one_is_refused()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-input-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Device");
            var design = new BoardDesign { Title = "Divider" };
            foreach (var (reference, top, bottom) in new[] { ("R1", "VIN", "MID"), ("R2", "MID", "GND") })
            {
                var part = new DesignPart
                {
                    RefDes = reference, Value = "10k", SymbolLibId = "Device:R", FootprintLibId = "", BlockInstance = "B1",
                };
                part.PinNets["1"] = top;
                part.PinNets["2"] = bottom;
                design.Parts.Add(part);
            }
            // A fixed UTC instant is shared by asset capture and by every Prepare call below; only
            // the offset-shifted call near the end departs from it.
            var instant = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);

            // Capturing production assets at this instant gives each prepared asset the evidence
            // and definition payload used below.
            var prepared = await SchematicCompiler.PrepareAsync(design, project, "root.kicad_sch", library,
                SchematicCompilerBuildRuntime.CaptureProductionAssets(instant));
            var state = prepared.CreateCompatibilityBuildState();
            var snapshot = new BoardDesignPostprocessSnapshot(design);
            // The context fixes what the postprocess depends on: the design revision identity,
            // document settings, text options, a geometry digest with asset evidence, and policy
            // version strings. It is marked as explicitly bound.
            var context = new SchematicPostprocessContextSnapshot(
                TorlaVo.AI.Ir.Layout.SchematicPostprocessContextFactory.CreateDesignRevisionIdentity(snapshot),
                new SchematicDocumentSnapshot("divider", snapshot.EffectiveTitle, "2026-12-13", 20241209, "TorlaVo.AI", "A3",
                    "1", "TorlaVo", false, "1", 25400, 12700, "schematic-uuid-finalist-noise/v1"),
                snapshot,
                new SchematicTextPostprocessSnapshot(false, false, false, false, false, false),
                new SchematicCompilerAssetSnapshot(
                    TorlaVo.AI.Ir.Layout.SchematicEffectiveGeometryProfileDigest.Create(design, state.Geometry),
                    prepared.PreparedAssets.Select(asset => asset.Evidence)),
                new SchematicPostprocessPolicySnapshot("flat-schematic-postprocess/v1", "flat-schematic-power-flags/v1",
                    "text-deconfliction/v1", "annotation-realization/v1", "flat-schematic-page-fit/v1", "kicad-sch-serializer/v1"),
                null,
                TorlaVo.AI.Ir.Layout.SchematicPostprocessContextBinding.ExplicitlyBound,
                null);
            // Each payload pairs a full library id with the definition text the compiler embedded;
            // the null-forgiving operator assumes capture kept a payload for every asset.
            var payloads = prepared.PreparedAssets
                .Select(asset => new SchematicProductionAssetPayload(asset.FullLibId, asset.DefinitionPayload!))
                .ToArray();
            // With the seed and the instant both fixed, the repeated Prepare call below must give
            // the same stable identity.
            var seed = Guid.Parse("0f5c9a5e-7c1e-4b1a-9d55-2f8a0c6e4d11");

            var input = SchematicProductionInputPreparation.Prepare(design, context, payloads, instant, seed).RequireInput();
            Assert.Equal(["Device:R"], input.Assets.Assets.Select(asset => asset.FullLibId));
            // Exactly one planning seed is produced, and its candidate id is "compatibility".
            Assert.Equal("compatibility", Assert.Single(input.Planning.Seeds).CandidateId);
            Assert.True(input.IsSourceCurrent);
            Assert.Equal(input.StableIdentity,
                SchematicProductionInputPreparation.Prepare(design, context, payloads, instant, seed).RequireInput().StableIdentity);

            // A payload that is not the definition the compiler embedded, or none at all, is refused.
            var altered = SchematicProductionInputPreparation.Prepare(design, context,
                [new SchematicProductionAssetPayload("Device:R", payloads[0].DefinitionPayload.Replace("Device:R", "Device:R ", StringComparison.Ordinal))],
                instant, seed);
            Assert.False(altered.IsReady);
            // The altered text differs only by a space added after each library id in it, and that
            // is enough to cause a hash mismatch.
            Assert.Contains(altered.Issues, issue => issue.Code == SchematicProductionInputIssueCode.AssetPayloadHashMismatch);
            // An empty payload list no longer matches the roster of assets the context lists.
            Assert.Contains(SchematicProductionInputPreparation.Prepare(design, context, [], instant, seed).Issues,
                issue => issue.Code == SchematicProductionInputIssueCode.AssetPayloadRosterMismatch);
            // The same moment expressed at a one-hour offset is refused as a determinism issue, so
            // the offset must match as well as the moment.
            Assert.Contains(SchematicProductionInputPreparation.Prepare(design, context, payloads, instant.ToOffset(TimeSpan.FromHours(1)), seed).Issues,
                issue => issue.Code == SchematicProductionInputIssueCode.DeterminismInvalid);

            // Editing the live design after capture makes the sealed input stale.
            design.Parts[0].PinNets["2"] = "OUT";
            // IsSourceCurrent compares the sealed input with the live design, which has just been
            // changed through the same part object.
            Assert.False(input.IsSourceCurrent);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}

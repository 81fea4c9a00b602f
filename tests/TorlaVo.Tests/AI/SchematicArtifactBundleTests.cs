/*
 * Checks that one serialized sheet reads back as a complete bundle whose root occurrence path
 * comes from the sheet's UUID, and that a second file the root does not reference makes the read
 * incomplete.
 */
using System.Text;
using TorlaVo.AI.Ir;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicArtifactBundleTests
{
    /// <summary>
    /// Wraps the UTF-8 bytes of an empty serialized schematic under the given relative path.
    /// </summary>
    private static SchematicArtifactFile Sheet(string path)
    {
        // A sheet as the compiler writes it: with its own UUID written out.
        var sheet = new Schematic();
        sheet.MarkUuidForSerialization();
        string text = KicadSchSerializer.Serialize(sheet);
        return new SchematicArtifactFile(path, Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void A_written_sheet_reads_back_with_its_root_occurrence_and_a_stray_file_is_refused()
    {
        SchematicArtifactFile root = Sheet("board.kicad_sch");
        SchematicArtifactBundleReadResult read = SchematicArtifactBundleReader.Read(new SchematicArtifactBundle("board.kicad_sch", [root]));

        // The failure message joins each issue as code and diagnostic, so a failed read shows why
        // it failed.
        Assert.True(read.IsComplete, string.Join("; ", read.Issues.Select(issue => issue.Code + ": " + issue.Diagnostic)));
        SchematicArtifactBundleReadScreen screen = Assert.Single(read.Model!.Screens);
        // The root occurrence path is a slash followed by the root UUID in its hyphenated D form.
        Assert.Equal("/" + screen.RootUuid.ToString("D"), read.Model.OccurrenceExpectation.RootOccurrencePath);

        SchematicArtifactBundleReadResult stray = SchematicArtifactBundleReader.Read(
            new SchematicArtifactBundle("board.kicad_sch", [root, Sheet("orphan.kicad_sch")]));
        // The orphan sheet is valid on its own; it is refused only because nothing references it.
        Assert.False(stray.IsComplete);
        Assert.Contains(stray.Issues, issue => issue.Code == SchematicArtifactBundleReadIssueCode.UnreferencedExtraFile
            && issue.RelativePath == "orphan.kicad_sch");
    }
}

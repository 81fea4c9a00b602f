/*
 * Writes an output folder holding one drill file, a census control file and an unlisted notes
 * file, then checks the census reader's closure report. The census lists that drill file plus a
 * Gerber file that is never written. The drill entry carries its real hash and length and must
 * raise no issue at all. The absent Gerber file and the extra notes file must each appear as a
 * FileClosureMismatch.
 */
using System.Text;
using TorlaVo.AI.Ir.Production;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using Xunit;

namespace TorlaVo.Tests.AI;

public sealed class DetachedFabricationFileCensusTests
{
    [Fact]
    public void CensusOfAnOutputFolderNamesTheMissingAndTheExtraFile()
    {
        var directory = Directory.CreateTempSubdirectory("torlavo-census-").FullName;
        try
        {
            var drill = Encoding.UTF8.GetBytes("M48\nT1C0.3\n%\nT1\nX1000Y1000\nM30\n");
            File.WriteAllBytes(Path.Combine(directory, "board.drl"), drill);
            // The Gerber entry borrows the drill file's hash and length, and no file of that name
            // is ever written to the folder.
            DetachedFabricationFileDescriptor[] listed =
            [
                new("board.drl", DetachedFabricationFileCensusV1.GetMediaType("board.drl"), ArtifactHash.Compute(drill), drill.Length),
                new("board-F_Cu.gbr", DetachedFabricationFileCensusV1.GetMediaType("board-F_Cu.gbr"), ArtifactHash.Compute(drill), drill.Length),
            ];
            var body = new DetachedFabricationFileCensusBody(DetachedFabricationFileCensusV1.SchemaId, DetachedFabricationFileCensusV1.SchemaVersion,
                DetachedFabricationFileCensusV1.ProducerId, DetachedFabricationFileCensusV1.ProducerVersion, listed,
                DetachedFabricationFileCensusBody.ComputeFileSetHash(listed));
            // The document pairs the body with a hash of its canonical JSON. The body's file-set
            // hash is computed over the same listed entries, so the control file describes the
            // listed set consistently.
            var document = new DetachedFabricationFileCensusDocument(body, CanonicalDesignJson.ComputeHash(body));
            File.WriteAllBytes(Path.Combine(directory, DetachedFabricationFileCensusV1.ControlFileName), CanonicalDesignJson.SerializeToUtf8Bytes(document));
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "not in the census");

            var result = DetachedFabricationFileCensusReader.Evaluate(directory);

            Assert.False(result.IsExact);
            Assert.Equal(
                ["board-F_Cu.gbr", "notes.txt"],
                result.Issues.Where(i => i.Code == DetachedFabricationFileCensusEvaluationIssueCode.FileClosureMismatch)
                    .Select(i => i.RelativePath).Order(StringComparer.Ordinal));
            Assert.DoesNotContain(result.Issues, i => i.RelativePath == "board.drl");
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}

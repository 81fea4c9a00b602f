using TorlaVo.AI.Knowledge;
using Xunit;

namespace TorlaVo.Tests.AI;

public class KnowledgeCatalogTests
{
    [Fact]
    public void Embedded_bundle_passes_its_hash_and_coverage_gates_and_filters_ids_per_reviewer()
    {
        // Loading verifies the manifest's hash, every record's approval and the DQA map's coverage.
        Assert.Equal("1.0.0", KnowledgeCatalog.KnowledgeVersion);
        Assert.Equal(11, KnowledgeCatalog.DqaBindings.Count);

        // A reviewer may cite only the records approved for it: unknown and other reviewers' ids drop out.
        Assert.Equal(["KN-SCH-SYMBOL-OVERLAP"], KnowledgeCatalog.FilterApprovedIds(
            "schematic_readability", ["KN-SCH-SYMBOL-OVERLAP", "KN-PCB-POLARITY-MARK", "KN-MADE-UP", "KN-SCH-SYMBOL-OVERLAP"]));
        Assert.Equal(["TORLAVO-DQA-POLARITY-MARK-MISSING"], KnowledgeCatalog.SourceIdsForKnowledgeIds(["KN-PCB-POLARITY-MARK"]));
    }
}

/*
 * Exercises a LocalSpecificationStore in a temporary project. A created starter specification
 * opens back with the same revision hash and fingerprint. A Markdown edit of one requirement's
 * statement saves as revision 2 and reads back with the new text. A second edit prepared against
 * revision 1 is refused, the saved revision stays, and nothing is left to recover.
 */
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class LocalSpecificationStoreTests
{
    [Fact]
    public async Task A_saved_specification_reads_back_at_its_revision_and_an_edit_of_a_stale_one_is_refused()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-store-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var store = new LocalSpecificationStore(project, "main-flow");
            var first = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.NewGuid()));
            store.Create(first);
            var opened = store.Open();
            Assert.Equal(first.RevisionHash, opened.RevisionHash);
            Assert.Equal(LocalSpecificationStore.Fingerprint(first), LocalSpecificationStore.Fingerprint(opened));

            var requirement = first.Root.DesignContract.Requirements[0];
            // The heading names the first requirement by its id, and the Statement subsection
            // carries the new text that is read back after saving.
            var edit = SpecificationEdit.ApplyMarkdown(first,
                $"## requirement {requirement.Id.Value}\n### Statement\nRun two days on one charge.\n", "document-1");
            await store.SaveAsync(edit);
            var second = store.Open();
            Assert.Equal(2, second.Root.Revision);
            Assert.Equal(edit.After.RevisionHash, second.RevisionHash);
            Assert.Equal("Run two days on one charge.",
                second.Root.DesignContract.Requirements.Single(value => value.Id == requirement.Id).Statement);

            // An edit prepared on the first revision no longer applies: the saved one stays.
            var stale = SpecificationEdit.ApplyMarkdown(first,
                $"## requirement {requirement.Id.Value}\n### Statement\nRun one week.\n", "document-2");
            // stale was built from first, whose revision the store no longer holds. Saving it
            // therefore throws instead of replacing revision 2, as the revision hash check below
            // confirms.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(stale));
            Assert.Equal(edit.After.RevisionHash, store.Open().RevisionHash);
            Assert.False(store.InspectRecovery().CanRecover);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}

/*
 * Runs a design transaction whose single file participant stages a specification edit into a
 * temporary design.json, and checks that verification gates acceptance. A coordinator prepares the
 * transaction from the edit's change set, an executor registry built from the operation catalog,
 * an empty precondition check, the participant and one mandatory verifier. The test then previews
 * and verifies the transaction, and then either accepts it or, after a refused accept, rejects it.
 * The passing run stages the edited bytes and must leave them in the file. The failing run stages
 * a truncated copy and must leave the original bytes in place and no active transaction.
 */
using TorlaVo.AI.Design.Transactions;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class DesignTransactionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_failed_verification_leaves_the_design_as_it_was_and_a_passed_one_commits(bool passes)
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f70"));
        SpecificationSnapshot before = SpecificationStarters.Create(SpecificationStarters.Watch, package);
        DesignRequirement requirement = before.Root.DesignContract.Requirements[0];
        SpecificationEdit edit = SpecificationEdit.ApplyMarkdown(before,
            $"## requirement {requirement.Id.Value}\n### Statement\nRun two days on one charge.\n", "document-1");
        string root = Path.Combine(Path.GetTempPath(), "torlavo-tx-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(root, "design.json");
        Directory.CreateDirectory(root);
        // The file the edit rewrites: the same path before and after, other bytes.
        var (name, original) = before.ExportFiles().First(pair =>
            edit.After.ExportFiles().TryGetValue(pair.Key, out var after) && !after.AsSpan().SequenceEqual(pair.Value));
        File.WriteAllBytes(file, original);
        byte[] edited = edit.After.ExportFiles()[name];
        // The failing run stages a cut-off copy: it reads back, but the verifier finds it is not the edit.
        byte[] staged = passes ? edited : edited[..^8];
        try
        {
            // The stage delegate writes the staged bytes to the path it is given. The read-back
            // delegate throws unless that path holds exactly those bytes. Because read-back
            // compares against staged rather than edited, the truncated copy does not fail here,
            // and the mismatch is left to StagedEditVerifier.
            var participant = new WorkflowFileTransactionParticipant("design-file", file, edit.ChangeSet.DeclaredImpactSet,
                (_, path, ct) => new ValueTask(File.WriteAllBytesAsync(path, staged, ct)),
                (_, path, _) => File.ReadAllBytes(path).AsSpan().SequenceEqual(staged)
                    ? ValueTask.CompletedTask
                    : throw new InvalidOperationException("read-back differs"));
            // Registers one executor per distinct catalog entry used by the change set's
            // operations. Each registration takes its kind, version, payload schema id and
            // executor id from that entry.
            var registry = new DesignOperationExecutorRegistry(edit.ChangeSet.Operations
                .Select(operation => OperationCatalogV5.GetRequired(operation.OperationKind)).Distinct()
                .Select(entry => new DesignOperationExecutorRegistration(entry.OperationKind, entry.OperationVersion,
                    entry.PayloadSchemaId, entry.ExecutorId)).ToArray());
            var coordinator = new DesignTransactionCoordinator([new ParticipantSnapshotIsolationProvider()]);

            using DesignTransaction transaction = await coordinator.PrepareAsync(new DesignTransactionRequest(
                edit.ChangeSet, () => before.Root, registry, new NoPreconditions(), [participant],
                [new StagedEditVerifier(file, edited)], null, null, before.GetPredecessorHistory()));
            DesignTransactionPreview preview = await transaction.PreviewAsync();
            Assert.Contains("design.json", Assert.Single(Assert.Single(preview.Participants).Lines));
            DesignTransactionVerification verification = await transaction.VerifyAsync();
            Assert.Equal(passes, verification.CanAccept);

            if (passes)
            {
                await transaction.AcceptAsync();
                Assert.Equal(DesignTransactionState.Accepted, transaction.State);
                Assert.Equal(edited, File.ReadAllBytes(file));
            }
            else
            {
                // After a failed mandatory verification, AcceptAsync throws. The transaction must
                // still be rejected explicitly before it reaches Rejected and the file shows its
                // original bytes again.
                await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.AcceptAsync());
                await transaction.RejectAsync();
                Assert.Equal(DesignTransactionState.Rejected, transaction.State);
                Assert.Equal(original, File.ReadAllBytes(file));
            }
            Assert.Null(coordinator.ActiveTransaction);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private sealed class NoPreconditions : IDesignTransactionPreconditionEvaluator
    {
        public ValueTask ValidateAsync(DesignTransactionContext context, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }

    /// <summary>
    /// A mandatory verifier with id staged-edit that reads the file at path and passes only on an
    /// exact byte match with expected. Any difference, such as the copy cut eight bytes short,
    /// yields Failed, and that makes CanAccept false.
    /// </summary>
    private sealed class StagedEditVerifier(string path, byte[] expected) : IDesignTransactionVerifier
    {
        public string Id => "staged-edit";
        public bool IsMandatory => true;

        public ValueTask<DesignTransactionVerificationResult> VerifyAsync(DesignTransactionContext context, CancellationToken cancellationToken)
        {
            bool exact = File.ReadAllBytes(path).AsSpan().SequenceEqual(expected);
            return ValueTask.FromResult(new DesignTransactionVerificationResult(Id, IsMandatory,
                exact ? DesignTransactionVerificationStatus.Passed : DesignTransactionVerificationStatus.Failed,
                exact ? "staged bytes match" : "staged bytes differ"));
        }
    }
}

/*
 * Hands back the patch given at construction on every call, ignoring the snapshot, batch, scope
 * and cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Composer that returns a pre-built patch.
/// </summary>
public sealed class ExplicitPatchComposer(ChangePatch patch) : IChangeComposer
{
    public Task<ChangePatch> ComposeAsync(
        ChangeSnapshot snapshot,
        ChangeBatch batch,
        ChangeScope scope,
        CancellationToken cancellationToken)
        => Task.FromResult(patch);
}

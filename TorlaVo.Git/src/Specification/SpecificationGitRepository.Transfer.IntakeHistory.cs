using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// The retained record of one import: its operation request hash and the result returned to
    /// every retry of that operation.
    /// </summary>
    private sealed record TransferReceipt(string SchemaId, ArtifactHash RequestHash, SpecificationGitTransferResult Result);

    /// <summary>
    /// Reads the checkpoints this repository already retains under a transferred intake ref,
    /// newest first; an intake ref not retained here has none.
    /// </summary>
    private IReadOnlyList<SpecificationIntakeCheckpointView> ValidateIntakeCheckpointHistory(SpecificationGitTransferRef reference)
    {
        var text = reference.Name[IntakePrefix.Length..];
        if (!Guid.TryParseExact(text, "N", out var id) || id == Guid.Empty || text != id.ToString("N"))
            throw new InvalidDataException("A saved conversation reference has an invalid identity.");
        using var repository = OpenRepository();
        var target = DirectTarget(repository, reference.Name);
        return target is null ? [] : ReadIntakeHistory(repository, new(id, target));
    }
}

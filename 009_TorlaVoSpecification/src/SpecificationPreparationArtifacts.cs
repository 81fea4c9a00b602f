using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Reads the preparation documents a revision's contract cites as domain artifacts (design views,
/// review plans and the like): the cited file must be retained with the exact hashed bytes.
/// </summary>
internal static class SpecificationPreparationArtifacts
{
    /// <summary>The document saved under a domain id, or null when the revision cites none.</summary>
    internal static T? Read<T>(SpecificationSnapshot snapshot, string domainId) where T : class
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var reference = snapshot.Root.DesignContract.DomainArtifacts.SingleOrDefault(value => value.DomainId == domainId);
        if (reference is null) return null;
        if (!snapshot.ExportFiles().TryGetValue(reference.Artifact.RelativePath, out var bytes) ||
            ArtifactHash.Compute(bytes) != reference.Artifact.ContentHash)
            throw new InvalidDataException("A saved preparation document is missing or altered.");
        return CanonicalDesignJson.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes))
            ?? throw new InvalidDataException("A saved preparation document is empty.");
    }
}

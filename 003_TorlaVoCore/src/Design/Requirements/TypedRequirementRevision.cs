using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Requirements;

/// <summary>
/// One numbered revision of the requirement set, bound by the canonical hash of its number and
/// requirements. It is authoritative only when every requirement is approved, no ID repeats and
/// nothing carries unknown members.
/// </summary>
public sealed record TypedRequirementRevision
{
    public TypedRequirementRevision(int revision, IReadOnlyList<DesignRequirement> requirements)
    {
        if (revision < 1) throw new ArgumentOutOfRangeException(nameof(revision), "Requirement revisions start at 1.");
        ArgumentNullException.ThrowIfNull(requirements);
        if (requirements.Any(value => value is null)) throw new ArgumentException("Requirements cannot be null.", nameof(requirements));
        Revision = revision;
        Requirements = ContractPrimitives.Freeze(requirements);
        RevisionHash = CanonicalDesignJson.ComputeHash(new { revision, requirements = Requirements.OrderBy(value => value.Id.Value).ToArray() });
    }

    public int Revision { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<DesignRequirement> Requirements { get; }

    public ArtifactHash? RevisionHash { get; }

    public bool IsAuthoritative =>
        Requirements.Count > 0 &&
        Requirements.Select(value => value.Id).Distinct().Count() == Requirements.Count &&
        Requirements.All(value => value.LifecycleStatus == "approved" && value.ExtensionData.Count == 0);
}

using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>An object chosen in one exact revision: the package, the revision hash it was seen in, and the object's stable id.</summary>
public sealed record SpecificationSelection(PackageId PackageId, DesignRevisionHash RevisionHash, StableDesignId ObjectId);

/// <summary>
/// One navigable specification object: its selection, kind and label, the parent it sits under, the
/// requirements traced to it, and its status where it has one.
/// </summary>
public sealed record SpecificationNode(
    SpecificationSelection Selection,
    string Kind,
    string Label,
    StableDesignId? ParentId,
    IReadOnlyList<StableDesignId> RelatedRequirementIds,
    string? Status = null);

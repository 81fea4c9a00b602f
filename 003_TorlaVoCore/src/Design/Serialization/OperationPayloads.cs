using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>No-connect state an endpoint must have before an operation: enabled or not, by which intent and why.</summary>
public sealed record NoConnectExpectation(bool Enabled, DesignNoConnectId? NoConnectId = null, string? Reason = null);

/// <summary>
/// Removes one object of the given kind, expecting its state hash; it may leave a tombstone for its
/// identity and name the objects that supersede it or are removed with it.
/// </summary>
public sealed record RemoveObjectPayload(
    StableDesignId ObjectId,
    string ObjectKind,
    StateHash ExpectedHash,
    IdentityTombstone? Tombstone = null,
    StableDesignId? SupersededBy = null,
    IReadOnlyList<StableDesignId>? CascadeRemovedIds = null,
    string? Reason = null)
{
    public IReadOnlyList<StableDesignId> CascadeRemovedIds { get; init; } = ContractPrimitives.Freeze(CascadeRemovedIds);
}

using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// How one decoupling capacitor's owner was found: the capacitor, its rail, the owner (none unless
/// resolved), how it was decided, the compatible candidates, and why it failed when it did.
/// </summary>
public sealed record DecouplingCapOwnerResolution(
    string CapacitorRefDes,
    string Rail,
    string? OwnerRefDes,
    DecouplingOwnerResolutionKind Kind,
    ImmutableArray<string> CandidateRefs,
    string? Reason = null)
{
    /// <summary>Resolved when the owner was named explicitly or is the only electrical candidate.</summary>
    public bool IsResolved =>
        OwnerRefDes is not null
        && Kind is DecouplingOwnerResolutionKind.Explicit or DecouplingOwnerResolutionKind.UniqueElectrical;
}

/// <summary>Every decoupling capacitor's resolution, with the resolved owner by capacitor.</summary>
public sealed record DecouplingOwnershipResolution(IReadOnlyList<DecouplingCapOwnerResolution> Capacitors)
{
    /// <summary>Resolved capacitors' owners keyed by capacitor reference (ordinal).</summary>
    public ImmutableDictionary<string, string> ResolvedOwners { get; } = Capacitors
        .Where(c => c.IsResolved)
        .ToImmutableDictionary(c => c.CapacitorRefDes, c => c.OwnerRefDes!, StringComparer.Ordinal);

    /// <summary>The resolution of the capacitor with this reference (ordinal), or null when it has none.</summary>
    public DecouplingCapOwnerResolution? ForCapacitor(string capacitorRefDes) =>
        Capacitors.FirstOrDefault(c => string.Equals(c.CapacitorRefDes, capacitorRefDes, StringComparison.Ordinal));
}

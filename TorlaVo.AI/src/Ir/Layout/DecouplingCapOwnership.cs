/*
 * Decides, for each decoupling capacitor among a set of design parts, which part owns it. Resolve
 * walks the capacitors in ordinal RefDes order and gathers as candidates every potential owner
 * with a pin on the capacitor's rail. It then either checks an explicit binding through
 * ResolveExplicit or infers the owner from how many candidates there are. Each capacitor yields
 * exactly one resolution record, and that record carries the sorted candidate list whatever the
 * outcome.
 */
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Layout;

internal static class DecouplingCapOwnership
{
    internal static DecouplingOwnershipResolution Resolve(IEnumerable<DesignPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var allParts = parts.ToList();
        // Owners are computed once up front, and decoupling capacitors are excluded from them, so
        // one capacitor can never be chosen as another's owner.
        var owners = allParts.Where(IsPotentialOwner).ToList();
        var resolutions = new List<DecouplingCapOwnerResolution>();
        // The ordinal sort keeps the result order the same however the input is ordered. Parts
        // that are not decoupling capacitors are skipped here.
        foreach (var capacitor in allParts.OrderBy(part => part.RefDes, StringComparer.Ordinal))
        {
            if (!TryResolveDecouplingCapacitor(capacitor, out var rail, out _))
                continue;

            // An owner qualifies when any of its pin nets equals the rail exactly, compared
            // ordinally. The ground net plays no part.
            var candidates = owners
                .Where(owner => !ReferenceEquals(owner, capacitor) &&
                    owner.PinNets.Values.Contains(rail, StringComparer.Ordinal))
                .OrderBy(owner => owner.RefDes, StringComparer.Ordinal)
                .ToList();
            var candidateRefs = candidates.Select(owner => owner.RefDes).ToImmutableArray();
            var binding = capacitor.DecouplingOwner;
            // An explicit binding wins over inference, even when inference would find no owner or
            // a unique one. It is accepted only if it names one of these candidates.
            if (binding is not null)
            {
                resolutions.Add(ResolveExplicit(capacitor, rail, binding, candidates, candidateRefs, allParts));
            }
            else if (candidateRefs.Length == 0)
            {
                resolutions.Add(new DecouplingCapOwnerResolution(
                    capacitor.RefDes,
                    rail,
                    null,
                    DecouplingOwnerResolutionKind.NoCompatibleOwner,
                    candidateRefs,
                    $"No compatible owner shares rail '{rail}'."));
            }
            else if (candidateRefs.Length == 1)
            {
                resolutions.Add(new DecouplingCapOwnerResolution(
                    capacitor.RefDes,
                    rail,
                    candidateRefs[0],
                    DecouplingOwnerResolutionKind.UniqueElectrical,
                    candidateRefs));
            }
            else
            {
                // Two or more candidates leave the owner unset. For example, U1 and U2 both on
                // +3V3 give Ambiguous with candidates [U1, U2].
                resolutions.Add(new DecouplingCapOwnerResolution(
                    capacitor.RefDes,
                    rail,
                    null,
                    DecouplingOwnerResolutionKind.Ambiguous,
                    candidateRefs,
                    $"Multiple compatible owners share rail '{rail}'."));
            }
        }

        return new DecouplingOwnershipResolution(resolutions);
    }

    private static DecouplingCapOwnerResolution ResolveExplicit(
        DesignPart capacitor,
        string rail,
        DecouplingOwnerBinding binding,
        IReadOnlyList<DesignPart> candidates,
        ImmutableArray<string> candidateRefs,
        IReadOnlyList<DesignPart> allParts)
    {
        // Description is only checked for null, so an empty description passes. Every other
        // provenance field must contain non-whitespace text.
        if (binding.Provenance is null ||
            String.IsNullOrWhiteSpace(binding.Provenance.Id) ||
            binding.Provenance.Description is null ||
            String.IsNullOrWhiteSpace(binding.Provenance.Type) ||
            String.IsNullOrWhiteSpace(binding.Provenance.Status) ||
            String.IsNullOrWhiteSpace(binding.Provenance.Source))
        {
            return new DecouplingCapOwnerResolution(
                capacitor.RefDes,
                rail,
                null,
                DecouplingOwnerResolutionKind.InvalidExplicit,
                candidateRefs,
                "Explicit owner provenance is missing or malformed.");
        }

        // The reference is trimmed, so null, empty and whitespace-only references all count as
        // missing.
        var ownerRefDes = binding.OwnerRefDes?.Trim() ?? String.Empty;
        if (ownerRefDes.Length == 0)
        {
            return new DecouplingCapOwnerResolution(
                capacitor.RefDes,
                rail,
                null,
                DecouplingOwnerResolutionKind.InvalidExplicit,
                candidateRefs,
                "Explicit owner reference designator is missing.");
        }

        // The lookup covers all parts rather than just the candidates. That lets the message tell
        // apart a designator that doesn't exist, one used by several parts, and one that exists
        // but isn't a candidate, such as a connector or a part off the rail.
        var owner = allParts.Where(part => String.Equals(part.RefDes, ownerRefDes, StringComparison.Ordinal)).ToList();
        if (owner.Count != 1 || !candidates.Contains(owner[0]))
        {
            return new DecouplingCapOwnerResolution(
                capacitor.RefDes,
                rail,
                null,
                DecouplingOwnerResolutionKind.InvalidExplicit,
                candidateRefs,
                owner.Count switch
                {
                    0 => $"Explicit owner '{ownerRefDes}' does not exist.",
                    > 1 => $"Explicit owner '{ownerRefDes}' is not unique.",
                    _ => $"Explicit owner '{ownerRefDes}' is not compatible with rail '{rail}'."
                });
        }

        return new DecouplingCapOwnerResolution(
            capacitor.RefDes,
            rail,
            ownerRefDes,
            DecouplingOwnerResolutionKind.Explicit,
            candidateRefs);
    }

    /// <summary>
    /// Requiring three or more pins keeps two-pin passives out as owners.
    /// </summary>
    private static bool IsPotentialOwner(DesignPart part) =>
        part.PinNets.Count >= 3 &&
        !IsConnectorPart(part) &&
        !TryResolveDecouplingCapacitor(part, out _, out _);

    internal static bool TryResolveDecouplingCapacitor(DesignPart part, out string railNet, out string groundNet)
    {
        ArgumentNullException.ThrowIfNull(part);

        railNet = String.Empty;
        groundNet = String.Empty;
        // The RefDes must start with an uppercase 'C', and a null RefDes fails. Both outputs are
        // set to empty first so they are defined when the short-circuit returns false.
        return part.RefDes?.StartsWith('C') == true &&
            !IsConnectorPart(part) &&
            ComponentRoleClassifier.TryResolveDecoupling(part, out railNet, out groundNet);
    }

    /// <summary>
    /// This is a case-sensitive prefix match on the symbol library id.
    /// </summary>
    internal static bool IsConnectorPart(DesignPart part) =>
        part.SemanticSymbolLibId.StartsWith("Connector", StringComparison.Ordinal);

    internal static bool IsRegulatorPart(DesignPart part) =>
        part.SemanticSymbolLibId.StartsWith("Regulator", StringComparison.Ordinal);
}

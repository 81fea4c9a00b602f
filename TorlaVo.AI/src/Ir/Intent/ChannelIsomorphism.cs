using System.Diagnostics.CodeAnalysis;
using System.Text;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Structural comparison of two parts lists modulo channel renaming: two
/// builds of the same circuit will often spell their nets differently while
/// the topology is identical.
/// </summary>
internal static class ChannelIsomorphism
{
    /// <summary>
    /// Rename-invariant structural signature of a parts list: symbol identity,
    /// pin names, and each pin's connectivity expressed as
    /// <c>symbol-identity.pin</c> group labels rather than net names (or
    /// <c>R:&lt;net&gt;</c>'s rail name, which is kept verbatim, not treated
    /// as an opaque channel), so two lists that differ only in channel
    /// naming produce the same signature.
    /// </summary>
    internal static string Signature(IReadOnlyList<DesignPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        // Labels are computed over the whole list first, since a net's label depends on every pin
        // that touches it, not just the part being keyed.
        var netLabels = NetLabels(parts);
        // Sorting the part keys makes the signature independent of list order; parts with
        // identical keys collapse to repeated entries rather than being distinguished by RefDes.
        return string.Join(";",
            parts.Select(p => PartKey(p, netLabels))
                 .OrderBy(k => k, StringComparer.Ordinal));
    }

    /// <summary>
    /// Structural isomorphism between two parts lists through channel
    /// renaming: returns the part correspondence and the net correspondence
    /// between them, or <see langword="false"/> when the two lists are not
    /// the same circuit (different part counts, different per-part pin sets
    /// or pin connectivity even modulo net renaming, or any rail/ground net
    /// named differently on the two sides).
    /// </summary>
    internal static bool TryMapParts(
        IReadOnlyList<DesignPart> canonical,
        IReadOnlyList<DesignPart> member,
        [NotNullWhen(true)] out Dictionary<string, DesignPart>? memberPartByCanonicalRef,
        [NotNullWhen(true)] out Dictionary<string, string>? memberNetByCanonicalNet)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        ArgumentNullException.ThrowIfNull(member);

        memberPartByCanonicalRef = null;
        memberNetByCanonicalNet = null;
        // Outputs are nulled before any early return so a false result never leaves a partial map
        // visible to the caller.
        if (canonical.Count != member.Count) return false;

        // Cheapest rename-invariant pass first: if the two lists don't have
        // the same multiset of part keys, no amount of backtracking will find
        // a match. The key order is also the candidate order for the search
        // below, which still backtracks on net/pin-level ambiguity.
        var canonicalLabels = NetLabels(canonical);
        var memberLabels = NetLabels(member);
        // The RefDes tiebreak makes candidate order deterministic among parts with equal keys, so
        // the same inputs always yield the same correspondence.
        var canonicalKeyed = canonical.Select(p => (Part: p, Key: PartKey(p, canonicalLabels)))
            .OrderBy(t => t.Key, StringComparer.Ordinal)
            .ThenBy(t => t.Part.RefDes, StringComparer.Ordinal)
            .ToList();
        var memberKeyed = member.Select(p => (Part: p, Key: PartKey(p, memberLabels)))
            .OrderBy(t => t.Key, StringComparer.Ordinal)
            .ThenBy(t => t.Part.RefDes, StringComparer.Ordinal)
            .ToList();
        // Both lists are sorted by key, so element-wise equality here is multiset equality of part
        // keys.
        if (!canonicalKeyed.Select(t => t.Key).SequenceEqual(memberKeyed.Select(t => t.Key), StringComparer.Ordinal))
            return false;

        var partMap = new Dictionary<string, DesignPart>(StringComparer.Ordinal);
        var netMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var netMapInverse = new Dictionary<string, string>(StringComparer.Ordinal);
        var usedMembers = new HashSet<string>(StringComparer.Ordinal);
        // Success requires every canonical part to be bound; a partial assignment is never
        // returned.
        if (!MatchFrom(0, canonicalKeyed, memberKeyed, usedMembers, partMap, netMap, netMapInverse))
            return false;

        memberPartByCanonicalRef = partMap;
        memberNetByCanonicalNet = netMap;
        return true;
    }

    private static bool MatchFrom(
        int index,
        List<(DesignPart Part, string Key)> canonicalKeyed,
        List<(DesignPart Part, string Key)> memberKeyed,
        HashSet<string> usedMembers,
        Dictionary<string, DesignPart> partMap,
        Dictionary<string, string> netMap,
        Dictionary<string, string> netMapInverse)
    {
        // All canonical parts have been bound with a consistent net map, so the whole mapping is
        // complete.
        if (index == canonicalKeyed.Count) return true;

        var (canonicalPart, key) = canonicalKeyed[index];
        foreach (var (memberPart, memberKey) in memberKeyed)
        {
            // Only parts with an identical rename-invariant key can correspond; this prunes most
            // candidates before any net binding is attempted.
            if (!memberKey.Equals(key, StringComparison.Ordinal)) continue;
            // RefDes is used as the identity of a member part, so two member parts sharing a
            // RefDes would block each other here.
            if (usedMembers.Contains(memberPart.RefDes))
                continue;

            // On null, TryBindNets has already rolled back its own partial bindings, so the maps
            // are unchanged when the loop continues.
            var addedNets = TryBindNets(canonicalPart, memberPart, netMap, netMapInverse);
            if (addedNets is null) continue;

            usedMembers.Add(memberPart.RefDes);
            partMap[canonicalPart.RefDes] = memberPart;

            if (MatchFrom(index + 1, canonicalKeyed, memberKeyed, usedMembers, partMap, netMap, netMapInverse))
                return true;

            // Backtrack.
            usedMembers.Remove(memberPart.RefDes);
            partMap.Remove(canonicalPart.RefDes);
            // Only nets first bound by this candidate are removed; nets bound by earlier parts
            // must stay so outer levels remain consistent.
            foreach (var (canonicalNet, memberNet) in addedNets)
            {
                netMap.Remove(canonicalNet);
                netMapInverse.Remove(memberNet);
            }
        }

        return false;
    }

    /// <summary>
    /// Pairs every pin of the canonical part with the member part's net on
    /// the same pin, in both directions of the (already-bound, partial) net
    /// map; returns the net pairs newly created by this call (so the
    /// caller's backtracking can undo them exactly), or
    /// <see langword="null"/> if the member part lacks a pin or any pairing
    /// contradicts an earlier one. Ambient nets
    /// (<see cref="LayoutNets.IsPositiveRail"/>/<see cref="LayoutNets.IsGround"/>)
    /// are never opaque channels: they only pair with themselves and are
    /// never added to the net map.
    /// </summary>
    private static List<(string CanonicalNet, string MemberNet)>? TryBindNets(
        DesignPart canonicalPart,
        DesignPart memberPart,
        Dictionary<string, string> netMap,
        Dictionary<string, string> netMapInverse)
    {
        var added = new List<(string CanonicalNet, string MemberNet)>();

        // Pins are visited in sorted order so the order of newly bound pairs, and thus which
        // contradiction is hit first, is deterministic.
        foreach (var (pinName, canonicalNet) in canonicalPart.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Pins present on the member but absent on the canonical part are not checked here;
            // the equal part keys already require the same pin sets.
            if (!memberPart.PinNets.TryGetValue(pinName, out var memberNet)
                || !TryPairNets(canonicalNet, memberNet, netMap, netMapInverse, added))
            {
                // Undo anything this part added before giving up (the
                // caller will then try its next candidate).
                foreach (var (cNet, mNet) in added)
                {
                    netMap.Remove(cNet);
                    netMapInverse.Remove(mNet);
                }
                return null;
            }
        }

        return added;
    }

    private static bool TryPairNets(
        string canonicalNet,
        string memberNet,
        Dictionary<string, string> netMap,
        Dictionary<string, string> netMapInverse,
        List<(string CanonicalNet, string MemberNet)> added)
    {
        // If either side is a rail or ground net, both must have the same name; an ambient net
        // never pairs with an opaque channel or a differently named rail.
        if (IsAmbientNet(canonicalNet) || IsAmbientNet(memberNet))
            return canonicalNet.Equals(memberNet, StringComparison.Ordinal);

        bool existing = netMap.TryGetValue(canonicalNet, out var existingMember);
        bool existingInverse = netMapInverse.TryGetValue(memberNet, out var existingCanonical);

        // Checking both directions keeps the net map a bijection: one canonical net can't map to
        // two member nets, and two canonical nets can't share one member net.
        if (existing || existingInverse)
        {
            // An already-established mapping is only accepted when it binds
            // exactly these two nets to each other in both directions.
            return existing && existingInverse
                && memberNet.Equals(existingMember, StringComparison.Ordinal)
                && canonicalNet.Equals(existingCanonical, StringComparison.Ordinal);
        }

        netMap[canonicalNet] = memberNet;
        netMapInverse[memberNet] = canonicalNet;
        // Recording the pair lets the caller undo exactly this binding on backtrack.
        added.Add((canonicalNet, memberNet));
        return true;
    }

    /// <summary>
    /// Per-net membership labels used only as matching keys: an ambient net
    /// keeps its own name (<c>R:&lt;net&gt;</c>), every other net is labelled
    /// by the sorted set of <c>symbol.pin</c> entries it connects
    /// (<c>S:{...}</c>), which is invariant under net renaming.
    /// </summary>
    private static Dictionary<string, string> NetLabels(IReadOnlyList<DesignPart> parts)
    {
        var netToMembers = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var part in parts)
            foreach (var (pinName, net) in part.PinNets)
            {
                if (!netToMembers.TryGetValue(net, out var members))
                {
                    members = [];
                    netToMembers[net] = members;
                }
                // A repeated symbol.pin on the same net appears twice in the list, so the label
                // counts multiplicity, e.g. S:{R.1,R.1} for two resistors joined at pin 1.
                members.Add($"{part.SymbolLibId}.{pinName}");
            }

        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (net, members) in netToMembers)
        {
            labels[net] = IsAmbientNet(net)
                ? $"R:{net}"
                : "S:{" + string.Join(",", members.OrderBy(m => m, StringComparer.Ordinal)) + "}";
        }
        return labels;
    }

    /// <summary>
    /// Rename-invariant per-part label: symbol identity plus, for each pin
    /// (sorted by pin name), the membership label of the net it lands on.
    /// Stable under any net renaming that doesn't change which pins share a
    /// net.
    /// </summary>
    private static string PartKey(DesignPart part, Dictionary<string, string> netLabels)
    {
        var sb = new StringBuilder(part.SymbolLibId).Append('[');
        foreach (var (pinName, net) in part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            sb.Append(pinName).Append('=').Append(netLabels[net]).Append(',');
        return sb.Append(']').ToString();
    }

    private static bool IsAmbientNet(string net)
        => LayoutNets.IsPositiveRail(net) || LayoutNets.IsGround(net);
}

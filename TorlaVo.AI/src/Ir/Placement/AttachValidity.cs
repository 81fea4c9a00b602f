using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Whether an attach relation can stand in a view: both parts are there and distinct, and each
/// named owner pin is on a net that a pin of the member shares. The relation only transcribes the
/// pins: the terminal map ties each owner pin to a member pin on its net.
/// </summary>
public sealed record AttachValidity(bool Valid, string? Reason, ImmutableArray<TerminalPair> TerminalMap)
{
    public static AttachValidity Check(CircuitView view, AttachRelation edge)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(edge);
        if (!view.ByReference.TryGetValue(edge.Member, out var member))
            return Invalid($"member {edge.Member} is not in the circuit");
        if (!view.ByReference.TryGetValue(edge.Owner, out var owner))
            return Invalid($"owner {edge.Owner} is not in the circuit");
        if (string.Equals(edge.Member, edge.Owner, StringComparison.Ordinal))
            return Invalid("member and owner are the same part");
        if (edge.OwnerPins.IsDefaultOrEmpty)
            return Invalid("no owner pin named");

        var map = new List<TerminalPair>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var number in edge.OwnerPins)
        {
            var ownerPin = owner.Pins.FirstOrDefault(p => string.Equals(p.Number, number, StringComparison.Ordinal));
            if (ownerPin is null)
                return Invalid($"owner pin {edge.Owner}.{number} does not exist");
            if (ownerPin.Net is null)
                return Invalid($"owner pin {edge.Owner}.{number} is on no net");
            // A member pin not yet tied is preferred, so a two-pin member on two owner pins ties
            // one pin to each.
            var onNet = member.Pins.Where(p => string.Equals(p.Net, ownerPin.Net, StringComparison.Ordinal)).ToList();
            var memberPin = onNet.FirstOrDefault(p => !used.Contains(p.Number)) ?? onNet.FirstOrDefault();
            if (memberPin is null)
                return Invalid($"member {edge.Member} has no pin on net {ownerPin.Net} of owner pin {edge.Owner}.{number}");
            used.Add(memberPin.Number);
            map.Add(new TerminalPair(memberPin.Number, ownerPin.Number, ownerPin.Net));
        }
        return new AttachValidity(true, null, [.. map]);
    }

    private static AttachValidity Invalid(string reason) => new(false, reason, []);
}

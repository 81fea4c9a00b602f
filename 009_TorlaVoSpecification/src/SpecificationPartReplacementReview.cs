/*
 * Checks a request to swap one component of a design snapshot for a new library selection, and
 * builds a per-pin review of what the swap would do. Inspect first verifies the selected part
 * against the circuit assets, then hands off to InspectIntent. InspectIntent rejects incomplete or
 * inconsistent pin and pad coverage and resolves the part and its previously accepted identity. It
 * then emits one row per retained, added and retired pin and per unused pad. The private
 * constructor stores the source revision, the normalized request with its canonical hash, and the
 * rows, which the two count properties summarize.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed class SpecificationPartReplacementReview
{
    private SpecificationPartReplacementReview(DesignRevisionHash source,
        SpecificationElectricalPartIdentity previous, SpecificationPartReplacement request,
        IReadOnlyList<SpecificationPartReplacementRow> rows)
    {
        Source = source;
        Previous = previous;
        Request = request;
        // The hash is taken over the canonical JSON of the request as passed in, which
        // InspectIntent supplies as its normalized copy, so identical request content yields an
        // identical hash.
        RequestHash = ArtifactHash.Compute(CanonicalDesignJson.SerializeToUtf8Bytes(request));
        Rows = rows;
    }

    public DesignRevisionHash Source { get; }
    public SpecificationElectricalPartIdentity Previous { get; }
    public SpecificationPartReplacement Request { get; }
    public ArtifactHash RequestHash { get; }
    public IReadOnlyList<SpecificationPartReplacementRow> Rows { get; }
    /// <summary>
    /// Retired pins are left out of this count even when they have no net or no-connect, because
    /// they are leaving the part.
    /// </summary>
    public int UnassignedPinCount => Rows.Count(row => row.IsUnassigned && row.Kind != "retired");
    /// <summary>
    /// Counts retired rows whose IsConnected flag is set.
    /// </summary>
    public int RetiredConnectedPinCount => Rows.Count(row => row.Kind == "retired" && row.IsConnected);

    public static SpecificationPartReplacementReview Inspect(SpecificationSnapshot snapshot,
        SpecificationPartReplacement request, SpecificationCircuitAssets assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(request);
        // Asset verification happens only on this public path; callers of the internal
        // InspectIntent skip it and may also supply a retained identity.
        assets.VerifyPart(request.Selection);
        return InspectIntent(snapshot, request);
    }

    internal static SpecificationPartReplacementReview InspectIntent(SpecificationSnapshot snapshot,
        SpecificationPartReplacement request,
        SpecificationElectricalPartIdentity? retainedIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);
        // All six collections must be present and free of null entries, and together hold at most
        // 2048 entries; for example 1000 retained, 1000 added, 40 retired and 9 unused entries
        // total 2049 and are rejected.
        if (request.Choice is null || request.Selection is null || request.RetainedPins is null
            || request.AddedPins is null || request.RetiredPins is null || request.UnusedPads is null
            || request.RetainedPins.Count + request.AddedPins.Count + request.RetiredPins.Count
                + request.UnusedPads.Count > 2048
            || request.RetainedPins.Any(pin => pin is null) || request.AddedPins.Any(pin => pin is null)
            || request.RetiredPins.Any(pin => pin is null) || request.UnusedPads.Any(pad => pad is null))
        {
            throw new ArgumentException(
                "Review the replacement component and its complete pin and pad coverage.");
        }

        request.Choice.Validate();
        SpecificationIntake.RequireText(
            request.Reason,
            4000,
            "Replacement reason");
        var graph = snapshot.Root.LogicalDesignGraph;
        var part = graph.Parts.SingleOrDefault(part => part.Id == request.Choice.PartId)
            ?? throw new ArgumentException("Select an existing component to replace.");
        // A supplied retainedIdentity takes precedence; otherwise exactly one accepted receipt
        // part with the same part id must exist, and SingleOrDefault throws if several match.
        var previous = retainedIdentity
            ?? SpecificationElectricalReader.Read(snapshot)
                .SelectMany(receipt => receipt.Parts)
                .SingleOrDefault(part => part.PartId == request.Choice.PartId)
            ?? throw new InvalidOperationException("The component has no retained accepted definition.");
        if (request.Selection.Reference != previous.Reference)
        {
            throw new ArgumentException(
                "A replacement must preserve the component's reference and logical identity.");
        }

        // ToDictionary throws if two pins of this part share an id.
        var pins = graph.Pins.Where(pin => pin.PartId == part.Id).ToDictionary(pin => pin.Id);
        var retainedOrRetired = request.RetainedPins.Select(pin => pin.PinId)
            .Concat(request.RetiredPins.Select(pin => pin.PinId)).ToArray();
        // With existing pins {A,B,C}, retaining {A,B} and retiring {B,C} fails the distinct check
        // (4 ids, 3 distinct). Retaining {A} and retiring {B} fails SetEquals because C is
        // missing. Naming a pin that is not on the part also fails SetEquals.
        if (retainedOrRetired.Distinct().Count() != retainedOrRetired.Length
            || !retainedOrRetired.ToHashSet().SetEquals(pins.Keys))
        {
            throw new ArgumentException(
                "Retain or explicitly retire every existing pin exactly once.");
        }

        var symbolKeys = request.RetainedPins.Select(pin => (pin.SymbolPinKey, pin.FootprintPadKey))
            .Concat(request.AddedPins.Select(pin => (pin.SymbolPinKey, pin.FootprintPadKey))).ToArray();
        // Symbol keys of retained and added pins are compared ordinally and must match the
        // selection's pin numbers one to one, with no duplicates and no gaps.
        if (symbolKeys.Select(pin => pin.SymbolPinKey).Distinct(StringComparer.Ordinal).Count()
                != symbolKeys.Length
            || !symbolKeys.Select(pin => pin.SymbolPinKey).ToHashSet(StringComparer.Ordinal)
                .SetEquals(request.Selection.Pins.Select(pin => pin.Number)))
        {
            throw new ArgumentException("Map every selected symbol terminal exactly once.");
        }

        // Every pad key used by a retained or added pin, plus every unused pad, must cover the
        // selection's pads exactly once, so a pad cannot be both mapped and declared unused.
        var padKeys = symbolKeys.Select(pin => pin.FootprintPadKey)
            .Concat(request.UnusedPads.Select(pad => pad.FootprintPadKey)).ToArray();
        if (padKeys.Distinct(StringComparer.Ordinal).Count() != padKeys.Length
            || !padKeys.ToHashSet(StringComparer.Ordinal).SetEquals(request.Selection.Pads))
        {
            throw new ArgumentException(
                "Map each numbered footprint pad once or give an explicit unused-pad reason.");
        }

        var rows = new List<SpecificationPartReplacementRow>();
        foreach (var intent in request.RetainedPins)
        {
            // The indexer cannot miss here because the coverage check above proved every retained
            // id is a key of pins.
            var pin = pins[intent.PinId];
            rows.Add(Row(graph, "retained", pin, intent.SymbolPinKey, intent.FootprintPadKey, null));
        }
        foreach (var intent in request.AddedPins)
        {
            SpecificationIntake.RequireText(intent.Function, 300, "New pin function");
            // Every new pin needs a descriptor that is supported for qualification before its
            // domain and input tie are read below.
            if (intent.Descriptor is null || !intent.Descriptor.IsSupportedForQualification)
            {
                throw new ArgumentException(
                    "Review the electrical direction, type and domain for every new pin.");
            }
            // A net and a no-connect reason are mutually exclusive. Supplying neither is allowed
            // and produces an unassigned row.
            if (intent.NetId.HasValue && intent.NoConnectReason is not null)
            {
                throw new ArgumentException(
                    "A new pin cannot be connected and intentionally open at the same time.");
            }
            if (intent.NoConnectReason is not null)
            {
                SpecificationIntake.RequireText(intent.NoConnectReason, 1000, "No-connect reason");
            }
            // A given net id must resolve to an existing net. With no id, net stays null and the
            // pin is either open or unassigned.
            var net = intent.NetId is { } netId
                ? graph.Nets.SingleOrDefault(net => net.Id == netId)
                    ?? throw new ArgumentException(
                        "Choose an existing signal for the new pin.")
                : null;
            // Input-tie rules are checked against the chosen net's kind, or against null when the
            // pin has no net.
            SpecificationPinInputTie.Validate(
                intent.Descriptor.InputTie, net?.Kind, intent.NoConnectReason);
            rows.Add(new SpecificationPartReplacementRow("added", null, null, null,
                intent.SymbolPinKey, intent.FootprintPadKey, intent.Function,
                intent.Descriptor.ElectricalDomain,
                Connection(net, intent.NoConnectReason), net?.Id, null, null, intent.NoConnectReason,
                net is null && intent.NoConnectReason is null));
        }
        foreach (var intent in request.RetiredPins)
        {
            SpecificationIntake.RequireText(
                intent.Reason,
                1000,
                "Pin retirement reason");
            rows.Add(Row(graph, "retired", pins[intent.PinId], null, null, intent.Reason));
        }
        foreach (var intent in request.UnusedPads)
        {
            SpecificationIntake.RequireText(
                intent.Reason,
                1000,
                "Unused pad reason");
            rows.Add(new SpecificationPartReplacementRow(
                "unused-pad", null, null, null, null, intent.FootprintPadKey, "", "",
                "Unused numbered pad", null, null, null, intent.Reason, false));
        }
        // Copying every collection into read-only arrays means later edits to the caller's lists
        // cannot change the stored request or make it disagree with RequestHash.
        var normalized = request with
        {
            Selection = request.Selection with
            {
                Pins = Array.AsReadOnly(request.Selection.Pins.ToArray()),
                Pads = Array.AsReadOnly(request.Selection.Pads.ToArray())
            },
            RetainedPins = Array.AsReadOnly(request.RetainedPins.ToArray()),
            AddedPins = Array.AsReadOnly(request.AddedPins.ToArray()),
            RetiredPins = Array.AsReadOnly(request.RetiredPins.ToArray()),
            UnusedPads = Array.AsReadOnly(request.UnusedPads.ToArray())
        };
        return new SpecificationPartReplacementReview(snapshot.RevisionHash, previous,
            normalized, rows.AsReadOnly());
    }

    /// <summary>
    /// Rows for existing pins are built from the current graph: the net whose endpoints include the
    /// pin, any no-connect on it, and its port. Single throws if the referenced port or interface
    /// is absent.
    /// </summary>
    private static SpecificationPartReplacementRow Row(LogicalDesignGraph graph, string kind,
        LogicalPin pin, string? symbolKey, string? padKey, string? reason)
    {
        var net = graph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(pin.Id.Value));
        var intent = graph.NoConnects.SingleOrDefault(open => open.EndpointId == pin.Id.Value);
        var port = pin.PortId is { } portId
            ? graph.Ports.Single(by => by.Id == portId)
            : null;
        var cadAttachment = port is null ? null
            : graph.Interfaces.Single(value => value.Id == port.InterfaceId).Name
                + " / " + port.Name;
        // An explicit reason, as given for retirements, wins over the pin's existing no-connect
        // reason. Retained rows pass null, so they show the no-connect reason if there is one.
        return new(kind, pin.Id, pin.SymbolPinKey, pin.FootprintPadKey, symbolKey, padKey,
            pin.Function ?? "Unspecified", pin.Descriptor.ElectricalDomain,
            Connection(net, intent?.Reason), net?.Id, pin.PortId, cadAttachment,
            reason ?? intent?.Reason, net is null && intent is null);
    }

    /// <summary>
    /// A net takes precedence over a reason. With no net, a reason reads as intentionally open;
    /// with neither, the pin is flagged for connection review.
    /// </summary>
    private static string Connection(LogicalNet? net, string? reason)
        => net is null
            ? reason is null ? "Unassigned — connection review needed" : "Intentionally open: " + reason
            : "Net: " + net.Name;
}

using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Services.Workflow;

namespace TorlaVo.AI.Ir;

/// <summary>
/// A frozen, detached copy of a <see cref="BoardDesign"/> taken before a schematic is generated,
/// with a stable identity over everything the schematic depends on. Parts and collections are
/// copied, so later edits of the source design change neither the snapshot nor its identity.
/// </summary>
internal sealed class BoardDesignPostprocessSnapshot
{
    private const string IdentityPrefix = "board-design-postprocess-sha256/v1:";
    private readonly BoardDesign _design;

    /// <exception cref="ArgumentException">The design has a part without a reference, symbol or block, or two parts with one reference.</exception>
    internal BoardDesignPostprocessSnapshot(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        foreach (var part in design.Parts)
        {
            if (part is null || string.IsNullOrWhiteSpace(part.RefDes) || string.IsNullOrWhiteSpace(part.SymbolLibId)
                || part.BlockInstance is null || part.PinNets is null || part.HiddenFields is null)
                throw new ArgumentException("Every design part needs a reference, a symbol and its maps.", nameof(design));
        }
        var duplicate = design.Parts.GroupBy(part => part.RefDes, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException($"Reference '{duplicate.Key}' names more than one part.", nameof(design));

        _design = Clone(design);
        // The compiler asks for each part's symbol in part order, then any other required symbol.
        RequestedSymbolLibIds = [.. _design.Parts.Select(part => part.SymbolLibId)
            .Concat(_design.RequiredSymbolLibIds)
            .Distinct(StringComparer.Ordinal)];
        IsSynthesizedFlatPath = BoardGenerator.IsSynthesizedDesign(_design);
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, Write);
    }

    /// <summary>Gets copies of the design's parts, in design order.</summary>
    internal IReadOnlyList<DesignPart> Parts => [.. _design.Parts.Select(ClonePart)];

    /// <summary>Gets the symbol ids the compiler requests, in request order.</summary>
    internal IReadOnlyList<string> RequestedSymbolLibIds { get; }

    /// <summary>Gets the design title, or the empty string when it has none.</summary>
    internal string EffectiveTitle => _design.Title ?? string.Empty;

    /// <summary>Gets whether the design compiles on the synthesized flat path.</summary>
    internal bool IsSynthesizedFlatPath { get; }

    internal string StableIdentity { get; }

    /// <summary>A fresh <see cref="BoardDesign"/> equal to the captured one.</summary>
    internal BoardDesign CreateCanonicalDesign() => Clone(_design);

    private static BoardDesign Clone(BoardDesign source)
    {
        var copy = new BoardDesign
        {
            Title = source.Title,
            ManufacturingImplications = source.ManufacturingImplications,
            SupplyUndrivenPowerInputs = source.SupplyUndrivenPowerInputs,
            UsesHandAuthoredBoardAnchors = source.UsesHandAuthoredBoardAnchors,
        };
        copy.Parts.AddRange(source.Parts.Select(ClonePart));
        copy.Nets.UnionWith(source.Nets);
        copy.PowerNets.AddRange(source.PowerNets);
        copy.RequiredSymbolLibIds.AddRange(source.RequiredSymbolLibIds);
        copy.RequiredFootprintNicknames.AddRange(source.RequiredFootprintNicknames);
        copy.Notes.AddRange(source.Notes);
        copy.CenterpieceBlockInstances.UnionWith(source.CenterpieceBlockInstances);
        copy.BusInterfaces.AddRange(source.BusInterfaces);
        foreach (var (net, connection) in source.ZoneConnectionOverrides) copy.ZoneConnectionOverrides[net] = connection;
        foreach (var (reference, bias) in source.PlacementBiases) copy.PlacementBiases[reference] = bias;
        foreach (var (reference, decision) in source.PackageDecisions) copy.PackageDecisions[reference] = decision;
        return copy;
    }

    private static DesignPart ClonePart(DesignPart part) => new()
    {
        RefDes = part.RefDes,
        Value = part.Value,
        SymbolLibId = part.SymbolLibId,
        SourceSymbolLibId = part.SourceSymbolLibId,
        FootprintLibId = part.FootprintLibId,
        BlockInstance = part.BlockInstance,
        DecouplingOwner = part.DecouplingOwner,
        Description = part.Description,
        IsAnchorConnector = part.IsAnchorConnector,
        HiddenFields = new Dictionary<string, string>(part.HiddenFields, StringComparer.Ordinal),
        PinNets = new Dictionary<string, string>(part.PinNets, part.PinNets.Comparer),
    };

    private void Write(StableIdentityWriter writer)
    {
        writer.Add(_design.Title);
        writer.Add(_design.Parts.Count);
        foreach (var part in _design.Parts)
        {
            writer.Add(part.RefDes);
            writer.Add(part.Value);
            writer.Add(part.SymbolLibId);
            writer.Add(part.SourceSymbolLibId);
            writer.Add(part.FootprintLibId);
            writer.Add(part.BlockInstance);
            writer.Add(part.Description);
            writer.Add(part.IsAnchorConnector);
            writer.Add(part.DecouplingOwner?.OwnerRefDes);
            writer.AddCollection(part.HiddenFields.Select(field => field.Key + "=" + field.Value));
            writer.AddCollection(part.PinNets.Select(pin => pin.Key + "=" + pin.Value));
        }
        writer.AddCollection(_design.Nets);
        writer.Add(_design.PowerNets.Count);
        foreach (var net in _design.PowerNets) writer.Add(net);
        writer.AddCollection(_design.RequiredSymbolLibIds);
        writer.AddCollection(_design.RequiredFootprintNicknames);
        writer.AddCollection(_design.CenterpieceBlockInstances);
        writer.Add(_design.BusInterfaces.Count);
        foreach (var bus in _design.BusInterfaces)
        {
            writer.Add(bus.Name);
            writer.Add(bus.PortName);
            writer.Add(bus.Net);
            writer.Add(bus.InternalRef);
        }
        writer.AddCollection(_design.ZoneConnectionOverrides.Select(pair => pair.Key + "=" + (int)pair.Value));
        writer.AddCollection(_design.PlacementBiases.Select(pair => $"{pair.Key}={pair.Value.X},{pair.Value.Y}"));
        writer.Add(_design.SupplyUndrivenPowerInputs);
        writer.Add(_design.UsesHandAuthoredBoardAnchors);
    }
}

/*
 * Builds a copy of a schematic layout plan in which each symbol, wire, junction, power symbol,
 * boundary label, flag anchor, label and no-connect entry is rebuilt as a new object from the
 * source's fields. Each placed symbol's part is rebuilt too, with new hidden-field and pin-net
 * dictionaries and a new decoupling owner binding, so changing those collections on the copy
 * leaves the source's untouched. Other field values are passed across as they are.
 */
namespace TorlaVo.AI.Ir.Layout;

internal static class SchematicRetainedBuildPlanCloner
{
    internal static SchematicLayoutPlan Clone(SchematicLayoutPlan source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clone = new SchematicLayoutPlan();
        // Symbols are the only entries whose nested part is rebuilt; the other entry kinds just
        // take the source's field values.
        clone.Symbols.AddRange(source.Symbols.Select(
            symbol => new PlacedSymbol(ClonePart(symbol.Part), symbol.Position, symbol.Orientation, symbol.Mirror, symbol.Text, symbol.HideValue)));
        clone.Wires.AddRange(source.Wires.Select(
            wire => new PlannedWire(wire.Start, wire.End, wire.Net)));
        clone.Junctions.AddRange(source.Junctions.Select(
            junction => new PlannedJunction(junction.Position)));
        clone.PowerSymbols.AddRange(source.PowerSymbols.Select(
            power => new PlannedPowerSymbol(power.Net, power.At, power.HostToSymbolDir, power.Orientation)));
        clone.BoundaryLabels.AddRange(source.BoundaryLabels.Select(
            label => new PlannedBoundaryLabel(label.Net, label.At, label.Orientation, label.Shape)));
        clone.FlagAnchors.AddRange(source.FlagAnchors.Select(
            flag => new PlannedFlagAnchor(flag.Net, flag.FlagOrigin, flag.Orientation, flag.RailPoint)));
        clone.Labels.AddRange(source.Labels.Select(
            label => new PlannedLabel(label.Net, label.Position, label.Orientation, label.JustifyH, label.JustifyV)));
        clone.NoConnects.AddRange(source.NoConnects.Select(
            noConnect => new PlannedNoConnect(noConnect.Position)));
        return clone;
    }

    /// <summary>
    /// Throws on a null part, so a plan holding a symbol without a part cannot be cloned.
    /// </summary>
    private static DesignPart ClonePart(DesignPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        return new DesignPart
        {
            RefDes = part.RefDes,
            Value = part.Value,
            SymbolLibId = part.SymbolLibId,
            SourceSymbolLibId = part.SourceSymbolLibId,
            HiddenFields = part.HiddenFields.ToDictionary(
                static field => field.Key,
                static field => field.Value,
                StringComparer.Ordinal),
            FootprintLibId = part.FootprintLibId,
            BlockInstance = part.BlockInstance,
            PinNets = part.PinNets.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal),
            DecouplingOwner = CloneDecouplingOwner(part.DecouplingOwner),
            Description = part.Description,
            IsAnchorConnector = part.IsAnchorConnector
        };
    }

    /// <summary>
    /// Returns null for a null binding; otherwise makes a new binding with a new provenance record
    /// holding the same owner and provenance fields.
    /// </summary>
    private static DecouplingOwnerBinding? CloneDecouplingOwner(DecouplingOwnerBinding? binding)
    {
        if (binding is null)
        {
            return null;
        }

        RequirementProvenance provenance = binding.Provenance;
        return new DecouplingOwnerBinding(
            binding.OwnerRefDes,
            new RequirementProvenance(
                provenance.Id,
                provenance.Description,
                provenance.Type,
                provenance.Status,
                provenance.Source));
    }
}

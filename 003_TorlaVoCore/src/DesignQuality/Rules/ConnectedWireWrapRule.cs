using TorlaVo.Core.Drc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a wire that leaves one of a symbol's pins and runs back over that symbol's own body: a
/// connection should leave a pin outward, not wrap across the part it belongs to. Power symbols
/// are left out.
/// </summary>
public sealed class ConnectedWireWrapRule : ISchematicQualityRule
{
    private const double PenaltyValue = 1.0;

    public string Id => "connected_wire_wrap";
    public string Name => "Connected Wires Do Not Wrap Their Symbol";
    public QualityCategory Category => QualityCategory.WireQuality;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var violations = new List<QualityViolation>();
        foreach (var symbol in schematic.Symbols.Where(s => !context.Geometry.IsPowerSymbol(s)))
        {
            var body = context.Geometry.SymbolBodyBox(symbol);
            if (body.Width <= 0 || body.Height <= 0) continue;
            var pins = context.Geometry.Pins(symbol).Select(p => p.World).ToHashSet();
            foreach (var wire in schematic.Wires.Where(w => pins.Contains(w.Start) || pins.Contains(w.End)))
            {
                if (!WireThroughTextRule.CrossesInterior(wire.Start, wire.End, body)) continue;
                violations.Add(new QualityViolation(
                    $"{Id}:{symbol.Id}:{wire.Id}", Id,
                    $"A wire from '{symbol.Reference}' runs back across its body; route it outward.",
                    DefaultSeverity, Category, body.Center, [symbol, wire], PenaltyValue, body));
            }
        }
        return violations;
    }
}

/*
 * Answers pin positions and symbol boxes for a part at any trial pose, whether it is already on
 * the sheet or new. Pin positions come from placing a fresh copy of the symbol and asking
 * DocumentPinGeometry for its pins. An existing part resolves against the document sheet's
 * library, and a new part against a private Schematic that holds only the new definitions. Boxes
 * and quality pins go through a LibSymbolPinGeometry built once in the constructor from one
 * definition per library id. Both lookups are fixed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorlaVo.AI.Ir.Change;

using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Part;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

/// <summary>The document's geometry, to the pin-geometry contract.
/// <para>Existing parts resolve to the document's library definitions; new parts resolve to
/// the catalog-resolved definitions they are drawn with.</para></summary>
public sealed class DocumentPlanGeometry : IPinGeometry
{
    readonly Schematic _sheet;
    readonly Schematic _newDefinitions;
    readonly Dictionary<DesignPart, SchSymbol> _existing;
    readonly LibSymbolPinGeometry _boxes;

    /// <param name="sheet">The document's sheet; existing symbols' pins come from ITS library.</param>
    /// <param name="existing">planner part → document symbol, for parts already drawn.</param>
    /// <param name="newParts">planner catalog part → the catalog-resolved definition it is drawn with.</param>
    public DocumentPlanGeometry(Schematic sheet, Dictionary<DesignPart, SchSymbol> existing,
        IReadOnlyList<(DesignPart Part, LibSymbol Definition)> newParts)
    {
        _sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
        _existing = existing ?? throw new ArgumentNullException(nameof(existing));
        ArgumentNullException.ThrowIfNull(newParts);

        // Holds only the new parts' definitions, so PinsAt can resolve a new part's LibId without
        // touching the document's sheet.
        _newDefinitions = new Schematic();
        // One definition per library id, compared ordinally, feeds the box geometry; a new part's
        // definition replaces an existing part's definition with the same id.
        var definitions = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
        foreach (var (part, symbol) in existing)
        {
            // Existing symbols whose definition cannot be resolved are left out, and when two
            // parts share a library id the first resolved definition is kept.
            if (DocumentPinGeometry.TryResolve(sheet, symbol, out LibSymbol definition))
                definitions.TryAdd(part.SymbolLibId, definition);
        }

        foreach ((DesignPart part, LibSymbol definition) in newParts)
        {
            _newDefinitions.LibSymbols[part.SymbolLibId] = definition;
            definitions[part.SymbolLibId] = definition;
        }

        _boxes = new LibSymbolPinGeometry(definitions);
    }

    public Vector2L PinPosition(DesignPart part, string pinKey, Vector2L origin, double orientation, MirrorDirection mirror)
    {
        var pins = PinsAt(part, origin, orientation, mirror);
        // A pin key is matched by name first and only then by number, so a pin named "2" wins over
        // a different pin numbered "2"; the nullable cast lets FirstOrDefault report no match as
        // null.
        DocumentPin? hit = pins.Where(p => string.Equals(p.Name, pinKey, StringComparison.Ordinal)).Select(p => (DocumentPin?)p).FirstOrDefault()
            ?? pins.Where(p => string.Equals(p.Number, pinKey, StringComparison.Ordinal)).Select(p => (DocumentPin?)p).FirstOrDefault();
        if (hit is null)
            throw new InvalidOperationException($"Part {part.RefDes} has no pin {pinKey}.");
        return hit.Value.World;
    }

    public IReadOnlyList<Vector2L> AllPinPositions(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => [.. PinsAt(part, origin, orientation, mirror).Select(p => p.World)];

    public Box2L SymbolBox(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => _boxes.SymbolBox(part, origin, orientation, mirror);

    public Box2L SymbolGraphicalBodyBox(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => _boxes.SymbolGraphicalBodyBox(part, origin, orientation, mirror);

    public IReadOnlyList<QualityPin> Pins(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => _boxes.Pins(part, origin, orientation, mirror);

    IReadOnlyList<DocumentPin> PinsAt(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
    {
        if (_existing.TryGetValue(part, out SchSymbol? existing))
        {
            // A fresh symbol carrying the existing one's library id, library name, unit and body
            // style, set at the trial pose, so the document's own symbol is left where it is.
            var placed = new SchSymbol
            {
                LibId = existing.LibId,
                LibName = existing.LibName,
                Unit = existing.Unit,
                BodyStyle = existing.BodyStyle,
                Position = origin,
                Orientation = orientation,
                Mirror = mirror,
            };
            return DocumentPinGeometry.Pins(_sheet, placed);
        }

        // New parts are placed as unit 1, body style 1 of their catalog definition.
        var projected = new SchSymbol
        {
            LibId = part.SymbolLibId,
            Unit = 1,
            BodyStyle = 1,
            Position = origin,
            Orientation = orientation,
            Mirror = mirror,
        };
        return DocumentPinGeometry.Pins(_newDefinitions, projected);
    }
}

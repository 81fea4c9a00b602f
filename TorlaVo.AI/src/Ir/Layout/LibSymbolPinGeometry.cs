using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using System;
using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// The real <see cref="IPinGeometry"/>: resolves each part's pin and symbol-body
/// positions from its geometry-qualified Electronic Symbol, using the exact same transform the
/// compiler uses to draw the schematic AND the same
/// <see cref="SchematicCompiler.PinWorldFor"/> / <see cref="SchematicCompiler.AllPinWorldsFor"/>
/// / <see cref="SchematicCompiler.SymbolBoxFor"/> code path the QualityChecker uses — so the
/// layout sizes each module crop to exactly where the compiler will later put the pins.
///
/// An unqualified/unrenderable symbol surfaces here as a genuine
/// <see cref="SchematicCompilerContractException"/> at placement time, not a silent fallback.
///
/// Per-part, TRANSFORM-AWARE, and scoped exactly as the compiler does: `part.SymbolLibId`
/// names the symbol to look up; one `_loaded` cache is shared by every part in an `IrDesign`
/// AND across every level (all module interiors and all nested child-module interiors).
/// </summary>
public sealed class LibSymbolPinGeometry : IPinGeometry, IEffectiveSymbolVariantGeometry
{
    private const int EffectiveUnit = 1;
    private const int EffectiveBodyStyle = 1;
    /// <summary>
    /// This cache is shared across every part and level of one design and is never copied here.
    /// </summary>
    private readonly Dictionary<string, LibSymbol> _loaded;
    private readonly SchematicUuidSession _uuids;

    /// <summary>
    /// The public constructor creates its own UUID session; the internal one lets a caller share a
    /// session with the compiler.
    /// </summary>
    public LibSymbolPinGeometry(Dictionary<string, LibSymbol> loaded)
        : this(loaded, new SchematicUuidSession(null, "compatibility.lib-symbol-pin-geometry"))
    {
    }

    internal LibSymbolPinGeometry(
        Dictionary<string, LibSymbol> loaded,
        SchematicUuidSession uuids)
    {
        _loaded = loaded ?? throw new ArgumentNullException(nameof(loaded));
        _uuids = uuids ?? throw new ArgumentNullException(nameof(uuids));
    }

    internal Dictionary<string, LibSymbol> LoadedForTests => _loaded;

    public Vector2L PinPosition(
        DesignPart part,
        string pinKey,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror)
        => SchematicCompiler.PinWorldFor(
            _loaded,
            part.SymbolLibId,
            pinKey,
            origin,
            orientation,
            mirror,
            _uuids,
            part.RefDes + " [block " + part.BlockInstance + "]");

    public System.Collections.Generic.IReadOnlyList<Vector2L> AllPinPositions(
        DesignPart part,
        Vector2L origin,
        double orientation,
        MirrorDirection mirror)
        => SchematicCompiler.AllPinWorldsFor(_loaded, part.SymbolLibId, origin, orientation, mirror, _uuids);

    public Box2L SymbolBox(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => SchematicCompiler.SymbolBoxFor(_loaded, part.SymbolLibId, origin, orientation, mirror);

    public Box2L SymbolGraphicalBodyBox(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror)
        => SchematicCompiler.SymbolGraphicalBodyBoxFor(_loaded, part.SymbolLibId, origin, orientation, mirror, _uuids);

    public IReadOnlyList<QualityPin> Pins(
        DesignPart part, Vector2L origin,
        double orientation, MirrorDirection mirror)
    {
        ArgumentNullException.ThrowIfNull(part);
        // A missing symbol throws here instead of returning no pins, so a load failure shows up at
        // placement time and not as an empty crop.
        if (!_loaded.TryGetValue(part.SymbolLibId, out var libSym))
        {
            throw new SchematicCompilerContractException($"Symbol '{part.SymbolLibId}' is not in the loaded symbol cache — it failed to load from the project library (see the compile warnings for the load failure).");
        }

        // Pins come only from unit 1, the same effective unit that TryQualifyEffectiveVariant
        // requires all drawable content to fit within.
        return SchematicGeometry.Pins(libSym, origin, orientation, mirror, unit: EffectiveUnit);
    }


    public bool TryQualifyEffectiveVariant(DesignPart part, out EffectiveSymbolVariant variant)
    {
        ArgumentNullException.ThrowIfNull(part);
        // The out value is set before any return so false paths leave it at default.
        variant = default;
        if (!_loaded.TryGetValue(part.SymbolLibId, out var libSym))
            return false;
        var hasEffectiveGeometry = false;
        foreach (var subSymbol in libSym.SubSymbols)
        {
            // Sub-symbols with no pins, graphics, texts or text boxes add nothing drawable, so an
            // empty unit-2 entry does not reject the symbol.
            var hasContent = subSymbol.Pins.Count > 0 || subSymbol.Graphics.Count > 0
                || subSymbol.Texts.Count > 0 || subSymbol.TextBoxes.Count > 0;
            if (!hasContent)
                continue;
            // Unit 0 and body style 0 mean the sub-symbol is shared by all units or styles, so 0
            // and 1 both fall within the effective variant; unit 2 or style 2 with content makes
            // the part ineligible.
            var unitCompatible = subSymbol.Unit >= 0 && subSymbol.Unit <= EffectiveUnit;
            var styleCompatible = subSymbol.BodyStyle >= 0 && subSymbol.BodyStyle <= EffectiveBodyStyle;
            // Any populated variant outside the effective unit/body style rejects the symbol;
            // absence of unit zero does not.
            if (!unitCompatible || !styleCompatible)
                return false;
            hasEffectiveGeometry = true;
        }
        // A symbol whose sub-symbols are all empty, or that has none, has nothing to draw in the
        // effective variant and does not qualify.
        if (!hasEffectiveGeometry)
            return false;
        variant = new EffectiveSymbolVariant(EffectiveUnit, EffectiveBodyStyle);
        return true;
    }
}

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Bounding-box rules for synthetic layout symbols (power, no-connect).</summary>
public static class LayoutBoxGeometry
{
    /// <summary>Resolved symbol box via the geometry provider; fails when the symbol cannot build yet.</summary>
    public static bool TryGetPowerSymbolBox(IPinGeometry geom, PlannedPowerSymbol pwr, out Box2L box)
    {
        // Only contract and missing-key failures return false; any other exception propagates to
        // the caller.
        try
        {
            var pwrPart = new DesignPart
            {
                RefDes = "#PWR",
                Value = pwr.Net,
                SymbolLibId = "power:" + pwr.Net,
                FootprintLibId = string.Empty,
                BlockInstance = string.Empty
            };
            // Power symbols are always measured unmirrored.
            box = geom.SymbolBox(pwrPart, pwr.At, pwr.Orientation, MirrorDirection.None);
            return true;
        }
        catch (Exception ex) when (ex is SchematicCompilerContractException or KeyNotFoundException)
        {
            box = default;
            return false;
        }
    }

    /// <summary>True when two bounding boxes are within the minimum gap of each other.</summary>
    public static bool BoxesOverlapWithGap((long Left, long Right, long Top, long Bottom) a, (long Left, long Right, long Top, long Bottom) b, long gapIu)
        => TextNotOverlappingRule.BoxesWithinSeparation(
            new Box2L(new Vector2L(a.Left, a.Top), new Vector2L(a.Right - a.Left, a.Bottom - a.Top)),
            new Box2L(new Vector2L(b.Left, b.Top), new Vector2L(b.Right - b.Left, b.Bottom - b.Top)),
            gapIu);
}

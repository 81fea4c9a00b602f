using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Model;

/// <summary>
/// A board or footprint text (gr_text, fp_text, or a footprint property shown on a layer).
/// AbsolutePosition is in board coordinates; sizes in nm.
/// </summary>
public sealed class PcbText : LayeredBoardItem
{
    public string Value { get; set; } = "";
    public FpTextKind FpTextKind { get; set; } = FpTextKind.User;
    public Vector2L AbsolutePosition { get; set; }
    /// <summary>The footprint-local position the file gave, for footprint texts.</summary>
    public Vector2L? SourceRelativePosition { get; set; }
    public Angle Orientation { get; set; }
    public bool HasExplicitOrientation { get; set; }
    /// <summary>The angle exactly as written in the file, so it can be written back unchanged.</summary>
    public string? SourceAngleText { get; set; }
    /// <summary>True when the effects block was absent and KiCad's legacy defaults were applied.</summary>
    public bool UsesLegacyEffectDefaults { get; set; }
    public long TextHeight { get; set; } = 1_000_000;
    public long TextWidth { get; set; } = 1_000_000;
    public long StrokeWidth { get; set; } = 150_000;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsMirrored { get; set; }
    public bool IsKeepUpright { get; set; } = true;
    public bool IsKnockout { get; set; }
    public bool IsHidden { get; set; }
    public TextJustifyH JustifyH { get; set; }
    public TextJustifyV JustifyV { get; set; }
    public string? FontFace { get; set; }
    public double? LineSpacing { get; set; }
    public TextRenderCache? RenderCache { get; set; }
    public bool RenderCacheIsExactPlotContour { get; set; }
    public Box2L? ExactStrokeBounds { get; set; }
    public List<Box2L>? ExactStrokeLineBounds { get; set; }

    /// <summary>Moves the text from footprint-local coordinates onto the board.</summary>
    public void PlaceOnFootprint(Vector2L position, Angle orientation)
    {
        SourceRelativePosition = AbsolutePosition;
        AbsolutePosition = position + Vector2L.Rotate(AbsolutePosition, orientation);
        RenderCache?.Place(position, orientation);
    }

    public PcbText Clone()
    {
        var copy = (PcbText)MemberwiseClone();
        copy.RenderCache = RenderCache?.Clone();
        copy.ExactStrokeLineBounds = ExactStrokeLineBounds?.ToList();
        return copy;
    }
}

using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>The title block of the sheet's drawing frame.</summary>
public sealed partial class SchematicGeometry
{
    /// <summary>KiCad's default page layout: the frame's border sits 10 mm inside the paper.</summary>
    const long PageBorderMm = 10;

    /// <summary>KiCad's default title block: 110 mm wide and 36 mm high, in the border's bottom-right corner.</summary>
    const long TitleBlockWidthMm = 110, TitleBlockHeightMm = 36;

    /// <summary>
    /// The title block's box on the sheet (schematic units): the bottom-right corner of the
    /// default page layout's border, which content keeps off.
    /// </summary>
    public Box2L TitleBlockRegion
    {
        get
        {
            var frame = SheetFrame;
            var right = frame.Right - PageBorderMm * IuPerMm;
            var bottom = frame.Bottom - PageBorderMm * IuPerMm;
            return Box2L.FromCorners(
                new Vector2L(right - TitleBlockWidthMm * IuPerMm, bottom - TitleBlockHeightMm * IuPerMm),
                new Vector2L(right, bottom));
        }
    }
}

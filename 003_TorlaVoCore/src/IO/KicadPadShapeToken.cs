/*
 * Maps a pad shape to its KiCad token. Chamfered rectangles share "roundrect", and any unlisted
 * shape falls back to "rect".
 */
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.IO;

internal static class KicadPadShapeToken
{
    public static string For(PadShape shape) => shape switch
    {
        PadShape.Circle => "circle",
        PadShape.Oval => "oval",
        PadShape.Trapezoid => "trapezoid",
        PadShape.RoundRect or PadShape.ChamferedRect => "roundrect",
        PadShape.Custom => "custom",
        _ => "rect",
    };
}

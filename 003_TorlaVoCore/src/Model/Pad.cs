using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model;

/// <summary>
/// A footprint pad. AbsolutePosition is in board coordinates (nm); SourceRelativePosition keeps
/// the footprint-local position the file gave; Orientation is relative to the footprint.
/// </summary>
public sealed class Pad : LayeredBoardItem
{
    public string Number { get; set; } = "";
    public PadMountType Attribute { get; set; }
    public PadstackDefinition Padstack { get; set; } = new();
    public Vector2L AbsolutePosition { get; set; }
    public Vector2L? SourceRelativePosition { get; set; }
    public Angle Orientation { get; set; }
    public int NetCode { get; set; }
    /// <summary>The fabrication property of the pad (KiCad <c>(property pad_prop_…)</c>).</summary>
    public PadProperty Property { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>The layer names exactly as the file listed them (wildcards such as "*.Cu" kept).</summary>
    public List<string> OriginalLayerStrings { get; private set; } = [];

    // Set when the mask/paste value came from the footprint rather than the pad itself.
    public bool FrontSolderMaskMarginInherited { get; set; }
    public bool BackSolderMaskMarginInherited { get; set; }
    public bool FrontSolderPasteMarginInherited { get; set; }
    public bool BackSolderPasteMarginInherited { get; set; }
    public bool FrontSolderPasteMarginRatioInherited { get; set; }
    public bool BackSolderPasteMarginRatioInherited { get; set; }

    public Pad Clone()
    {
        var copy = (Pad)MemberwiseClone();
        copy.Padstack = Padstack.Clone();
        // A list of its own: the memberwise copy shares the original's, which clearing would wipe.
        copy.OriginalLayerStrings = [.. OriginalLayerStrings];
        return copy;
    }
}

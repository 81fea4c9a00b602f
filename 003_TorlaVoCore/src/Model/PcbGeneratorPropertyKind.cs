namespace TorlaVo.Core.Model;

/// <summary>The editor control category for one footprint-generator parameter.</summary>
public enum PcbGeneratorPropertyKind
{
    /// <summary>
    /// Text is zero, so default(PcbGeneratorPropertyKind) selects a text control.
    /// </summary>
    Text,
    Bool,
    Number,
    Point,
    Points,
}

namespace TorlaVo.Core.Overlays;

/// <summary>The kind of markup an assistant draws over the board.</summary>
public enum AiMarkupType
{
    /// <summary>
    /// Circle is zero and is the default markup kind.
    /// </summary>
    Circle,
    Rectangle,
    Arrow,
    Line,
    Text
}

namespace TorlaVo.Core.Model;

/// <summary>How a zone is filled with copper.</summary>
public enum ZoneFillMode
{
    /// <summary>
    /// Solid is zero, so an unset fill mode means solid copper.
    /// </summary>
    Solid,
    Hatched,
    Unfilled,
}

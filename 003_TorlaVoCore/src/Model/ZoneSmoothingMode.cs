namespace TorlaVo.Core.Model;

/// <summary>How the corners of a zone outline are smoothed.</summary>
public enum ZoneSmoothingMode
{
    /// <summary>
    /// None is zero, so default outline corners are left unsmoothed.
    /// </summary>
    None,
    Chamfer,
    Fillet,
}

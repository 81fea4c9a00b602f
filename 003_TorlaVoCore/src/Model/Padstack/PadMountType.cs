namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// Pth is zero, so default(PadMountType) is a plated through-hole pad.
/// </summary>
public enum PadMountType
{
    /// <summary>Plated through-hole pad</summary>
    Pth,
    /// <summary>Surface-mount pad</summary>
    Smd,
    /// <summary>Connector pad</summary>
    Conn,
    /// <summary>Non-plated through hole</summary>
    Npth
}

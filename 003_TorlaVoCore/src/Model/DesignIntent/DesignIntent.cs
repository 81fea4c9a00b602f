namespace TorlaVo.Core.Model.DesignIntent;

/// <summary>
/// The design intent a board is generated and routed under; the board generator and the
/// spec-driven router only hand it on to the production autoroute settings, which read it.
/// </summary>
public sealed record DesignIntent;

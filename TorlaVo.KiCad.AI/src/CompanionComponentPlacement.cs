using System;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// One companion footprint instance and placement.
/// </summary>
public sealed record CompanionComponentPlacement(
    Guid AssetId,
    string Reference,
    double XMm,
    double YMm,
    double Rotation = 0.0,
    int Unit = 0,
    string? Value = null,
    string? SheetInstancePath = null);

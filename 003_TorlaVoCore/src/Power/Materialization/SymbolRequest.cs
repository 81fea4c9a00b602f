namespace TorlaVo.Core.Power.Materialization;

/// <summary>
/// What a regulator symbol must offer: the part it draws, its converter kind, whether its output is
/// set by a feedback divider, and the pin roles the materializer places.
/// </summary>
public sealed record SymbolRequest(
    string Mpn,
    ConverterKind Kind,
    bool IsAdjustable,
    IReadOnlyList<RegulatorPinRole> RequiredRoles);

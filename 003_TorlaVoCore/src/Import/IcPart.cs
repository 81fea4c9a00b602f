using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Import;

/// <summary>An IC placed on a sheet: its symbol, reference, library ID and pins with their nets.</summary>
public sealed record IcPart(SchSymbol Symbol, string Reference, string LibId, IReadOnlyList<NetPinRef> Pins);

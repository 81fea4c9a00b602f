using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>One symbol pin on a named net, with its sheet position.</summary>
public sealed record NetPinRef(SchSymbol Symbol, string PinNumber, string PinName, Vector2L Position, string Net);

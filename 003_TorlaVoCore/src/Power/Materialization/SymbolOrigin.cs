using System.Linq;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Materialization;

/// <summary>
/// Whether a sourced symbol came from a library or was synthesized
/// </summary>
public enum SymbolOrigin
{
    /// <summary>
    /// Library is zero, so a default origin claims a library symbol.
    /// </summary>
    Library,
    Synthesized
}

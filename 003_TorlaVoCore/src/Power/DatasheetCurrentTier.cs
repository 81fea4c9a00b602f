using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power;

/// <summary>Looks up a symbol's load current from its datasheet, or returns null when none is known.</summary>
public delegate DatasheetCurrentReading? DatasheetCurrentTier(SchSymbol symbol);

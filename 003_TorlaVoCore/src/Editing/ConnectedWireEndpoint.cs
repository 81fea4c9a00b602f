/*
 * Immutable value pairing a schematic wire with a flag telling whether its start end is meant.
 */
using TorlaVo.Core.Model.Schematic;
namespace TorlaVo.Core.Editing;

public readonly record struct ConnectedWireEndpoint(SchWire Wire, bool IsStart);

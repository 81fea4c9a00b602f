/*
 * Immutable value holding a wire, its pin-end and orientation flags, and a continuation wire with
 * its own start flag.
 */
using TorlaVo.Core.Model.Schematic;
namespace TorlaVo.Core.Editing;

public readonly record struct DragWireConnection(
	SchWire Wire,
	bool PinAtStart,
	bool IsHorizontal,
	bool IsVertical,
	SchWire Continuation,
	bool ContinuationAtStart);

using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>A proposed connection port: its name, direction, signal type and electrical domain.</summary>
public sealed record SpecificationPortProposal(string Name, string Direction, string SignalType, string Domain);

/// <summary>A change of a pin's held input level; a null tie removes the held level.</summary>
public sealed record SpecificationPinInputTieChange(LogicalInputTie? Tie);

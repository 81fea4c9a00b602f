namespace TorlaVo.Core.Power.Decoupling;

/// <summary>The decoupling an <see cref="IDecouplingAdvisor"/> proposes for one integrated circuit: one capacitor description (e.g. "100nF X7R") per supply pin served.</summary>
public sealed record DecouplingAdvice(IReadOnlyList<string> Capacitors);

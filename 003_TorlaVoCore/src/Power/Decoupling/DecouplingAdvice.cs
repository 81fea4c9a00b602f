namespace TorlaVo.Core.Power.Decoupling;

/// <summary>The decoupling an <see cref="IDecouplingAdvisor"/> proposes for one integrated circuit.</summary>
public sealed record DecouplingAdvice;

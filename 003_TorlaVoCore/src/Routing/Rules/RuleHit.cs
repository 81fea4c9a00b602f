namespace TorlaVo.Core.Routing.Rules;

/// <summary>One finding an <see cref="IRoutingRule"/> reports.</summary>
public sealed record RuleHit;

/// <summary>The context an <see cref="IRoutingRule"/> is evaluated in.</summary>
public sealed class RuleEvalContext;

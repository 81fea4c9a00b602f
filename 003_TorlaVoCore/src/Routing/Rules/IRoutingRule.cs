using System.Collections.Generic;

namespace TorlaVo.Core.Routing.Rules;

/// <summary>Whether a rule blocks a route or only scores it.</summary>
public enum RuleSeverity
{
    Hard,
    Soft,
}

/// <summary>A routing rule that reports its findings for one evaluation context.</summary>
public interface IRoutingRule
{
    string Id { get; }

    string HandbookRef { get; }

    RuleSeverity Severity { get; }

    /// <summary>
    /// The weight that a Soft rule's hits add to a route's score; Hard rules block the route
    /// instead.
    /// </summary>
    double SoftWeight { get; }

    IEnumerable<RuleHit> Check(RuleEvalContext ctx);
}

namespace TorlaVo.AI.Ir.Intent;

/// <summary>What a layout intent author returned: the plan (null when no attempt gave one) and a
/// line per attempt.</summary>
public sealed record LayoutIntentAuthorResult(LayoutIntentPlan? Plan, IReadOnlyList<string> Attempts);

/// <summary>The candidate guard's answer: accepted when no reason was found.</summary>
public sealed record IntentGuardVerdict(bool Accepted, IReadOnlyList<string> Reasons);

namespace TorlaVo.Core.Routing.Intent;

/// <summary>What the router did with one item of the design's routing intent, and why.</summary>
public sealed record IntentItemDisposition(IntentItemKind Kind, string Target, IntentItemAction Action, string Reason);

using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Gateway;

/// <summary>
/// Charges a gateway call to <paramref name="Ledger"/> under <paramref name="Stage"/>: the call is
/// refused before any request when the ledger cannot cover it, and its usage is recorded after.
/// </summary>
public sealed record LlmCallAccounting(TokenLedger Ledger, string Stage);
